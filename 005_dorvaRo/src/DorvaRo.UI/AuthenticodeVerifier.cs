using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DorvaRo.UI
{
    /// <summary>
    /// Checks who signed a downloaded release: the Authenticode signer of the file must be one of the
    /// bundled release certificates, or a certificate with a valid chain issued to one of the trusted
    /// organizations. An unsigned file, or one changed after it was signed, is refused.
    /// </summary>
    internal static class AuthenticodeVerifier
    {
        internal sealed record Result(bool Accepted, string Reason);

        public static Result Verify(string filePath, IReadOnlyCollection<string> organizations, IReadOnlyCollection<byte[]> trustedCertificates)
        {
            X509Certificate2 signer;
            try
            {
                // The signature over the file's content must hold; who signed it is checked below, so a chain
                // that Windows does not trust is left to the bundled certificates.
                int status = VerifySignedContent(filePath);
                if (status != 0 && status != CertUntrustedRoot && status != CertChaining)
                {
                    return new Result(false, new System.ComponentModel.Win32Exception(status).Message);
                }
                signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            }
            catch (Exception ex) when (ex is CryptographicException or NotSupportedException or NotImplementedException or DllNotFoundException or EntryPointNotFoundException)
            {
                return new Result(false, ex.Message);   // not signed, or no Authenticode reader here
            }

            using (signer)
            {
                if (trustedCertificates.Any(raw => raw.SequenceEqual(signer.RawData)))
                {
                    return new Result(true, string.Empty);
                }

                string organization = OrganizationOf(signer);
                if (!organizations.Contains(organization, StringComparer.Ordinal))
                {
                    return new Result(false, signer.Subject);
                }

                using X509Chain chain = new();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(signer)
                    ? new Result(true, string.Empty)
                    : new Result(false, string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())));
            }
        }

        private const int CertUntrustedRoot = unchecked((int)0x800B0109);
        private const int CertChaining = unchecked((int)0x800B010A);

        /// <summary>WinVerifyTrust's answer for the file with the generic Authenticode policy, without revocation checks.</summary>
        private static int VerifySignedContent(string filePath)
        {
            var file = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath };
            IntPtr filePointer = Marshal.AllocHGlobal(file.Size);
            try
            {
                Marshal.StructureToPtr(file, filePointer, false);
                // No UI (2), a file (1), no revocation check (0x10).
                var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2, UnionChoice = 1, File = filePointer, ProviderFlags = 0x10 };
                return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data);
            }
            finally
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
                Marshal.FreeHGlobal(filePointer);
            }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int Size;
            public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public int Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public int UiChoice;
            public int RevocationChecks;
            public int UnionChoice;
            public IntPtr File;
            public int StateAction;
            public IntPtr StateData;
            public string UrlReference;
            public int ProviderFlags;
            public int UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>The O= part of the certificate's subject, empty when there is none.</summary>
        private static string OrganizationOf(X509Certificate2 certificate)
        {
            foreach (string part in certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\n'))
            {
                string item = part.Trim();
                if (item.StartsWith("O=", StringComparison.Ordinal))
                {
                    return item.Substring(2).Trim().Trim('"');
                }
            }
            return string.Empty;
        }
    }
}
