namespace DorvaRo.Domain.Entities;

/// <summary>The outcome of one synchronization run.</summary>
public sealed class SyncResult
{
    public bool Success { get; init; }
    public long TotalRecords { get; init; }
    public long Inserted { get; init; }
    public long Updated { get; init; }
    public long Errors { get; init; }
    public long Skipped { get; init; }
    public long PostBacks { get; init; }
    public DateTime StartTime { get; init; }
    public DateTime EndTime { get; init; }
    public TimeSpan Duration => EndTime - StartTime;
    public string? Message { get; init; }
    public Exception? Exception { get; init; }
    public double ReadSeconds { get; init; }
    public double TransformSeconds { get; init; }
    public double WriteSeconds { get; init; }
    public long AllocatedBytes { get; init; }
}
