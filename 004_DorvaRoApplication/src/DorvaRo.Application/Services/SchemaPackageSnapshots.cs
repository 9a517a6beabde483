using System.Text.Json.Nodes;

namespace ApiCompatibility;

internal static class JsonReport
{
    public static JsonObject BuildRecord(
        string appVersion,
        string appName,
        string origin,
        bool containsSecrets,
        bool renderedPromptIncluded,
        bool sqlBodiesIncluded,
        bool callableSourcesIncluded,
        int? maxChunkBytes)
    {
        return new JsonObject
        {
            ["appVersion"] = appVersion,
            ["catalogueVersion"] = appVersion,
            ["appName"] = appName,
            ["origin"] = origin,
            ["containsSecrets"] = containsSecrets,
            ["renderedPromptIncluded"] = renderedPromptIncluded,
            ["sqlBodiesIncluded"] = sqlBodiesIncluded,
            ["callableSourcesIncluded"] = callableSourcesIncluded,
            ["maxChunkBytes"] = maxChunkBytes
        };
    }

    public static string SerializeRecords(IEnumerable<JsonObject> entries)
    {
        return new JsonArray(entries.ToArray()).ToJsonString();
    }
}
