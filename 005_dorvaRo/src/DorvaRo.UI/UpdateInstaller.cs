using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorvaRo.Domain;
using DorvaRo.Infrastructure.Update;
using DorvaRo.Licensing;
using DorvaRo.Localization;

namespace DorvaRo.UI
{
    /// <summary>
    /// Installs a downloaded release by swapping the running executable.
    /// It downloads &amp; verifies the build, and hands the swap to a tiny detached helper that
    /// waits for this process to exit (releasing the file lock), overwrites the .exe, and relaunches.
    /// Throws on any failure and leaves the current app untouched.
    /// </summary>
    public sealed class UpdateInstaller
    {
        /// <summary>Dedicated folder we own, for staging the installer.</summary>
        private static readonly string UpdateDir = Path.Combine(AppDataDir.Root, "Updates");

        private readonly HttpClient _http;
        private readonly string _currentVersion;

        /// <summary>
        /// Organization names the release Authenticode signature must carry before the installer is swapped in.
        /// </summary>
        internal static readonly string[] TrustedPublisherOrganizations =
        {
            "DorvaRo",
            "DorvaRo Ltd",
            "DorvaRo Software",
        };

        public UpdateInstaller(string currentVersion, HttpClient? http = null)
        {
            _currentVersion = currentVersion;
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        }

        /// <summary>
        /// Downloads, verifies and swaps in the new build (bytes streamed to disk). On success the helper is
        /// left running to do the swap +
        /// relaunch after we return — the caller should shut the app down. Throws if anything fails
        /// (no network, integrity mismatch, bad signature, wrong version, helper couldn't start).
        /// </summary>
        /// <param name="exactVersion">
        /// When set, the downloaded build must identify itself as exactly this release rather than merely
        /// something at least as new as the running one.
        /// </param>
        public async Task<bool> DownloadAndApplyAsync(string downloadUrl, string? expectedSha256, IProgress<int>? progress,
                                                      CancellationToken ct, string? exactVersion = null)
        {
            if (!UpdateUrlPolicy.IsSecureDownload(downloadUrl)) throw new InvalidOperationException(L.T("update.verifyFailed"));

            Directory.CreateDirectory(UpdateDir);
            var newExe = Path.Combine(UpdateDir, "DorvaRo.new.exe");

            await DownloadFileAsync(downloadUrl, newExe, progress, ct).ConfigureAwait(false);
            progress?.Report(-1); // verifying

            try
            {
                VerifyPayloadDigest(newExe, expectedSha256);
                VerifyPublisherTrust(newExe);
                if (exactVersion is null) VerifyPayloadVersion(newExe, _currentVersion);
                else VerifyPayloadVersionExact(newExe, exactVersion);
            }
            catch
            {
                TryDelete(newExe);
                throw;
            }

            var target = Environment.ProcessPath ?? throw new InvalidOperationException(L.T("update.noProcessPath"));
            WriteHelperAndLaunch(newExe, target);
            return true;
        }

        /// <summary>Downloads the release asset to disk (truncated downloads can't pass the digest check).</summary>
        private async Task DownloadFileAsync(string url, string dest, IProgress<int>? progress, CancellationToken ct)
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? -1L;

            using var inStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var outStream = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);

            var buffer = new byte[81920];
            long read = 0;
            int n;
            while ((n = await inStream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await outStream.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                read += n;
                if (total > 0) progress?.Report((int)Math.Clamp(read * 100 / total, 0, 100));
            }
        }

