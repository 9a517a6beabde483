namespace DorvaRo.Domain.Entities;

/// <summary>
/// A field-level mismatch between the same row on both sides.
/// </summary>
public sealed record ColumnMismatch(
    string ColumnName,
    string? SourceValue,
    string? DestinationValue);

/// <summary>
/// One row whose key matched on both sides but at least one column value differed.
/// </summary>
public sealed record RowMismatch(
    string Key,
    IReadOnlyList<ColumnMismatch> Columns);

/// <summary>Outcome of a compare run.</summary>
public sealed class CompareResult
{
    /// <summary>
    /// Success alone decides whether ToString reports Completed or Failed.
    /// </summary>
    public bool Success { get; init; }

    public long SourceTotal { get; init; }
    public long DestinationTotal { get; init; }

    public long MatchedCount { get; init; }
    public long MissingInDestinationCount { get; init; }
    public long MissingInSourceCount { get; init; }
    public long MismatchedCount { get; init; }

    /// <summary>
    /// These default to empty arrays rather than null, so callers can enumerate them without a
    /// check.
    /// </summary>
    public IReadOnlyList<string> MissingInDestinationSample { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MissingInSourceSample { get; init; } = Array.Empty<string>();
    public IReadOnlyList<RowMismatch> MismatchSample { get; init; } = Array.Empty<RowMismatch>();

    /// <summary>Path to the full missing-in-destination file on disk.</summary>
    public string? MissingInDestinationFile { get; init; }
    public string? MissingInSourceFile { get; init; }
    /// <summary>Mismatch report file, when row values were compared.</summary>
    public string? MismatchedFile { get; init; }

    public DateTime StartTime { get; init; }
    public DateTime EndTime { get; init; }
    /// <summary>
    /// Computed, not stored. A start of 10:00:00.0 and an end of 10:00:12.5 give 12.5 s. With
    /// EndTime left at its default, this goes negative.
    /// </summary>
    public TimeSpan Duration => EndTime - StartTime;

    public Exception? Exception { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Duration is printed with one decimal, e.g. "in 12.5s".
    /// </summary>
    public override string ToString()
        => $"{(Success ? "Completed" : "Failed")} matched={MatchedCount} missingDst={MissingInDestinationCount} missingSrc={MissingInSourceCount} mismatched={MismatchedCount} in {Duration.TotalSeconds:F1}s";
}
