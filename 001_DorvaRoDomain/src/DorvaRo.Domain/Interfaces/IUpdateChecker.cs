using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Asks how the download catalogue compares with this copy and reads each current download through the
/// licensing site's update webpage, all over the app's own outbound client.</summary>
public interface IUpdateChecker
{
    /// <summary>
    /// The version of this copy; CheckAsync and ListOlderVersionsAsync both measure the catalogue
    /// against it.
    /// </summary>
    string CurrentVersion { get; }

    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>Every published version older than this copy: the update if there is one, otherwise the previous one. Empty when up to date, or when reaching the site fails.</summary>
    Task<IReadOnlyList<UpdateCheckResult>> ListOlderVersionsAsync(CancellationToken cancellationToken = default);
}
