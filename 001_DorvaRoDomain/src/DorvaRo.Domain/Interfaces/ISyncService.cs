using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Data synchronization service. Validates and applies; never deletes; never runs on the UI thread.</summary>
public interface ISyncService
{
    /// <summary>Runs the synchronization on a worker thread, reporting progress and accepting cancellation.</summary>
    Task<SyncResult> SynchronizeAsync(
        SyncOperation operation,
        IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
