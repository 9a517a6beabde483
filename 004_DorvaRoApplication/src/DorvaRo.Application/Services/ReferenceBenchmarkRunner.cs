/*
 * Two immutable records hold the outcome of a reference benchmark that runs refresh modes between
 * a source and a target table. Each ReferenceModeResult describes one mode.
 * ReferenceBenchmarkResult gathers those results in Modes, next to the report text and output
 * paths. Its overall Success is derived from the mode results.
 */
using DorvaRo.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace DorvaRo.Application.Services;

/// <summary>Result for one refresh mode inside the all-mode benchmark.</summary>
public sealed record ReferenceModeResult
{
    public SyncMode Mode { get; init; }
    /// <summary>
    /// Strings in this record default to empty rather than null, so an unset field reads as empty
    /// text.
    /// </summary>
    public string StartState { get; init; } = string.Empty;
    public long TargetRowsBefore { get; init; }
    public long TargetRowsAfter { get; init; }
    public long Inserted { get; init; }
    public long Updated { get; init; }
    public double SetupSeconds { get; init; }
    public double Seconds { get; init; }
    public double RowsPerSecond { get; init; }
    public double ReadSeconds { get; init; }
    public double TransformSeconds { get; init; }
    public double WriteSeconds { get; init; }
    public double AllocatedMB { get; init; }
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Issue starts at BenchIssue.None, so a result built without it reports no issue.
    /// </summary>
    public BenchIssue Issue { get; init; } = BenchIssue.None;
    public string Hint { get; init; } = string.Empty;
}

/// <summary>Aggregated result of a full reference benchmark run.</summary>
public sealed record ReferenceBenchmarkResult
{
    public DateTime StartedUtc { get; init; }
    public string SourceLabel { get; init; } = string.Empty;
    public string TargetLabel { get; init; } = string.Empty;
    public string SourceTable { get; init; } = string.Empty;
    public string TargetTable { get; init; } = string.Empty;
    public long SourceRows { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset result gives Success false instead of failing on
    /// null.
    /// </summary>
    public IReadOnlyList<ReferenceModeResult> Modes { get; init; } = Array.Empty<ReferenceModeResult>();
    public string Report { get; init; } = string.Empty;
    /// <summary>
    /// Each entry pairs one report line with the DiffLineKind it is tagged with.
    /// </summary>
    public IReadOnlyList<(string Text, DiffLineKind Kind)> ReportLines { get; init; } =
        Array.Empty<(string Text, DiffLineKind Kind)>();
    public string LogPath { get; init; } = string.Empty;
    public string HtmlPath { get; init; } = string.Empty;
    /// <summary>True only when at least one mode ran and every mode succeeded.</summary>
    public bool Success => Modes.Count > 0 && Modes.All(r => r.Success);
}
