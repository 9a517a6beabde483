namespace DorvaRo.Domain.Entities;

/// <summary>
/// Saved data generator configuration: source, target, plan and output settings.
/// </summary>
public sealed class DataGenLayout
{
    /// <summary>Layout schema version.</summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>Schema model source text.</summary>
    public string? ModelText { get; set; }

    /// <summary>Model format.</summary>
    public ModelFormat? ModelFormat { get; set; }

    /// <summary>Selected source connection name.</summary>
    public string? SourceConnection { get; set; }

    /// <summary>Selected source environment name.</summary>
    public string? SourceEnvironment { get; set; }

    /// <summary>Source table identifier.</summary>
    public string? SourceTable { get; set; }

    /// <summary>Whether the output goes to a target table.</summary>
    public bool ToTable { get; set; }

    /// <summary>Target connection name.</summary>
    public string? TargetConnection { get; set; }

    /// <summary>Target environment name.</summary>
    public string? TargetEnvironment { get; set; }

    /// <summary>Target table identifier.</summary>
    public string? TargetTable { get; set; }

    /// <summary>Output file kind; null when not active.</summary>
    public DataGenFileKind? FileKind { get; set; }

    /// <summary>Output file path; null when not active.</summary>
    public string? FilePath { get; set; }

    /// <summary>Active set of columns and generation strategy.</summary>
    public List<ColumnGenPlan> Columns { get; set; } = new();

    /// <summary>Requested data generation rows.</summary>
    public int RowCount { get; set; } = 100;

    /// <summary>Optional randomization seed.</summary>
    public int? Seed { get; set; }
}
