using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Provides what each release contains, in the site's release-history format.</summary>
public interface IReleaseHistoryProvider
{
    /// <summary>
    /// One entry per release, in the site's release-history format.
    /// </summary>
    Task<IReadOnlyList<ReleaseHistoryEntry>> GetAsync(CancellationToken cancellationToken = default);
}
