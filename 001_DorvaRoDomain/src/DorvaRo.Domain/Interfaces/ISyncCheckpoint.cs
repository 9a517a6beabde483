using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Saves synchronization checkpoints by job signature, surviving restarts.</summary>
public interface ISyncCheckpoint
{
    /// <summary>Saves or updates the checkpoint for the job signature.</summary>
    Task SaveAsync(SyncCheckpoint checkpoint, CancellationToken ct = default);

    /// <summary>Loads the checkpoint for the job signature, or null if none exists.</summary>
    Task<SyncCheckpoint?> LoadAsync(string signature, CancellationToken ct = default);

    /// <summary>Clears the checkpoint for a signature.</summary>
    Task ClearAsync(string signature, CancellationToken ct = default);
}
