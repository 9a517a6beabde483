using DorvaRo.Licensing.Models;

namespace DorvaRo.Licensing.Hardware;

/// <summary>
/// Supplemental Windows hardware identity. Disk serial numbers remain
/// Tier-1-only by constitution rule; this provider never reads them into
/// Tier 0 and never surfaces them to Support/Admin.
/// </summary>
public interface IHardwareIdentityProvider
{
    /// <summary>
    /// Callers should report failures here as HardwareUnavailable, never as Valid.
    /// </summary>
    Task<HardwareSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}
