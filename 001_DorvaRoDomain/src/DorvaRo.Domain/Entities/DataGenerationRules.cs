namespace DorvaRo.Domain.Entities;

/// <summary>
/// Plan that describes a target column's data generation logic.
/// </summary>
public sealed class ColumnGenPlan
{
    /// <summary>
    /// Empty by default, so a plan never has a null column name.
    /// </summary>
    public string ColumnName { get; set; } = string.Empty;
    /// <summary>
    /// Starts as Unknown; nothing in this class derives it from RawType.
    /// </summary>
    public TypeCategory Category { get; set; } = TypeCategory.Unknown;
    public string? RawType { get; set; }
    public int? MaxLength { get; set; }
    public int? NumericPrecision { get; set; }
    public int? NumericScale { get; set; }
    public bool IsNullable { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    /// <summary>
    /// Defaults to None, so a plan with no strategy set carries no generation strategy.
    /// </summary>
    public GenStrategy Strategy { get; set; } = GenStrategy.None;
    public string? Options { get; set; }
    public int NullPercent { get; set; }
    public ForeignKeyRef? ForeignKey { get; set; }
}

/// <summary>
/// Immutable request for data generation orchestration.
/// </summary>
public sealed record DataGenRequest(IReadOnlyList<ColumnGenPlan> Columns, int RowCount, int? Seed = null);

/// <summary>
/// Non-fatal plan validation issue.
/// </summary>
public sealed record GenWarning(string ColumnName, string Message, bool Blocking);
