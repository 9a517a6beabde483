using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorvaRo.Infrastructure.Update;

using UpdateResources = Sql;

/// <summary>
/// <see cref="IUpdateChecker"/> over HTTPS: fetches the manifest JSON and compares its version with
/// the running one. No telemetry is sent - the GET carries nothing about the caller. Network, timeout,
/// malformed JSON and URI failures, and a manifest without version or file entry, collapse into the
/// informational "check failed" result.
/// The only data leaving the device is this one GET; no profiles, queries, result data or
/// connection strings are included anywhere in this path.
/// </summary>
public sealed class HttpUpdateChecker : IUpdateChecker
{
    /// <summary>Default manifest endpoint.</summary>
    public const string DefaultManifestUrl = "https://downloads.example/download/product-latest.json";
    public const string DefaultDownloadAuthUrl = "https://licensing.example/api/updates/v1/link";

    private readonly HttpClient _http;
    private readonly ILogger<HttpUpdateChecker> _log;
    private readonly string _manifestUrl;

    public HttpUpdateChecker(
        string currentVersion,
        HttpClient? http = null,
        string? manifestUrl = null,
        ILogger<HttpUpdateChecker>? logger = null)
    {
        // Normalized once, so every comparison and every result reports the same form of the
        // running version.
        CurrentVersion = ReleaseVersion.Normalize(currentVersion);
        // The ten-second timeout applies only to a client created here; a supplied client keeps
        // its own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _log = logger ?? NullLogger<HttpUpdateChecker>.Instance;
        // A manifest target taken from the environment must itself be a trusted endpoint -
        // otherwise the default is used.
        var env = Environment.GetEnvironmentVariable(UpdateResources.StringTable.Text11());
        // The explicit argument wins, then a trusted environment value, then the built-in
        // fallback. An environment value that fails the trust check is ignored rather than raising
        // an error.
        _manifestUrl = manifestUrl ?? (env is not null && UpdateUrlPolicy.IsTrustedEndpoint(env) ? env.Trim() : null) ?? UpdateResources.StringTable.Text12();
    }

    public string CurrentVersion { get; }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var manifest = await _http.GetFromJsonAsync<UpdateManifest>(_manifestUrl, cancellationToken).ConfigureAwait(false);
            // Exe is required because CreateAvailable reads its hash and size, so a manifest
            // without it reports a failed check, not "up to date".
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Exe is null)
            {
                _log.LogWarning(UpdateResources.StringTable.StoredText370());
                return UpdateCheckResult.Failed(CurrentVersion);
            }
            // An equal or older manifest version counts as up to date; only a strictly newer one
            // is offered.
            if (!ReleaseVersion.IsNewer(manifest.Version, CurrentVersion))
            {
                return UpdateCheckResult.UpToDate(CurrentVersion);
            }
            return CreateAvailable(manifest);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            // TaskCanceledException covers both a timeout and caller cancellation, so either one
            // yields Failed here. Any other exception type reaches the caller.
            _log.LogInformation(UpdateResources.StringTable.StoredText371(), ex.Message);
            return UpdateCheckResult.Failed(CurrentVersion);
        }
    }

    public async Task<IReadOnlyList<UpdateCheckResult>> ListOlderVersionsAsync(CancellationToken cancellationToken = default)
    {
        // Resolved against the manifest URL by standard relative-URI rules, so the list follows
        // whichever manifest URL is in effect.
        var probe = new Uri(new Uri(_manifestUrl), UpdateResources.StringTable.StoredText372());
        try
        {
            var doc = await _http.GetFromJsonAsync<UpdateVersionList>(probe, cancellationToken).ConfigureAwait(false);
            // A missing list yields an empty result. Entries are filtered by IsOlder and then
            // sorted newest first by ReleaseVersion ordering.
            return (doc?.Versions ?? new())
                .Where(m => IsOlder(m))
                .OrderByDescending(m => m.Version, Comparer<string>.Create((a, b) => ReleaseVersion.Compare(a, b)))
                .Select(CreateAvailable)
                .ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            _log.LogInformation(UpdateResources.StringTable.StoredText373(), ex.Message);
            return Array.Empty<UpdateCheckResult>();
        }
    }

    /// <summary>
    /// Assumes Exe is non-null; both callers check this first. A blank release-notes URL becomes
    /// null.
    /// </summary>
    private UpdateCheckResult CreateAvailable(UpdateManifest manifest) => new(
        Available: true,
        CurrentVersion: CurrentVersion,
        LatestVersion: ReleaseVersion.Normalize(manifest.Version),
        DownloadAuthUrl: ResolveDownloadUrl(manifest.DownloadAuthUrl),
        ExpectedSha256: manifest.Exe.Sha256,
        SizeBytes: manifest.Exe.Size,
        ReleaseNotesUrl: string.IsNullOrWhiteSpace(manifest.ReleaseNotesUrl) ? null : manifest.ReleaseNotesUrl,
        Mandatory: manifest.Mandatory);

    /// <summary>
    /// Skips entries with no Exe or an empty hash, so every listed result carries an expected
    /// SHA-256.
    /// </summary>
    private bool IsOlder(UpdateManifest manifest) =>
        manifest.Exe is { Sha256.Length: > 0 } && ReleaseVersion.Compare(manifest.Version, CurrentVersion) < 0;

    /// <summary>
    /// A trusted environment override comes first, then a trusted manifest value, then the built-in
    /// fallback. The warning fires only when the manifest supplied a non-blank value that failed
    /// the trust check.
    /// </summary>
    private string ResolveDownloadUrl(string fromManifest)
    {
        var env = Environment.GetEnvironmentVariable(UpdateResources.StringTable.Text13());
        if (env is { Length: > 0 } && UpdateUrlPolicy.IsTrustedEndpoint(env)) return env.Trim();
        if (UpdateUrlPolicy.IsTrustedEndpoint(fromManifest)) return fromManifest.Trim();
        if (!string.IsNullOrWhiteSpace(fromManifest))
        {
            _log.LogWarning(UpdateResources.StringTable.Text14());
        }

        return UpdateResources.StringTable.Text15();
    }
}
