using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services;

/// <summary>
/// One two-profile × one-table comparison.
/// </summary>
public sealed record ReferenceBenchmarkRequest
{
    /// <summary>
    /// Source and target are separate profile ids, and nothing here requires them to differ.
    /// </summary>
    public required Guid SourceProfileId { get; init; }
    public required Guid TargetProfileId { get; init; }

    /// <summary>
    /// Each side names its own table, so the source and target tables may differ.
    /// </summary>
    public required string SourceTable { get; init; }
    public required string TargetTable { get; init; }

    /// <summary>
    /// Native key property of the records in this table.
    /// </summary>
    public required string KeyColumn { get; init; }

    /// <summary>
    /// Rows per page when both sides are walked by <see cref="KeyColumn"/>.
    /// Defaults to 20,000.
    /// </summary>
    public int PageSize { get; init; } = 20_000;

    /// <summary>
    /// Modes to measure.
    /// </summary>
    public IReadOnlyList<SyncMode> Modes { get; init; }

    /// <summary>Percentage of keys to delete from the target before measuring.</summary>
    public int MissingPercent { get; init; } = 10;

    /// <summary>
    /// Connector filter selecting the rows <see cref="MissingPercent"/>
    /// removes.
    /// </summary>
    public string MissingKeyPredicate { get; init; }

    /// <summary>
    /// This is false unless set, unlike EmitReportToLog, which defaults to true.
    /// </summary>
    public bool AllowTargetDelete { get; init; }

    /// <summary>
    /// Whether the report is also written to the shared log channel.
    /// On by default.
    /// </summary>
    public bool EmitReportToLog { get; init; } = true;
}
