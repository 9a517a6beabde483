using System.Text.Json;
using System.Text.Json.Serialization;
using DorvaRo.Application.Config;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Presets;

/// <summary>
/// A named migration preset — source/target endpoints, mode and copy options — saved as one JSON
/// file per preset. Materializes into a <see cref="SyncOperation"/> through
/// <see cref="SyncPresetRun.BuildOperation"/>.
/// </summary>
public sealed class SyncPreset
{
    public string? Name { get; set; }
    public SourceEndpointConfig Source { get; set; } = new();
    public TargetEndpointConfig Target { get; set; } = new();
    public string Mode { get; set; } = SyncMode.Upsert.ToString();
    // Flat legacy keys from older preset files: accepted on read and merged into Source/Target,
    // never written back.
    [JsonPropertyName("sourceProfile")]
    public string? LegacySourceProfile { set { if (value != null) Source.SourceProfile = value; } }
    [JsonPropertyName("sourceKind")]
    public string? LegacySourceKind { set { if (value != null) Source.SourceType = value; } }
    [JsonPropertyName("sourceObject")]
    public string? LegacySourceObject { set { if (value != null) Source.Object = value; } }
    [JsonPropertyName("sourceQuery")]
    public string? LegacySourceQuery { set { if (value != null) Source.Query = value; } }
    [JsonPropertyName("keyColumn")]
    public string? LegacyKeyColumn { set { if (value != null) Source.Key = value; } }
    [JsonPropertyName("targetProfile")]
    public string? LegacyTargetProfile { set { if (value != null) Target.TargetProfile = value; } }
    [JsonPropertyName("targetObject")]
    public string? LegacyTargetObject { set { if (value != null) Target.Object = value; } }
    [JsonPropertyName("targetKey")]
    public string? LegacyTargetKey { set { if (value != null) Target.Key = value; } }
    public int PageSize { get; set; } = 10000;
    public int Writers { get; set; } = 1;
    public bool CreateTable { get; set; }
    public bool KeepIdentity { get; set; }
    public bool UseTempStaging { get; set; }
    public bool AdvanceIdentity { get; set; }
    public bool SkipRowCount { get; set; }
    public bool SkipDuplicateKeyErrors { get; set; }
    public bool ApplyWhere { get; set; }
    public string? Where { get; set; }
    public string? Watermark { get; set; }
    /// <summary>Overlap window (minutes) left behind each watermark bookmark.</summary>
    public int WatermarkLookbackMinutes { get; set; }
    public string? TieBreakColumns { get; set; }
    public bool StreamWithoutOrdering { get; set; }
    // Post-migrate value verification settings.
    public bool CompareValues { get; set; }
    public string? IgnoreFields { get; set; }
    public List<ColumnMapping>? ColumnMappings { get; set; }
    /// <summary>Where an integration reads from: an export file, or a live table/query on a named
    /// connection. Null when the preset reads from its source endpoint.</summary>
    public IntegrationSource? SourceFile { get; set; }
    public PostbackOptions? Postback { get; set; }

    // Case-insensitive on read, camelCase on write; enums as strings.
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public static SyncPreset Load(string path) =>
        JsonSerializer.Deserialize<SyncPreset>(File.ReadAllText(path), Options)
        ?? throw new InvalidOperationException("Empty preset file: " + path);
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
}

