namespace DorvaRo.Domain.Interfaces;

/// <summary>Synchronization execution phase, shown in the UI and logs.</summary>
public enum SyncPhase
{
    /// <summary>
    /// None is the zero default; Finalizing sits between Processing and Completed.
    /// </summary>
    None,
    Connecting,
    PreparingSchema,
    Counting,
    Processing,
    Finalizing,
    Completed,
    Cancelled,
    Error
}
