namespace DorvaRo.Domain.Interfaces;

/// <summary>
/// Outcome of a completed export operation.
/// </summary>
public sealed class ExportResult
{
    /// <summary>
    /// True when the export completed successfully without errors or cancellation.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Number of rows actually written to the destination file.
    /// </summary>
    public long RowsWritten { get; init; }

    /// <summary>
    /// File size of the destination file in bytes (0 if export failed before file creation).
    /// </summary>
    public long FileSizeBytes { get; init; }

    /// <summary>
    /// Full path to the destination file (may be empty if export failed during validation).
    /// </summary>
    public string DestinationPath { get; init; } = string.Empty;

    /// <summary>
    /// Human-readable summary of the export (e.g., "Exported 500 rows (45 KB) to C:\temp\data.csv").
    /// Never null; defaults to empty string.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// UTC timestamp when the export operation began.
    /// </summary>
    public DateTime StartTime { get; init; }

    /// <summary>
    /// UTC timestamp when the export operation ended.
    /// </summary>
    public DateTime EndTime { get; init; }

    /// <summary>
    /// Elapsed time for the export operation (EndTime - StartTime).
    /// </summary>
    public TimeSpan Duration => EndTime - StartTime;

    /// <summary>
    /// Exception that occurred during export, or null if success or cancellation.
    /// Allows the UI to display detailed error information.
    /// </summary>
    public Exception? Exception { get; init; }

    /// <summary>
    /// Human-readable summary for logging/debugging.
    /// </summary>
    public override string ToString() =>
        $"{(Success ? "✓" : "✗")} {RowsWritten} rows ({FileSizeBytes / 1024.0:F1} KB) in {Duration.TotalSeconds:F2}s";
}
