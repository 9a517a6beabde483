using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DorvaRo.UI
{
    /// <summary>
    /// Checks who signed a downloaded release: the Authenticode signer of the file must be one of the
    /// bundled release certificates, or a certificate with a valid chain issued to one of the trusted
    /// organizations. An unsigned file is refused.
    /// </summary>
    internal static class AuthenticodeVerifier
    {
        internal sealed record Result(bool Accepted, string Reason);

        public static Result Verify(string filePath, IReadOnlyCollection<string> organizations, IReadOnlyCollection<byte[]> trustedCertificates)
        {
            X509Certificate2 signer;
            try
            {
                signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            }
            catch (Exception ex) when (ex is CryptographicException or NotSupportedException or NotImplementedException)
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
