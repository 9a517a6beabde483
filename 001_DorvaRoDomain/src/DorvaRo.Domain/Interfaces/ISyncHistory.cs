using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Saves finished-run records and reads them back.</summary>
public interface ISyncHistory
{
    /// <summary>Adds a run to the history.</summary>
    Task AppendAsync(SyncRunRecord record, CancellationToken ct = default);

    /// <summary>Most recent records, newest first, at most <paramref name="max"/>.</summary>
    Task<IReadOnlyList<SyncRunRecord>> GetRecentAsync(int max = 200, CancellationToken ct = default);
}
