using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services;

/// <summary>
/// A MIGRATION assessment finding for a table column.
/// </summary>
/// <param name="Table">Table name.</param>
/// <param name="Column">Column name.</param>
/// <param name="SourceType">Source DB type name.</param>
/// <param name="TargetType">Target DB type name.</param>
/// <param name="Level">Assessment level.</param>
/// <param name="Code">Finding code; resolved to a note string via
/// <c>Localizer.T(Code)</c>.</param>
public sealed record MigrationFinding(
    string Table,
    string Column,
    string SourceType,
    string TargetType,
    AssessmentLevel Level,
    string Code)
{
    /// <summary>
    /// Human-readable note for this finding.
    /// </summary>
    public string Note => string.IsNullOrEmpty(Code)
        ? string.Empty
        : Localizer.T(Code);
}
