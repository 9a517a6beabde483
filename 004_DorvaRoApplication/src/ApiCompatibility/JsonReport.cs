/*
 * Builds one JSON object per record, always with all eight named properties, and serializes a
 * sequence of such objects into one compact JSON array string.
 */
using System.Text.Json.Nodes;

namespace ApiCompatibility;

internal static class JsonReport
{
    public static JsonObject BuildRecord(
        string name,
        string type,
        string input,
        bool required,
        bool identity,
        bool key,
        bool binary,
        int? maxLength)
    {
        // A null maxLength still writes the property, with a JSON null value.
        return new JsonObject
        {
            ["name"] = name,
            ["type"] = type,
            ["input"] = input,
            ["required"] = required,
            ["identity"] = identity,
            ["key"] = key,
            ["binary"] = binary,
            ["maxLength"] = maxLength
        };
    }

    public static string SerializeRecords(IEnumerable<JsonObject> entries)
    {
        // Each node is attached to the new array, so nodes that already have a parent would throw.
        return new JsonArray(entries.ToArray()).ToJsonString();
    }
}
