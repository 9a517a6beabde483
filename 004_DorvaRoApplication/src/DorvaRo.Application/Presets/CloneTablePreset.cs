using DorvaRo.Application.Config;
using DorvaRo.Localization;

namespace DorvaRo.Application.Presets;

/// <summary>
/// A saved schema copy: the source (anything a data task reads), a target DATABASE
/// on the source's server (source.database is the source), the tables, and whether
/// rows travel along — saved, scheduled and launched from the assistant like every
/// other task.
/// </summary>
public sealed class CloneTablePreset
{
    public SourceEndpointConfig Source { get; set; } = new();

    /// <summary>Another database on the source endpoint's server.</summary>
    public TargetEndpointConfig Target { get; set; } = new();

    /// <summary>Source table → table name in the target database; names missing here
    /// keep their source name.</summary>
    public Dictionary<string, string> TargetNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The target name a source table is created under (its own, without the source's schema, when unset).</summary>
    public string TargetOf(string table) => TargetNames.TryGetValue(table, out var n) && !string.IsNullOrWhiteSpace(n) ? n.Trim() : CloneTableRun.ShortName(table);
    public List<string> Tables { get; set; } = [];
    public bool CopyData { get; set; } = true;
    public bool DropExisting { get; set; }
    public int PageSize { get; set; } = 10000;
    /// <summary>The tables to clone, each with its target name when that differs.</summary>
    public string TablesLabel() => string.Join(", ", Tables.Select(t => TargetOf(t) == t ? t : $"{t} → {TargetOf(t)}"));

    public static CloneTablePreset Load(string path)
        => System.Text.Json.JsonSerializer.Deserialize<CloneTablePreset>(File.ReadAllText(path), SyncPreset.Options)
           ?? throw new InvalidOperationException(LocText.AsstErrPresetRead + path);

    public void Save(string path) => File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(this, SyncPreset.Options));
}
