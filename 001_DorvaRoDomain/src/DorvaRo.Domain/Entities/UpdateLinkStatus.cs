namespace DorvaRo.Domain.Entities;

/// <summary>Outcome of turning a version and format choice into a download address.</summary>
public enum UpdateLinkStatus
{
    /// <summary>
    /// Ok is the zero value, so a result whose status is never assigned reports success; every
    /// failure path has to set its status explicitly. Later members are numbered in declaration
    /// order.
    /// </summary>
    Ok,
    /// <summary>The license key on this copy was not accepted.</summary>
    InvalidLicense,
    /// <summary>The version is not published anymore.</summary>
    VersionNotAvailable,
    /// <summary>Too many attempts from this copy.</summary>
    RateLimited,
    /// <summary>The site could not be reached or returned an unexpected answer.</summary>
    Unavailable,
    /// <summary>Server signature failed or the credential is hand-forged. The banner explains
    /// "license invalid — re-import" rather than retrying.</summary>
    BadCredential,
    /// <summary>The signed credential is well-formed but its <c>updatesUntil</c> is in the
    /// past, so this build's license has lapsed. <see cref="UpdateLinkResult.ErrorUpdatesUntilUtc"/>
    /// carries the cutoff so the banner can render "License expired ({N} days ago)".</summary>
    UpdatesExpired,
    /// <summary>Worker couldn't see the manifest or the build is no longer served (deprecated channel).</summary>
    NotAvailable,
    /// <summary>Generic transport / HTTP error — banner shows a retry affordance.</summary>
    NetworkError
}
