/*
 * Carries one snapshot of sync progress: phase, kind, message, row counts and rate. Its properties
 * are init-only, so reporting a change takes a new record, such as a with-expression copy.
 */
namespace DorvaRo.Domain.Interfaces;

public record SyncProgress
{
    public SyncPhase Phase { get; init; }
    public SyncProgressKind Kind { get; init; }
    public string Message { get; init; } = string.Empty;
    public long Total { get; init; }
    public long Processed { get; init; }
    public long Inserted { get; init; }
    public long Updated { get; init; }
    public long Errors { get; init; }
    public double RowsPerSecond { get; init; }
    public string? SqlSnippet { get; init; }
    public bool ForCli { get; init; }
}
