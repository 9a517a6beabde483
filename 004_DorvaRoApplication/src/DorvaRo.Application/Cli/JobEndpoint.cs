using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorvaRo.Application.Cli;

/// <summary>One side of a job (<c>origem</c> or <c>destino</c>): the saved connection, and the table,
/// query or table pattern read or written there.</summary>
public sealed class JobEndpoint
{
    /// <summary>Name of the saved connection profile.</summary>
    [JsonPropertyName("db")] public string Db { get; set; } = "";

    /// <summary>Environment of the profile, when two profiles share the name.</summary>
    [JsonPropertyName("environment")] public string Environment { get; set; } = "";

    /// <summary>TABLE, QUERY or STORED (PROC).</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "TABLE";

    /// <summary>The table (or, on an export's source, a table pattern such as <c>sales_*;!sales_tmp</c>).</summary>
    [JsonPropertyName("object")] public string? Object { get; set; }

    /// <summary>The SQL text when <see cref="Type"/> is QUERY.</summary>
    [JsonPropertyName("query")] public string? Query { get; set; }

    /// <summary>Values of the query's parameters.</summary>
    [JsonPropertyName("params")] public Dictionary<string, JsonElement>? Params { get; set; }

    /// <summary>The key column.</summary>
    [JsonPropertyName("key")] public string? Key { get; set; }

    /// <summary>Filter applied to the source (SQL without WHERE).</summary>
    [JsonPropertyName("where")] public string? Where { get; set; }

    /// <summary>Column of an incremental sync: only rows changed since the last run are read.</summary>
    [JsonPropertyName("watermark")] public string? Watermark { get; set; }

    /// <summary>How far back the watermark looks, in minutes, for rows written late.</summary>
    [JsonPropertyName("watermarkLookbackMinutes")] public int WatermarkLookbackMinutes { get; set; } = 10;

    /// <summary>True when the endpoint reads a query rather than a table.</summary>
    [JsonIgnore]
    public bool IsQuery => Type.Trim().Equals("QUERY", StringComparison.OrdinalIgnoreCase)
        || (string.IsNullOrWhiteSpace(Object) && !string.IsNullOrWhiteSpace(Query));

    /// <summary>True when <see cref="Object"/> names several tables (wildcards, a list or exclusions).</summary>
    [JsonIgnore]
    public bool IsPattern => !IsQuery && Object is { } o && o.IndexOfAny(['*', '?', ';', ',', '!']) >= 0;

    /// <summary>The connection as the reports show it: «[environment] name».</summary>
    [JsonIgnore]
    public string DbName => string.IsNullOrWhiteSpace(Environment) ? Db : $"[{Environment.Trim()}] {Db}";

    internal JobEndpoint Copy() => (JobEndpoint)MemberwiseClone();
}
