namespace DorvaRo.Licensing.Api;

/// <summary>
/// Result of a heartbeat validation request. Reachable=true with a
/// LicenseEnvelope means the device is still activated; Reachable=false
/// means the server could not be contacted (network/timeout) and the caller
/// should fail open according to policy.
/// </summary>
public sealed record ValidationApiResult(
    bool Reachable,
    string? LicenseEnvelope = null,
    string? ErrorCode = null)
{
    /// <summary>
    /// Only the envelope decides: a reachable reply with both an ErrorCode and an envelope still
    /// counts as active.
    /// </summary>
    public bool Active =>
        Reachable && !string.IsNullOrWhiteSpace(LicenseEnvelope);

    /// <summary>
    /// The server reached a decision other than "active": the device is no
    /// longer active or no longer has an active seat. A caller holding a
    /// cached entitlement should evict it immediately.
    /// </summary>
    public bool Rejected =>
        Reachable && ErrorCode is ApiErrorCodes.DeviceNotActive or ApiErrorCodes.NoActiveSeat;

    /// <summary>
    /// Offline is neither Active nor Rejected, so it never triggers eviction.
    /// </summary>
    public static ValidationApiResult Offline() => new(Reachable: false);
}
