namespace DorvaRo.Domain.Interfaces;

/// <summary>Execution phase reported during data comparison between two databases.</summary>
public enum ComparePhase
{
    /// <summary>
    /// None is zero, the default phase; Completed, Cancelled and Error close the list.
    /// </summary>
    None,
    Connecting,
    PreparingSchema,
    Counting,
    IndexingDestination,
    ScanningSource,
    Completed,
    Cancelled,
    Error
}