        /// <summary>Throws unless the payload's SHA-256 digest matches the expected value.</summary>
        private static void VerifyPayloadDigest(string filePath, string? expected)
        {
            using var fs = File.OpenRead(filePath);
            var actual = Convert.ToHexString(SHA256.HashData(fs));
            if (!string.Equals(actual, expected?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(L.T("update.verifyFailed"));
            }
        }

        /// <summary>
        /// Throws unless the payload's Authenticode signature is accepted for the trusted organizations and
        /// the bundled release certificates.
        /// </summary>
        private static void VerifyPublisherTrust(string filePath)
        {
            var result = AuthenticodeVerifier.Verify(filePath, TrustedPublisherOrganizations, LoadTrustedCertificates());
            if (!result.Accepted)
            {
                throw new InvalidOperationException(L.T("update.verifyFailed") + " (" + result.Reason + ")");
            }
        }

        /// <summary>
        /// Release certificates this build trusts, read from an embedded resource; a missing resource yields
        /// an empty set.
        /// </summary>
        internal static IReadOnlyCollection<byte[]> LoadTrustedCertificates()
        {
            using var stream = typeof(UpdateInstaller).Assembly.GetManifestResourceStream("DorvaRo.Resources.ReleaseSigning.cer");
            if (stream is null) return Array.Empty<byte[]>();
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            using var certificate = new X509Certificate2(copy.ToArray());
            return new[] { certificate.RawData };
        }

        /// <summary>
        /// Confirms the downloaded binary carries a readable version resource that is not older than the
        /// running version, before it is allowed to replace the running executable.
        /// </summary>
        private static void VerifyPayloadVersion(string filePath, string expectedVersion)
        {
            var actual = FileVersionInfo.GetVersionInfo(filePath).ProductVersion;
            if (ReleaseVersion.Normalize(actual) == ReleaseVersion.Normalize(null) || ReleaseVersion.Compare(actual, expectedVersion) < 0)
            {
                throw new InvalidOperationException(L.T("update.versionMismatch") + " (" + (actual ?? "?") + ")");
            }
        }

        /// <summary>
        /// Confirms the downloaded binary identifies itself as exactly the release it was offered as.
        /// </summary>
        private static void VerifyPayloadVersionExact(string filePath, string expectedVersion)
        {
            var actual = FileVersionInfo.GetVersionInfo(filePath).ProductVersion;
            if (ReleaseVersion.Normalize(actual) == ReleaseVersion.Normalize(null) || ReleaseVersion.Compare(actual, expectedVersion) != 0)
            {
                throw new InvalidOperationException(L.T("update.versionMismatch") + " (" + (actual ?? "?") + ")");
            }
        }

        /// <summary>
        /// Marker the helper leaves behind when it could NOT copy the new build over the install
        /// (file locked / no permission). The next launch reads it so the swap's failure surfaces.
        /// </summary>
        private static readonly string ApplyFailedMarker = Path.Combine(UpdateDir, "apply-failed.txt");

        /// <summary>Returns and clears the "helper couldn't apply the update" reason, or null if none.</summary>
        public static string? TakeApplyFailure()
        {
            try
            {
                if (!File.Exists(ApplyFailedMarker)) return null;
                var reason = File.ReadAllText(ApplyFailedMarker).Trim();
                File.Delete(ApplyFailedMarker);
                return reason.Length > 0 ? reason : L.T("update.applyFailed");
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Starts a tiny detached helper that waits for this process to exit (dropping its file lock), then
        /// overwrites the running executable with the staged build and relaunches it. Because it's a separate process and
        /// runs after we exit, this never contends with our own locking, and it retries the copy.
        /// </summary>
        private static void WriteHelperAndLaunch(string newExe, string target)
        {
            var helperPath = Path.Combine(UpdateDir, "apply-update.ps1");
            File.WriteAllText(helperPath, HelperScript);
            TryDelete(ApplyFailedMarker);

            var psExe = "powershell.exe";
            var args = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{helperPath}\" {Environment.ProcessId} \"{target}\" \"{newExe}\" \"{ApplyFailedMarker}\"";

            var psi = new ProcessStartInfo(psExe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process.Start(psi);
        }

        // The helper waits for us to exit (freeing the exe lock), overwrites the target with the staged build,
        // then relaunches it with NO arguments. The copy is
        // retried for up to ~10s so a briefly-locked file (antivirus scan, etc.) doesn't leave us on the old
        // version. If the copy still fails the error is written to the failure marker and the relaunch simply
        // starts the old build.
        private const string HelperScript =
            "param([int]$ProcId, [string]$Target, [string]$NewExe, [string]$FailedMarker)\n" +
            "try { Wait-Process -Id $ProcId -Timeout 60 -ErrorAction SilentlyContinue } catch { }\n" +
            "Start-Sleep -Milliseconds 800\n" +
            "$ok = $false; $err = ''\n" +
            "for ($i = 0; $i -lt 10; $i++) {\n" +
            "    try { Copy-Item -LiteralPath $NewExe -Destination $Target -Force -ErrorAction Stop; $ok = $true; break }\n" +
            "    catch { $err = $_.Exception.Message; Start-Sleep -Seconds 1 }\n" +
            "}\n" +
            "if ($ok) { Remove-Item -LiteralPath $NewExe -Force -ErrorAction SilentlyContinue }\n" +
            "else { Set-Content -LiteralPath $FailedMarker -Value $err -Encoding UTF8 }\n" +
            "Start-Process -FilePath $Target";
    }
}
