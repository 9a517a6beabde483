namespace ApiCompatibility;

using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorvaRo.Localization;

/// <summary>
/// Turns a <strong>captured body</strong>, the JSON a trigger actually received on the wire, into a
/// flat name/value record with one entry per top-level member.
/// </summary>
/// <remarks>
/// Scalars keep their JSON type: numbers stay numbers and flags stay booleans. A nested object or array
/// is kept as its JSON text. Member names are matched case-insensitively.
/// </remarks>
internal static class JsonDictionaries
{
    /// <summary>Truncation cap for a raw body excerpt.</summary>
    private const int ErrorExcerptCap = 400;

    /// <summary>
    /// Shapes the bytes of a captured JSON body into the record. A body that is not a JSON object causes
    /// an exception. The caller reports it, since this is operator input.
    /// </summary>
    public static Dictionary<string, object?> ParseToDictionary(byte[] body)
    {
        // A literal null, an array or a scalar fails this pattern and raises the FormatException.
        // Text that is not valid JSON at all throws from the parser before this check.
        if (JsonNode.Parse(body) is not JsonObject root)
            throw new FormatException(Localizer.T("The captured body is not a JSON document."));
        // Names are compared case-insensitively, so members such as "Id" and "id" land on the same
        // key.
        var record = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // The indexer is used rather than Add, so when names differ only by case the later member
        // overwrites the earlier one instead of throwing. An empty object yields an empty record.
        foreach (var (member, node) in root)
            record[member] = Shape(node);
        return record;
    }

    /// <summary>
    /// Turns one captured member into a .NET value. A scalar keeps its JSON type; anything else becomes
    /// its JSON text.
    /// </summary>
    private static object? Shape(JsonNode? node) => node is null ? null : node is JsonValue value
        ? value.GetValueKind() switch
        {
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => decimal.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var whole)
                ? (object)(whole == decimal.Truncate(whole) && whole >= long.MinValue && whole <= long.MaxValue ? (long)whole : whole)
                : double.Parse(value.ToJsonString(), CultureInfo.InvariantCulture),
            _ => null
        }
        : node.ToJsonString();

    /// <summary>Caps a raw failure body so the captured value stays a record fragment, not a novel.</summary>
    public static string TruncateText(string raw) => raw.Length <= ErrorExcerptCap
        ? raw
        : raw[..ErrorExcerptCap] + "…(truncated)";
}
