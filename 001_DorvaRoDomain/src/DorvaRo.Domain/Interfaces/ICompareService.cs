using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Data comparison service between a reference database and a destination database.</summary>
public interface ICompareService
{
    /// <summary>Runs the comparison and returns the statuses and differences. Never writes to either database.</summary>
    Task<CompareResult> CompareAsync(
        CompareOperation operation,
        IProgress<CompareProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
