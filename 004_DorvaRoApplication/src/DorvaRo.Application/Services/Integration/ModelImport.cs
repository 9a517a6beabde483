namespace DorvaRo.Application.Services.Integration;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

/// <summary>
/// Turns a <b>sample message</b> (a JSON document, a JSON Schema or a Swagger / OpenAPI document) into
/// the field list of an integration schema. The structure of a trigger message can then be <i>derived</i>
/// instead of typed by hand.
/// </summary>
/// <remarks>
/// Pure and side-effect free. The caller decides what to do with the result: it inspects
/// <see cref="Result.Fields"/> and <see cref="Result.Notes"/>, plus the <see cref="Result.Schemas"/>
/// choice of an OpenAPI document, and then creates or updates the schema's fields.
/// <para>
/// The structure never holds a value. Sample instances contribute field <i>names</i> and inferred types,
/// never field <i>contents</i>. A recursion that is cut off or a reference that does not resolve comes
/// back as a note.
/// </para>
/// </remarks>
public static class ModelImport
{
    /// <summary>Depth beyond which recursion is cut and reported, rather than followed forever.</summary>
    private const int MaxDepth = 12;

    /// <summary>
    /// Parses <paramref name="text"/> as JSON and derives its fields.
    /// </summary>
    public static Result FromText(string text, string? schemaName = null)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }); }
        catch (JsonException ex)
        {
            if (text.Contains("<xs:", StringComparison.Ordinal) || text.Contains("xsd:", StringComparison.Ordinal))
                throw new InvalidDataException(Localizer.T("Paste a JSON document — this tool reads JSON and JSON Schema samples."));
            throw new InvalidDataException(Localizer.T("The message is not JSON: %1", ex.Message));
        }

        var notes = new List<string>();
        var fields = new List<IntegrationFieldMap>();

        // A Swagger / OpenAPI document: model one of the schemas it declares.
        if (root is JsonObject doc && (doc.ContainsKey("swagger") || doc.ContainsKey("openapi")))
        {
            var ops = (doc["components"]?["schemas"] ?? doc["definitions"] ?? doc["paths"]) as JsonObject;
            var names = ops?.Select(p => p.Key).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
            if (names.Count == 0) throw new InvalidDataException(Localizer.T("This Swagger document describes no operations."));
            // More than one schema and no choice yet: hand the names back so the caller can ask.
            if (schemaName is null && names.Count > 1)
                return new Result("OpenAPI document", Array.Empty<IntegrationFieldMap>(), Array.Empty<string>(), names);
            var name = schemaName ?? names[0];
            if (ops![name] is not JsonObject op)
                throw new InvalidDataException(Localizer.T("Swagger operation “%1” was not found.", name));
            MapSchema(op, "", doc, fields, notes, 0, new HashSet<string>());
            return new Result(Localizer.T("Swagger operation %1", name), fields, notes, Array.Empty<string>());
        }

        // A JSON Schema document: a `$schema` key, or a root that declares `properties` or `type: object`.
        if (root is JsonObject jsd && (jsd.ContainsKey("$schema") || jsd.ContainsKey("properties") || jsd["type"]?.ToString() == "object"))
        {
            MapSchema(jsd, "", jsd, fields, notes, 0, new HashSet<string>());
            return new Result("JSON Schema defines a structure", fields, notes, Array.Empty<string>());
        }

        // A JSON *sample*: a single message, or the first element of an array of messages. The shape of
        // the document is the structure.
        if ((root is JsonArray jsa ? jsa.FirstOrDefault() : root) is not JsonObject jss)
            throw new InvalidDataException(Localizer.T("A JSON message must be an object (or a non-empty array of objects)."));
        MapClarion(jss, "", fields, notes, 0);
        return new Result(Localizer.T("JSON message shape"), fields, notes, Array.Empty<string>());
    }

    /// <summary>
    /// Maps a <b>plain JSON sample</b>, which is one real message. Nested objects become dotted fields
    /// (<c>a.b</c>). An object nested past the depth limit becomes a single field. Arrays are reported.
    /// Every scalar is typed from its content.
    /// </summary>
    private static void MapClarion(JsonObject obj, string path, List<IntegrationFieldMap> fields, List<string> notes, int depth)
    {
        foreach (var (name, child) in obj)
        {
            var p = path + name;
            switch (child)
            {
                case JsonObject o when depth < MaxDepth:
                    MapClarion(o, p + ".", fields, notes, depth + 1);
                    break;
                case JsonArray:
                    notes.Add(Localizer.T("“%1” contains an array — it is reported rather than guessed.", p));
                    break;
                default:
                    fields.Add(new IntegrationFieldMap { Target = p, Type = InferType(child) });
                    break;
            }
        }
    }

    /// <summary>
    /// Names a scalar's type from its content. A bool is tested before a number. A whole number is a
    /// long and a fractional one a decimal. A string shaped <c>yyyy-MM-dd…</c> that parses is a date.
    /// Anything else is a string.
    /// </summary>
    private static IntegrationFieldType InferType(JsonNode? node)
    {
        // Only a scalar's content is read; anything else is a plain string field.
        if (node is not JsonValue v) return IntegrationFieldType.String;
        if (v.TryGetValue<bool>(out _)) return IntegrationFieldType.Boolean;
        if (v.GetValueKind() == JsonValueKind.Number)
            return v.TryGetValue<long>(out _) ? IntegrationFieldType.Integer : IntegrationFieldType.Decimal;
        if (v.TryGetValue<string>(out var text) && text.Length >= 10 && text[4] == '-' && text[7] == '-' &&
            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
            return IntegrationFieldType.DateTime;
        return IntegrationFieldType.String;   // text, null, or a date-shaped guess that did not parse
    }

    /// <summary>
    /// Maps one JSON Schema object. Each property becomes a field. A property that is an <c>object</c>,
    /// or that carries sub-schemas of its own, is followed as nested fields. An <c>array</c> property is
    /// reported.
    /// </summary>
    private static void MapSchema(JsonObject node, string path, JsonObject rootDoc, List<IntegrationFieldMap> fields, List<string> notes, int depth, HashSet<string> trail)
    {
        if (depth > MaxDepth) { notes.Add(Localizer.T("Nesting deeper than the limit is cut off at “%1”.", path.TrimEnd('.'))); return; }
        node = Resolve(node, rootDoc, trail, notes, path);
        // Sub-schemas of the same node, not of a property: fold them in at the same path.
        foreach (var dep in (node["dependentSchemas"] as JsonArray)?.OfType<JsonObject>() ?? Array.Empty<JsonObject>())
            MapSchema(dep, path, rootDoc, fields, notes, depth + 1, new HashSet<string>(trail));
        if ((node["prefixItems"] ?? node["items"]) is JsonArray pre && pre.OfType<JsonObject>().FirstOrDefault() is { } pi)
        {
            notes.Add(Localizer.T("“%1” is a tuple (per-position element schemas) — reported, not unrolled.", path.Length > 0 ? path.TrimEnd('.') : "items"));
            MapSchema(pi, path, rootDoc, fields, notes, depth + 1, new HashSet<string>(trail));
        }
        if (node["properties"] is not JsonObject props) return;
        var required = new HashSet<string>((node["required"] as JsonArray)?.Select(n => n?.ToString() ?? "") ?? Array.Empty<string>(), StringComparer.Ordinal);
        foreach (var (name, child) in props)
        {
            if (child is not JsonObject c) continue;
            var p = path + name;
            var chain = new HashSet<string>(trail);
            var resolved = Resolve(c, rootDoc, chain, notes, p);
            var type = TypeOf(resolved);
            if (type == "array")
                notes.Add(Localizer.T("“%1” contains an array — it is reported rather than guessed.", p));
            else if (type == "object" || resolved["properties"] is not null || resolved["dependentSchemas"] is not null)
                MapSchema(resolved, p + ".", rootDoc, fields, notes, depth + 1, chain);
            else
                fields.Add(new IntegrationFieldMap
                {
                    Target = p,
                    Required = required.Contains(name),
                    Type = type switch
                    {
                        "integer" => IntegrationFieldType.Integer,
                        "number" => IntegrationFieldType.Decimal,
                        "boolean" => IntegrationFieldType.Boolean,
                        _ => resolved["format"]?.ToString() is "date" or "date-time" ? IntegrationFieldType.DateTime : IntegrationFieldType.String
                    }
                });
        }
    }

    /// <summary>
    /// Follows a chain of local <c>$ref</c>s (<c>#/…</c>) into their target within
    /// <paramref name="rootDoc"/>. The following cases are reported, and an empty schema is returned in
    /// their place:
    /// <list type="bullet">
    /// <item>a reference that is not local;</item>
    /// <item>a reference that repeats one already on the chain;</item>
    /// <item>a reference that does not resolve.</item>
    /// </list>
    /// </summary>
    private static JsonObject Resolve(JsonObject node, JsonObject rootDoc, HashSet<string> trail, List<string> notes, string path)
    {
        var current = node;
        var hops = 0;
        while (true)
        {
            var refText = current["$ref"]?.ToString();
            if (refText is null || hops >= MaxDepth) break;
            if (!refText.StartsWith("#/", StringComparison.Ordinal) || !trail.Add(refText))
            {
                notes.Add($"{(path.Length > 0 ? path.TrimEnd('.') : "items")}: $ref “{refText}” was not followed — {(refText.StartsWith('#') ? "it is recursive or not a path reference" : "only local references are resolved")}.");
                return new JsonObject();
            }
            JsonNode? target = rootDoc;
            foreach (var seg in refText.Substring(2).Split('/'))
                target = (target as JsonObject)?[seg.Replace("~1", "/").Replace("~0", "~")];
            if (target is not JsonObject resolved)
            {
                notes.Add(Localizer.T("“%1” → “%2” does not resolve to a subschema.", path, refText));
                return new JsonObject();
            }
            current = resolved;
            hops++;
        }
        return current;
    }

    /// <summary>
    /// Returns the JSON Schema <c>type</c> of a node. For a type list it is the first entry that is not
    /// <c>null</c>. A node with no type gives an empty string.
    /// </summary>
    private static string TypeOf(JsonObject node)
    {
        var t = node["type"]; string type;
        if (t is JsonArray ta) type = ta.Select(x => x?.ToString()).FirstOrDefault(x => x is not null && x != "null") ?? "object";
        else if (t is not null) type = t.ToString();
        else type = "";
        return type;
    }

    /// <summary>
    /// The result of a model import. It holds:
    /// <list type="bullet">
    /// <item>the kind of document read;</item>
    /// <item>the fields derived from it;</item>
    /// <item>notes on anything that needs a manual decision;</item>
    /// <item>the schema names to choose from, when an OpenAPI document declares several and none was chosen.</item>
    /// </list>
    /// </summary>
    public sealed record Result(string Kind, IReadOnlyList<IntegrationFieldMap> Fields, IReadOnlyList<string> Notes, IReadOnlyList<string> Schemas);
}
