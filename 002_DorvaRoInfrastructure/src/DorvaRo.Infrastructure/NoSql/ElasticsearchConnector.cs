/*
 * Wraps a document store reached over HTTP behind the INoSqlConnector contract, sending every
 * request through one helper that joins the profile's base URL with a path and returns the parsed
 * JSON reply. Each public operation builds its path from table strings and escaped collection or
 * key names, then reads fields out of the reply. Reading opens a server-side cursor first and
 * pages with a search-after value. It releases the cursor when enumeration ends, however it ends.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrokerDestinations;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Sql;

namespace DorvaRo.Infrastructure.NoSql;

public sealed class ElasticsearchConnector : INoSqlConnector
{
    /// <summary>
    /// Re-read from ConnectionHelper on every access, so each page in ReadAsync uses the current
    /// setting.
    /// </summary>
    private static int PageSize => ConnectionHelper.ReadPageSize;

    public DatabaseType Type => DatabaseType.Elasticsearch;
    /// <summary>
    /// Declares results as unordered by key and counting as cheap, so callers may count before
    /// reading.
    /// </summary>
    public NoSqlCapabilities Capabilities { get; } =
        new(OrderedByKey: false, CheapCount: true, KeyDescription: StringTable.Text199());

    /// <summary>
    /// Passes the body and a true flag to BuildRequest along with the full URL; the reply comes
    /// back already parsed, or null.
    /// </summary>
    private static Task<JsonNode?> Call(ConnectionProfile profile, HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        HttpRequestMessage req = ConnectionHelper.BuildRequest(method, ConnectionHelper.BuildUrl(profile, null) + path, profile, body, true);
        return ConnectionHelper.SendRequestAsync(req, ct);
    }

    /// <summary>
    /// Any failure except cancellation becomes a failed result; cancellation still propagates to
    /// the caller.
    /// </summary>
    public async Task<ConnectionTestResult> TestAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        try
        {
            await Call(profile, HttpMethod.Get, StringTable.Text44(), null, ct).ConfigureAwait(false);
            return ConnectionTestResult.Ok();
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return ConnectionHelper.ToFailedResult(ex); }
    }

    /// <summary>Lists indices, excluding those whose names begin with '.'.</summary>
    public async Task<List<string>> ListCollectionsAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        JsonNode? body = await Call(profile, HttpMethod.Get, StringTable.StoredText548(), null, ct).ConfigureAwait(false);
        // A reply that is not an array yields an empty list rather than an error.
        JsonArray arr = body as JsonArray ?? new JsonArray();
        return arr.Select(n => n?[StringTable.StoredText541()]?.GetValue<string>()).OfType<string>()
            .Where(n => !n.StartsWith('.'))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Only an InvalidOperationException whose message has a specific prefix counts as "not found"
    /// and returns null; every other error propagates.
    /// </summary>
    public async Task<NoSqlDocument?> GetAsync(ConnectionProfile profile, string collection, string key, CancellationToken ct = default)
    {
        JsonNode? body;
        try
        {
            body = await Call(profile, HttpMethod.Get,
                StringTable.Text44() + Uri.EscapeDataString(collection) + StringTable.StoredText544() + Uri.EscapeDataString(key), null, ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith(StringTable.StoredText545(), StringComparison.Ordinal)) { return null; }
        // A null reply, or a flag field that is explicitly false, also means the document is
        // absent.
        if (body is null || body[StringTable.StoredText546()]?.GetValue<bool>() == false) return null;
        // Deep-cloned so the document owns a detached node rather than one still parented in the
        // reply tree.
        JsonObject src = body[StringTable.StoredText547()] is JsonObject o ? (JsonObject)o.DeepClone() : new JsonObject();
        // Falls back to the requested key when the reply carries no id.
        return new NoSqlDocument(body[StringTable.Text199()]?.GetValue<string>() ?? key, src);
    }

    public async Task<long?> CountAsync(ConnectionProfile profile, string collection, CancellationToken ct = default)
    {
        JsonNode? body = await Call(profile, HttpMethod.Get,
            StringTable.Text44() + Uri.EscapeDataString(collection) + StringTable.StoredText542(), null, ct).ConfigureAwait(false);
        // Null when the reply or the count field is missing.
        return body?[StringTable.StoredText543()]?.GetValue<long>();
    }

    /// <summary>
    /// Reads documents page by page through a server-side point in time, continuing after the last hit's sort value. The point in time is released in a <c>finally</c> block, so it also runs on cancellation or early stop.
    /// </summary>
    public async IAsyncEnumerable<NoSqlDocument> ReadAsync(ConnectionProfile profile, string collection, int? limit = null, [EnumeratorCancellation] CancellationToken ct = default)
    {
        string pitId;
        {
            JsonNode? open = await Call(profile, HttpMethod.Post,
                StringTable.Text44() + Uri.EscapeDataString(collection) + StringTable.StoredText549(), null, ct).ConfigureAwait(false);
            // A missing cursor id throws before the try block, so no release is attempted for it.
            pitId = open?[StringTable.StoredText550()]?.GetValue<string>()
                ?? throw new InvalidOperationException(StringTable.StoredText551());
        }
        try
        {
            JsonNode? searchAfter = null;
            int emitted = 0;
            while (true)
            {
                // With PageSize 1000 and limit 2500, the third page asks for 500. After 2500 hits
                // the size is 0 and the loop stops. A null or non-positive limit means pages run
                // until the data ends.
                var size = limit is > 0 ? Math.Min(PageSize, limit.Value - emitted) : PageSize;
                if (size <= 0) break;

                var search = new JsonObject
                {
                    [StringTable.StoredText552()] = size,
                    [StringTable.StoredText553()] = new JsonObject { [StringTable.StoredText550()] = pitId, [StringTable.StoredText554()] = StringTable.StoredText555() },
                    [StringTable.StoredText556()] = new JsonArray(new JsonObject { [StringTable.StoredText557()] = StringTable.StoredText558() }),
                    [StringTable.StoredText559()] = false
                };
                // Cloned because the previous sort node still belongs to the last reply's tree.
                if (searchAfter is not null) search[StringTable.StoredText560()] = searchAfter.DeepClone();

                JsonNode? reply = await Call(profile, HttpMethod.Post, StringTable.StoredText561(), search, ct).ConfigureAwait(false);
                // refresh pit id if the reply carries a newer one
                pitId = reply?[StringTable.StoredText562()]?.GetValue<string>() ?? pitId;
                JsonNode? hits = reply?[StringTable.StoredText563()]?[StringTable.StoredText563()];
                // An empty or missing hit array ends paging.
                if (hits is not JsonArray arr || arr.Count == 0) break;

                foreach (JsonNode? hit in arr)
                {
                    JsonObject src = hit?[StringTable.StoredText547()] is JsonObject o ? (JsonObject)o.DeepClone() : new JsonObject();
                    // Hits without an id get a fixed fallback id instead of failing.
                    yield return new NoSqlDocument(hit?[StringTable.Text199()]?.GetValue<string>() ?? StringTable.Text19(), src);
                    emitted++;
                }
                // A short page means no more data, which saves one extra round trip.
                if (arr.Count < size) break;
                JsonNode? last = arr[arr.Count - 1]?[StringTable.StoredText556()];
                // The last hit's sort value becomes the cursor for the next request, keeping the
                // old one if absent.
                searchAfter = last ?? searchAfter;
            }
        }
        finally
        {
            // Uses CancellationToken.None so release still runs after cancellation, and swallows
            // errors so they cannot hide an exception already in flight.
            try
            {
                await Call(profile, HttpMethod.Delete, StringTable.StoredText564(),
                    new JsonObject { [StringTable.StoredText550()] = pitId }, CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }
    }
}