/// <summary>Turns a saved preset into the operation that runs it.</summary>
public static class SyncPresetRun
{
    /// <summary>
    /// Builds the <see cref="SyncOperation"/> a preset <paramref name="p"/> maps to.
    /// <paramref name="fromCli"/> marks a run started from the command line.
    /// </summary>
    public static SyncOperation BuildOperation(SyncPreset p, Guid sourceId, Guid targetId,
        bool fromCli, string? jobName = null)
    {
        SourceKind src = Enum.TryParse(p.Source.TypeName, true, out SourceKind parsedKind) ? parsedKind : SourceKind.Table;
        bool isQuery = src == SourceKind.Query;
        SyncMode mode = Enum.TryParse(p.Mode, true, out SyncMode parsedMode) ? parsedMode : SyncMode.Upsert;
        string sourceKey = (p.Source.Key ?? "").Trim();
        // A target key equal to the source key is treated as "match source".
        string? targetKey = p.Target.Key?.Trim();
        var operation = BuildOperation(p, sourceId, targetId, fromCli, jobName, src, isQuery, mode, sourceKey, targetKey);
        var st = p.SourceFile;
        if (st is { Kind: IntegrationSourceKind.Database })
        {
            // Live-source write-back: the source table/query is carried by SourceTableName.
            return operation with {
                SourceFile = st, SourceTableName = st.ObjectName.Trim(),
                SourceKind = SourceKind.Table, SourceQuery = null,
            };
        }
        if (st is not null)
        {
            return operation with
            {
                SourceFile = st,
                SourceTableName = DisplayName(st),
                SourceKind = SourceKind.Table,
                SourceQuery = null,
                StreamWithoutOrdering = true,
                // A file source ignores filters, watermarks and ordering.
                SkipRowCount = true,
                ApplyWhere = false,
                WhereClause = "",
                WatermarkColumn = null,
                TieBreakColumns = null,
            };
        }
        return operation;
    }

    /// <summary>A file source's identity is its bare file name; a DB source is its source object
    /// (a fixed label for a query).</summary>
    private static string DisplayName(IntegrationSource st) => st.IsDbLink
        ? (st.ObjectKind == SourceKind.Query ? "loadable array/CLOB" : st.ObjectName.Trim())
        : Path.GetFileName(st.FilePath);

    /// <summary>Maps the preset's fields onto a new <see cref="SyncOperation"/>.</summary>
    private static SyncOperation BuildOperation(SyncPreset p, Guid sourceId, Guid targetId, bool fromCli, string? jobName, SourceKind src, bool isQuery, SyncMode mode, string sourceKey, string? targetKey) => new()
    {
        SourceProfileId = sourceId,
        TargetProfileId = targetId,
        SourceTableName = isQuery ? "(query)" : (p.Source.Object ?? "").Trim(),
        SourceKind = src,
        SourceQuery = isQuery ? p.Source.Query?.Trim() : null,
        DestTableName = string.IsNullOrWhiteSpace(p.Target.Object) ? null : p.Target.Object.Trim(),
        KeyColumn = sourceKey,
        DestKeyColumn = String.IsNullOrEmpty(targetKey) || targetKey.Equals(sourceKey, StringComparison.OrdinalIgnoreCase) ? null : targetKey,
        Mode = mode,
        Postback = mode == SyncMode.Postback ? p.Postback : null,
        JobName = jobName,
        ApplyWhere = p.ApplyWhere,
        WhereClause = (p.Where ?? "").Trim(),
        WatermarkColumn = string.IsNullOrWhiteSpace(p.Watermark) ? null : p.Watermark.Trim(),
        WatermarkLookbackMinutes = Math.Max(0, p.WatermarkLookbackMinutes),
        PageSize = p.PageSize,
        Writers = p.Writers,
        KeepIdentity = p.KeepIdentity,
        UseTempStaging = p.UseTempStaging,
        AdvanceIdentity = p.AdvanceIdentity,
        SkipRowCount = p.SkipRowCount,
        SkipDuplicateKeyErrors = p.SkipDuplicateKeyErrors,
        TieBreakColumns = string.IsNullOrWhiteSpace(p.TieBreakColumns) ? null : p.TieBreakColumns.Trim(),
        StreamWithoutOrdering = p.StreamWithoutOrdering,
        ColumnMappings = p.ColumnMappings is { Count: > 0 } ? p.ColumnMappings : null,
        FromCli = fromCli
    };
}
