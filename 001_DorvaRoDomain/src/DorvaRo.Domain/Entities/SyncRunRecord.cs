namespace DorvaRo.Domain.Entities;

/// <summary>One finished run (sync, export, compare, send) as the run history keeps it.</summary>
public sealed record SyncRunRecord
{
    public RunKind Kind { get; init; }
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public string? SourceProfile { get; init; }
    public string? TargetProfile { get; init; }
    public string? SourceTable { get; init; }
    public string? DestTable { get; init; }
    public SyncMode? Mode { get; init; }
    public bool DryRun { get; init; }
    public bool Success { get; init; }
    public bool Cancelled { get; init; }
    public long TotalRecords { get; init; }
    public long Inserted { get; init; }
    public long Updated { get; init; }
    public double DurationSeconds { get; init; }
    public string? Message { get; init; }
    public string? Metrics { get; init; }
    public string? OutputPath { get; init; }
}
