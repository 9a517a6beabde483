namespace DorvaRo.Domain.Interfaces;

/// <summary>
/// Represents a progress update emitted by an export operation.
/// Used by the UI to show a progress bar or log messages.
/// <para>
/// <see langword="sealed record" /> (Pillar 1): read-only progress snapshot, value equality for repeated
/// progress reports.
/// </para>
/// </summary>
public sealed record ExportProgress
{
    /// <summary>
    /// Current export phase (starting, reading, writing, complete, or failed).
    /// </summary>
    public ExportPhase Phase { get; init; }

    /// <summary>
    /// Human-readable message describing the current state (e.g., "Writing 500/10000 rows").
    /// Never null; defaults to empty string.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// True when this progress update represents an error condition.
    /// Used by the UI to style error messages differently.
    /// </summary>
    public bool IsError { get; init; }

    /// <summary>
    /// Estimated total rows to export, as computed by the source database.
    /// May be 0 if the count is still in progress.
    /// </summary>
    public long Total { get; init; }

    /// <summary>
    /// Number of rows written so far.
    /// </summary>
    public long Written { get; init; }

    /// <summary>
    /// Effective rows-per-second write throughput for the running export
    /// (<c>0</c> until meaningful; monotone). Surfaced live in the progress line so
    /// the predicted ETA can be judged as the job runs.
    /// </summary>
    public double RowsPerSecond { get; init; }
}
