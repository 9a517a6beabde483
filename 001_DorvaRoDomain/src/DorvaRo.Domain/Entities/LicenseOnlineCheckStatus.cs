namespace DorvaRo.Domain.Entities;

/// <summary>What the online confirmation found.</summary>
public enum LicenseOnlineCheckStatus
{
    /// <summary>Confirmation switched off or not due yet.</summary>
    Skipped,
    /// <summary>Site reached and the license is valid.</summary>
    Valid,
    /// <summary>Site reached and the license is revoked.</summary>
    Revoked,
    /// <summary>Site not reachable.</summary>
    Unreachable,
    /// <summary>Site not reachable and the grace period expired.</summary>
    RejectionPending
}
