namespace DorvaRo.Domain.Entities;

/// <summary>Outcome of turning a version and format choice into a download address.</summary>
public enum UpdateLinkStatus
{
    Ok,
    /// <summary>The license key on this copy was not accepted.</summary>
    InvalidLicense,
    /// <summary>The version is not published anymore.</summary>
    VersionNotAvailable,
    /// <summary>Too many attempts from this copy.</summary>
    RateLimited,
    /// <summary>The site could not be reached or returned an unexpected answer.</summary>
    Unavailable
}
