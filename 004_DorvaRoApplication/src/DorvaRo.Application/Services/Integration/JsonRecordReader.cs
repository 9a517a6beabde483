/*
 * Reads a JSON file into a stream of flat, case-insensitive key/value records. ReadAsync takes one
 * of three paths. Line-delimited JSON is parsed one line at a time. When no collection path is set
 * and the root is an array, its elements are streamed one by one. Otherwise the whole document is
 * parsed up to a size cap, and a dot-separated path is walked to an array or a single object.
 * Every record goes through Flatten, which requires an object and joins nested property names with
 * dots, and every parser uses the same nesting depth limit.
 */
using System.Text.Json;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// Records из JSON: при JsonLines — по одному объекту на строку; иначе, если путь
/// к коллекции пуст и первый непробельный символ == &apos;[&apos;, массив JSON-объектов
/// читается потоково; в остальных случаях документ разбирается целиком, с CAP на
/// размер.
/// </summary>
public static class JsonRecordReader
{
    /// <summary>Документ целиком в память — запрещено свыше этого.</summary>
    public const long MaxWholeDocumentBytes = 256L * 1024 * 1024;

    // Защита от JSON-бомб: ограничение глубины вложенности.
    private const int MaxDepth = 64;

    /// <summary>
    /// The iterator is lazy, so the file is opened on first enumeration; each branch ends with
    /// yield break so later branches never run.
    /// </summary>
    public static async IAsyncEnumerable<IDictionary<string, object?>> ReadAsync(
        IntegrationSource source,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        if (source.JsonLines)
        {
            using var sr = new StreamReader(
                new FileStream(source.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true),
                EncodingResolver.ResolveEncoding(source.Encoding), detectEncodingFromByteOrderMarks: true);
            long n = 0;
            string? line;
            while ((line = await sr.ReadLineAsync(ct).ConfigureAwait(false)) != null)
            {
                // n counts every physical line, blank ones included, so messages and record
                // contexts match the file's real line numbers.
                n++;
                if (string.IsNullOrWhiteSpace(line)) continue;
                JsonDocument doc;
                try
                {
                    doc = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = MaxDepth });
                }
                catch (JsonException ex)
                {
                    // A malformed line aborts the whole read rather than being skipped; its number
                    // n goes into the message.
                    throw new InvalidDataException(Localizer.T("Tab.JsonInvalidLine",n, ex.Message));
                }
                // The document is disposed when iteration resumes; Flatten has already copied
                // strings, numbers and raw text out, so the yielded row stays valid.
                using (doc)
                    yield return Flatten(doc.RootElement, $"{Localizer.T("App.Line")}{n}");
            }
            yield break;
        }

        // A null path counts as empty; " data.items " becomes "data.items".
        var path = (source.JsonCollectionPath ?? "").Trim();
        using (var stream = new FileStream(source.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true))
        {
            // Массив записей в корне без пути — читается потоково.
            if (path.Length == 0 && await StartsWithArrayAsync(stream, ct).ConfigureAwait(false))
            {
                long recordIndex = 0;
                // Top-level array elements are read one at a time, so memory holds roughly one
                // record rather than the whole file; non-object elements are rejected by Flatten.
                await foreach (var element in JsonSerializer.DeserializeAsyncEnumerable<JsonElement>(
                    stream, new JsonSerializerOptions { MaxDepth = MaxDepth }, ct).ConfigureAwait(false))
                {
                    yield return Flatten(element, $"{Localizer.T("App.Record")}{++recordIndex}");
                }
                yield break;
            }

            // Один ограниченный по размеру разбор документа целиком; JsonDocumentOptions
            // по-прежнему ограничивает глубину вложенности.
            if (stream.Length > MaxWholeDocumentBytes)
                throw new InvalidDataException(Localizer.T("Tab.JsonRootTooLarge", MaxWholeDocumentBytes / (1024 * 1024)));
            // Reached when a path is set or the root is not an array; the size check above runs
            // first because this loads the entire document.
            using (var doc = await JsonDocument.ParseAsync(stream, new JsonDocumentOptions { MaxDepth = MaxDepth }, ct).ConfigureAwait(false))
            {
                JsonElement root = doc.RootElement;
                // Empty segments are dropped, so "a..b" walks a then b; each segment must name a
                // property of an object.
                foreach (string part in path.Split('.').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray())
                {
                    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(part, out JsonElement next))
                        throw new InvalidDataException(Localizer.T("Tab.JsonPathNotFound", path, part));
                    root = next;
                }

                // An array yields each element as a record, an object yields one record labelled
                // "root", and any other value, such as a string or number, is rejected.
                if (root.ValueKind == JsonValueKind.Array)
                {
                    long idx = 0;
                    foreach (var el in root.EnumerateArray())
                    {
                        // Checked explicitly because enumerating an already parsed document never
                        // looks at the token.
                        ct.ThrowIfCancellationRequested();
                        yield return Flatten(el, $"{Localizer.T("App.Record")}{++idx}");
                    }
                }
                else if (root.ValueKind == JsonValueKind.Object)
                    yield return Flatten(root, "root");
                else
                    throw new InvalidDataException(Localizer.T("Tab.JsonRootUnsupported"));
            }
        }
    }

    // Первый непробельный байт (после UTF-8 BOM) == '['; позиция потока возвращается к началу данных.
    private static async Task<bool> StartsWithArrayAsync(Stream stream, CancellationToken ct)
    {
        // If the first 256 bytes are all whitespace the method returns false, and the
        // whole-document path handles the file.
        var buffer = new byte[256];
        int read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
        // Rewinds, then moves past a UTF-8 BOM so reading later starts at the JSON text.
        stream.Position = 0;
        int start = read >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF ? 3 : 0;
        if (start > 0)
            stream.Position = 3;
        for (int i = start; i < read; i++)
        {
            byte b = buffer[i];
            if (b is (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' ')
                continue;
            // Only the first significant byte decides: "  \n[{...}" gives true, "{" gives false.
            return buffer[i] == (byte)'[';
        }
        return false;
    }

    private static Dictionary<string, object?> Flatten(JsonElement e, string context)
    {
        // The context, a line number or record index, identifies the offending record in the
        // error.
        if (e.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(Localizer.T("Tab.JsonRecordNotObject", context, e.ValueKind));
        // Keys compare case-insensitively, so "Name" and "name" at the same level collide and the
        // later value wins.
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        Flatten(row, "", e);
        return row;
    }

    private static void Flatten(Dictionary<string, object?> row, string prefix, JsonElement e)
    {
        foreach (var p in e.EnumerateObject())
        {
            // {"a":{"b":1}} yields key "a.b" with value 1L; an empty nested object adds no key.
            var key = prefix.Length == 0 ? p.Name : prefix + "." + p.Name;
            switch (p.Value.ValueKind)
            {
                case JsonValueKind.Object:
                    Flatten(row, key, p.Value);
                    break;
                case JsonValueKind.Array:
                    // Arrays are not flattened; they are kept as their raw JSON text.
                    row[key] = new RawJson(p.Value.GetRawText());   // сырой JSON
                    break;
                case JsonValueKind.String:
                    row[key] = p.Value.GetString();
                    break;
                case JsonValueKind.True:
                    row[key] = true;
                    break;
                case JsonValueKind.False:
                    row[key] = false;
                    break;
                case JsonValueKind.Null:
                    row[key] = null;
                    break;
                case JsonValueKind.Number:
                    // 7 becomes long 7, 1.5 becomes decimal 1.5, and 1e400 overflows decimal so
                    // the raw text "1e400" is stored as a string.
                    if (p.Value.TryGetInt64(out var l)) row[key] = l;
                    else if (p.Value.TryGetDecimal(out var d)) row[key] = d;
                    else row[key] = p.Value.GetRawText();
                    break;
            }
        }
    }
}
