using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Application.Services.NoSql;

public static class NoSqlDocuments
{
    /// <summary>
    /// Relaxed escaping writes non-ASCII text unescaped in hash input and CSV cells. Changing the
    /// encoder changes every hash.
    /// </summary>
    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>The field a connector's body carries the document's own key in (MongoDB's <c>_id</c>).</summary>
    public const string DocumentKey = "_id";
    /// <summary>The CSV export's first column: the document key, as <see cref="WithKey"/> names it in JSON.</summary>
    public const string KeyColumn = "key";
    /// <summary>The CSV export's last column: fields outside the sampled header, as one JSON object.</summary>
    public const string RowJsonColumn = "_rowjson";
    /// <summary>Canonicalisation récursive : objets à clés triées, valeurs en copie. Reproductible octet à octet.</summary>
    public static JsonNode? Canonical(JsonNode? node)
        => node switch
        {
            JsonObject o => new JsonObject(o.OrderBy(e => e.Key, StringComparer.Ordinal)
                .Select(e => KeyValuePair.Create(e.Key, Canonical(e.Value)))),
            JsonArray a => new JsonArray(a.Select(Canonical).ToArray()),
            null => null,
            _ => node.DeepClone()
        };
    /// <summary>Empreinte du corps (sans la clé) — sert de marqueur d'incertitude hors aplatissement.</summary>
    public static string Hash(JsonObject body, ISet<string>? ignore = null)
    {
        // The "key" field is left out, so a body hashes the same with or without the field WithKey
        // adds. Values are cloned because a node can have only one parent. Sorted keys make field
        // order irrelevant.
        var basis = (Canonical(new JsonObject(body.Where(e => e.Key != "key" && (ignore == null || !ignore.Contains(e.Key))).Select(e => KeyValuePair.Create(e.Key, (JsonNode?)e.Value?.DeepClone())))))!.ToJsonString(Compact);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis)));
    }
    /// <summary>Voile de colonnes : chemins à points pour les objets imbriqués, tableaux en JSON inline.</summary>
    public static void Flatten(JsonNode? node, string prefix, IDictionary<string, string?> into)
    {
        switch (node)
        {
            case JsonObject o:
                // A field literally named "a.b" and a nested a → b share one path; the later one
                // wins.
                foreach (var (key, value) in o) Flatten(value, prefix.Length == 0 ? key : prefix + "." + key, into);
                // An empty nested object still gets a "{}" column. An empty document yields no
                // columns.
                if (o.Count == 0 && prefix.Length > 0) into[prefix] = "{}";
                break;
            case JsonArray a:
                into[prefix] = a.ToJsonString(Compact);
                break;
            case JsonValue v:
                // Strings go in unquoted; other values as JSON text, e.g. 3 → "3", true → "true".
                into[prefix] = v.TryGetValue<string>(out var s) ? s : v.ToJsonString(Compact);
                break;
            default:
                into[prefix] = null;
                break;
        }
    }
    public static JsonObject WithKey(NoSqlDocument doc)
    {
        var body = new JsonObject { ["key"] = doc.Key };
        // The body's own "key" is skipped so doc.Key always wins.
        foreach (var (key, value) in doc.Body) if (key != "key") body[key] = value?.DeepClone();
        return body;
    }
    /// <summary>Cellule CSV (séparateur point-virgule, guillemets doublés) pour les colonnes joker à plat.</summary>
    public static string CsvCell(string? value)
        => value == null ? "" : value.IndexOfAny([';', '"', '\n', '\r']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
