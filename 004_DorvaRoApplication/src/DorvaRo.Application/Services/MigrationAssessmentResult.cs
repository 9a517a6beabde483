using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services;

/// <summary>
/// A MIGRATION assessment result ready for the UI layer.
/// </summary>
/// <param name="Source">Source database type.</param>
/// <param name="Target">Target database type.</param>
/// <param name="SourceName">Human-readable source connection name.</param>
/// <param name="Tables">Total number of tables discovered.</param>
/// <param name="Findings">All findings, regardless of level.</param>
public sealed record MigrationAssessmentResult(
    DatabaseType Source,
    DatabaseType Target,
    string SourceName,
    int Tables,
    IReadOnlyList<MigrationFinding> Findings)
{
    /// <summary>
    /// Counts findings by the specified assessment level.
    /// </summary>
    public int Count(AssessmentLevel level)
        => Findings.Count(f => f.Level == level);
}
