using System.Text.Json.Nodes;
using DorvaRo.Application.Presets;

namespace DorvaRo.Application.Cli;

public sealed partial class McpServer
{
    /// <summary>One table's verify_tables verdict: equal or not, both row counts, whether the content
    /// (hash or column totals) matched, the columns that differ, and why a table could not be checked.</summary>
    private static JsonNode ChecksumToJson(ReplicatorChecksumDone done) => new JsonObject
    {
        ["table"]             = done.Table.Table,
        ["equal"]             = done.Equal,
        ["checked"]           = done.Success,
        ["source_rows"]       = done.SourceCount,
        ["target_rows"]       = done.TargetCount,
        ["content_equal"]     = done.ContentEqual,
        ["compared_by"]       = done.ByTotals ? "column totals" : "content hash",
        ["different_columns"] = new JsonArray((done.DifferentColumns ?? []).Select(c => (JsonNode)c).ToArray()),
        ["message"]           = done.Message,
    };
}
