using System.Text.Json;
using DorvaRo.Application.Config;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Presets;

public sealed class DataComparePreset
{
    public string Name { get; set; }

    public SourceEndpointConfig Source { get; set; } = new();
    public TargetEndpointConfig Target { get; set; } = new();

    public bool ApplyWhere { get; set; }
    public string Where { get; set; }     // shared by both sides

    public bool CompareValues { get; set; } = true;
    /// <summary>
    /// BuildOperation replaces zero or a negative value with 10,000, so a broken file still pages.
    /// </summary>
    public int PageSize { get; set; } = 10_000;

    public List<ColumnMapping> ColumnMappings { get; set; }

    /// <summary>
    /// A file holding only the JSON literal null throws here instead of returning null, so callers
    /// always get a preset. The options are shared with SyncPreset, so both kinds of preset files
    /// are read and written the same way.
    /// </summary>
    public static DataComparePreset Load(string path) =>
        JsonSerializer.Deserialize<DataComparePreset>(File.ReadAllText(path), SyncPreset.Options)
        ?? throw new InvalidOperationException("Preset ájt: " + path);

    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, SyncPreset.Options));
}

/// <summary>Turns a DataComparePreset into a CompareOperation — shared by the CLI and the GUI.</summary>
public static class DataComparePresetRun
{
    /// <summary>Builds the compare operation a saved profile describes — the piece both the
    /// GUI's compare button and the CLI's 'run' share, so a profile run from the command line hangs
    /// off the same source and target types the GUI would pick.</summary>
    public static CompareOperation BuildOperation(DataComparePreset p, Guid sourceId, Guid targetId,
        bool fromCli, string keysFileBase = null)
    {
        var src     = Parse(p.Source.TypeName);
        var dst     = Parse(p.Target.TypeName);
        var keyCol  = (p.Source.Key ?? "").Trim();
        // The target key stays null when it is blank or equals the source key ignoring case, so
        // the operation reads it as the same name on both sides.
        var dstKey  = p.Target.Key?.Trim();
        return new CompareOperation
        {
            SourceProfileId = sourceId,
            TargetProfileId = targetId,
            SourceKind      = src,
            SourceTableName = src == SourceKind.Query
                ? Constants.ViewBuilderName : (p.Source.Object ?? "").Trim(),
            SourceQuery     = src == SourceKind.Query ? p.Source.Query?.Trim() : null,
            DestKind        = dst,
            DestQuery       = dst == SourceKind.Query ? p.Target.Query?.Trim() : null,
            DestTableName   = dst == SourceKind.Query
                ? Constants.ViewBuilderName
                : string.IsNullOrWhiteSpace(p.Target.Object) ? null : p.Target.Object.Trim(),
            KeyColumn       = keyCol,
            DestKeyColumn   = string.IsNullOrEmpty(dstKey) || dstKey.Equals(keyCol, StringComparison.OrdinalIgnoreCase)
                              ? null : dstKey,   // null = same name on both sides
            ApplyWhere      = p.ApplyWhere,
            WhereClause     = (p.Where ?? "").Trim(),
            CompareValues   = p.CompareValues,
            PageSize        = p.PageSize > 0 ? p.PageSize : 10_000,
            ColumnMappings  = p.ColumnMappings is { Count: > 0 } ? p.ColumnMappings : null, // null = same name

            FromCli         = fromCli,
            KeysFileBase    = keysFileBase,
        };
    }

    /// <summary>
    /// "ViewBuilder" in any case maps to Query. Other names parse as enum names ignoring case.
    /// Anything that doesn't parse falls back to Table.
    /// </summary>
    private static SourceKind Parse(string e) => e.Equals("ViewBuilder", StringComparison.OrdinalIgnoreCase)
        ? SourceKind.Query
        : Enum.TryParse<SourceKind>(e, true, out var k) ? k : SourceKind.Table;
}
