using System;
using System.Diagnostics.CodeAnalysis;
using Sql;

namespace DorvaRo.Infrastructure.Update;

/// <summary>
/// Policy gate for the self-updater: any URL that points it at a host
/// outside the trusted scope — or out of HTTPS — is rejected before we fetch
/// a manifest or download an artifact.
/// </summary>
public static class UpdateUrlPolicy
{
    /// <summary>True when the URL is on a host we trust the updater to talk to —
    /// loopback (dev/test) or an HTTPS host on the product's update domain.</summary>
    public static bool IsTrustedEndpoint([NotNullWhen(true)] string? url)
    {
        if (!TryAbsoluteHttp(url, out var uri))
            return false;

        // Loopback is accepted before the HTTPS check, so plain http is allowed only for loopback
        // hosts.
        if (uri.IsLoopback)
            return true;

        if (uri.Scheme != Uri.UriSchemeHttps)
            return false;

        // IdnHost yields the ASCII (punycode) form, so Unicode hosts are compared as ASCII.
        // Lowercasing makes the ordinal comparison case-blind.
        var host = uri.IdnHost.ToLowerInvariant();
        return host == StringTable.Text20() ||
               host.EndsWith(StringTable.Text21(), StringComparison.Ordinal);
    }

    /// <summary>True when the URL can safely be downloaded into the updater cache.</summary>
    public static bool IsSecureDownload([NotNullWhen(true)] string? url)
        => TryAbsoluteHttp(url, out var uri) && (uri.IsLoopback || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Shared by both checks. IsSecureDownload applies no host rule, only loopback-or-HTTPS.
    /// </summary>
    private static bool TryAbsoluteHttp(string? url, out Uri uri)
    {
        uri = null!;
        // Surrounding whitespace is trimmed before parsing; relative URLs fail.
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed))
            return false;

        if (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)
            return false;

        // URLs carrying embedded credentials (user:pass@host) are refused outright.
        if (parsed.UserInfo.Length > 0)
            return false;

        uri = parsed;
        return true;
    }
}
