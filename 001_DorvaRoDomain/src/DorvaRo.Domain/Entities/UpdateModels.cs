using System;
using System.Diagnostics.CodeAnalysis;

namespace DorvaRo.Domain.Entities;

// The three record types below cross the IPC + SSE JSON boundaries, so the renderer
// never depends on the CLR's parameter naming style — `Sha256` is exactly the key
// the C# client serialises (case-sensitive match on the JS side).

/// <summary>
/// Result of comparing the locally-installed release-channel build against the
/// remote manifest. <see cref="Available"/> is the canonical truthy flag the renderer's <c>banner</c>
/// SSE event keys off — keep its name stable, the JS state machine compares without
/// case sensitivity but the field must exist on the wire.
/// </summary>
/// <param name="Available">True only when the remote build is strictly newer than <see cref="CurrentVersion"/>.</param>
/// <param name="CurrentVersion">The build stamped into the running binary ("" when no marker embedded — dev builds).</param>
/// <param name="LatestVersion">The most recent version in the signed manifest, or null on error.</param>
/// <param name="DownloadAuthUrl">The signed credential we will hand to the Worker to mint the download link.
/// Stays opaque to anyone who scraped the binary.</param>
/// <param name="ExpectedSha256">Hex-encoded SHA-256 of the ZIP. Streamed verification reads it as the canonical integrity check.</param>
/// <param name="SizeBytes">Content-Length of the ZIP in the R2 bucket. Drives the renderer's ETA.</param>
/// <param name="ReleaseNotesUrl">Optional URL for the release-notes panel. Null when the manifest omits it.</param>
/// <param name="Mandatory">When true, the renderer's banner accepts no dismissal — required for security hot-fixes only.</param>
public sealed record UpdateCheckResult(
    bool Available,
    string CurrentVersion,
    string? LatestVersion,
    string? DownloadAuthUrl,
    string? ExpectedSha256,
    long SizeBytes,
    string? ReleaseNotesUrl,
    bool Mandatory)
{
    /// <summary>
    /// Default for the "no update visible" path. Carries the local build version through
    /// verbatim as both the current and the latest version so the About page can still render it offline.
    /// </summary>
    /// <param name="current">Local installed version (empty in dev).</param>
    public static UpdateCheckResult UpToDate(string current) =>
        new(Available: false, current, LatestVersion: current, DownloadAuthUrl: null,
            ExpectedSha256: null, SizeBytes: 0, ReleaseNotesUrl: null, Mandatory: false);

    /// <summary>
    /// Sentinel returned when the manifest fetch itself failed (network, 5xx, bad signature).
    /// The banner treats this as "nothing to show" rather than a top-bar error so a flaky
    /// connection never disrupts editing.
    /// </summary>
    /// <param name="current">Local installed version (preserved for diagnostics).</param>
    public static UpdateCheckResult Failed(string current) =>
        new(Available: false, current, LatestVersion: null, DownloadAuthUrl: null,
            ExpectedSha256: null, SizeBytes: 0, ReleaseNotesUrl: null, Mandatory: false);
}

/// <summary>
/// Result of <see cref="IUpdateService.RequestLinkAsync"/>. Returned synchronously from a
/// renderer call (no SSE handshake needed — the request is a single round-trip) and given
/// back to the UI as-is so a "Copy URL" / browser-download fallback can use the same value.
/// </summary>
/// <param name="Status">Outcome discriminator — drives the banner's status copy.</param>
/// <param name="Url">
/// The signed R2 URL on success. Carries the per-build <c>&amp;os=</c> tag appended by the
/// Worker; the renderer does not parse, strip, or rewrite it (server is the single source).
/// </param>
/// <param name="Sha256">Hex SHA-256 of the ZIP (matches the manifest's <c>expectedSha256</c>).</param>
/// <param name="Size">Content-Length in bytes — drives the renderer's ETA computation.</param>
/// <param name="ExpiresAt">When the signed URL stops working server-side (per the Worker's clock).</param>
public sealed record UpdateLinkResult(
    UpdateLinkStatus Status,
    string? Url,
    string? Sha256,
    long Size,
    DateTimeOffset? ExpiresAt,
    string? ErrorCode = null,
    DateTimeOffset? ErrorUpdatesUntilUtc = null)
{
    /// <summary>Convenience for the early-bail paths (manifest unavailable, bad credential, expired license).</summary>
    public static UpdateLinkResult Fail(UpdateLinkStatus status, string? errorCode = null, DateTimeOffset? errorUpdatesUntilUtc = null) =>
        new(status, Url: null, Sha256: null, Size: 0, ExpiresAt: null, ErrorCode: errorCode, ErrorUpdatesUntilUtc: errorUpdatesUntilUtc);
}

/// <summary>
/// Snapshot of the signed credential the renderer presented at upload time. Captured inside
/// the envelope's <c>meta.updateCredential</c> field; the server signature is over the
/// envelope's BLAKE3 root which transitively covers this field. The viewer ships it
/// verbatim on every update request, and the Worker uses it to mint a fresh R2 link.
/// </summary>
/// <param name="SignedLicense">The JSON string in <c>&lt;user&gt;.dorvaro-license</c>, forwarded unchanged.</param>
/// <param name="Email">The viewer's own email — uploaders may override it to mint on behalf of someone else.</param>
public sealed record UpdateCredential(string SignedLicense, string Email);
