/*
 * Maps generic table operations onto an HTTP JSON document store, where each table is an index and
 * each row is a document whose id is the row's key. Every call builds a URL from the connection
 * profile plus an index path and sends it through ConnectionHelper. The three bulk write methods
 * only differ in the action object and document they build per row; BulkAsync serialises them,
 * sends one request and tallies per-item statuses. Reads never reconstruct full rows: column
 * discovery samples documents, and key lookups return only ids.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrokerDestinations;
using DorvaRo.Domain.Entities;
using Sql;

namespace DorvaRo.Infrastructure.NoSql;

public sealed class ElasticsearchProvider : NoSqlProviderBase
{
    /// <summary>
    /// Number of documents sampled by GetColumnsAsync; fields that appear only in documents outside
    /// this sample are not reported.
    /// </summary>
    private const int FieldSample = 100;

    public ElasticsearchProvider() : base(new ElasticsearchConnector()) { }

    /// <summary>
    /// With IsSchemaless true, CreateTableAsync below does nothing, because documents carry their
    /// own fields.
    /// </summary>
    public override bool IsSchemaless => true;

    /// <summary>
    /// Table names are trimmed and lower-cased before use as index names, so " Orders " and
    /// "orders" address the same index.
    /// </summary>
    public static string Index(string tableName) => tableName.Trim().ToLowerInvariant();

    private static string Url(ConnectionProfile profile, string path)
        => ConnectionHelper.BuildUrl(profile, null) + path;

    private static async Task<JsonNode?> SendAsync(ConnectionProfile profile, HttpMethod method, string path, JsonNode? body, CancellationToken ct)
        => await ConnectionHelper.SendRequestAsync(ConnectionHelper.BuildRequest(method, ElasticsearchProvider.Url(profile, path), profile, body, true), ct).ConfigureAwait(false);

    public override async Task<List<ColumnSchema>> GetColumnsAsync(ConnectionProfile profile, DataOrigin source, CancellationToken ct = default)
    {
        try
        {
            // Asks for up to FieldSample documents in one request. If the call fails with an
            // InvalidOperationException whose message starts with the stored prefix, the catch
            // below turns it into an empty column list.
            var response = await SendAsync(profile, HttpMethod.Post, StringTable.Text44() + Uri.EscapeDataString(ElasticsearchProvider.Index(source.Text)) + StringTable.StoredText561(), new JsonObject { [StringTable.StoredText552()] = FieldSample }, ct).ConfigureAwait(false);
            // The hits array sits two levels deep under the same key. A missing response or array
            // gives an empty list instead of throwing.
            var hits = response?[StringTable.StoredText563()]?[StringTable.StoredText563()] as JsonArray ?? new JsonArray();

            // Takes the property names of each hit's inner object and keeps the first occurrence
            // of each. Hits {a,b} and {b,c} yield a, b, c.
            var fields = hits
                .SelectMany(hit => (hit?[StringTable.StoredText547()] as JsonObject ?? new JsonObject()).Select(k => k.Key))
                .Distinct();

            // Every discovered field gets the same data type and is nullable; positions start at
            // 1, so the example above gives a=1, b=2, c=3.
            return fields.Select((field, index) => new ColumnSchema
            {
                ColumnName = field,
                DataType = StringTable.StoredText454(),
                IsNullable = true,
                OrdinalPosition = index + 1
            }).ToList();
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith(StringTable.StoredText545(), StringComparison.Ordinal))
        {
            return new List<ColumnSchema>();
        }
    }

    public override Task CreateTableAsync(ConnectionProfile profile, string tableName, IReadOnlyList<ColumnSchema> columns, string keyColumn, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// A missing or null key value becomes the fallback string, so every keyless row in a batch
    /// ends up with the same document id.
    /// </summary>
    private static string KeyOf(IDictionary<string, object?> row, string keyColumn)
        => Convert.ToString(row.TryGetValue(keyColumn, out var value) ? value : null, CultureInfo.InvariantCulture) ?? StringTable.Text19();

    private static JsonObject ToDocument(IDictionary<string, object?> row, IReadOnlyList<string> columns)
    {
        var document = new JsonObject();
        // Writes every requested column, including those absent from the row, which are converted
        // from null.
        foreach (var column in columns)
            document[column] = ConnectionHelper.ConvertToJsonNode(row.TryGetValue(column, out var value) ? value : null);

        return document;
    }

    /// <summary>
    /// Returns the number of items whose status is 2xx. A status listed in tolerated is reported
    /// through onTolerated and not counted. Any other status throws on the first such item, and
    /// later items are not examined.
    /// </summary>
    private static async Task<long> BulkAsync(ConnectionProfile profile, string tableName, IEnumerable<(JsonObject action, JsonObject? doc)> items, int[] tolerated, Action<string, string?>? onTolerated, CancellationToken ct)
    {
        var bulkBody = new StringBuilder();
        var itemCount = 0;
        foreach (var (action, doc) in items)
        {
            // The body is newline-delimited JSON: an action line, then a document line when one is
            // given, and every line ends with '\n'.
            bulkBody.Append(action.ToJsonString()).Append('\n');
            if (doc is not null)
                bulkBody.Append(doc.ToJsonString()).Append('\n');

            itemCount++;
        }

        // An empty batch returns 0 without sending a request.
        if (itemCount == 0) return 0;

        using var request = ConnectionHelper.BuildRequest(HttpMethod.Post, ElasticsearchProvider.Url(profile, StringTable.Text44() + Uri.EscapeDataString(ElasticsearchProvider.Index(tableName)) + StringTable.FetchString882()), profile, null, true);
        // The request is built without a JSON body and the newline-delimited text is set as its
        // content here.
        request.Content = new StringContent(bulkBody.ToString(), Encoding.UTF8, StringTable.FetchString883());

        var response = await ConnectionHelper.SendRequestAsync(request, ct).ConfigureAwait(false);
        var written = 0L;
        var responseItems = response?[StringTable.FetchString884()] as JsonArray ?? new JsonArray();
        foreach (var entry in responseItems)
        {
            // Each response entry is an object with a single property named after the action; its
            // value holds the status, id and error.
            var operation = (entry as JsonObject)?.First().Value;
            var status = operation?[StringTable.FetchString875()]?.GetValue<int>() ?? 0;
            if (status is >= 200 and < 300)
            {
                written++;
                continue;
            }

            var id = operation?[StringTable.Text199()]?.GetValue<string>() ?? StringTable.Text19();
            // Without an error reason the message falls back to the prefix plus the numeric
            // status.
            var reason = operation?[StringTable.FetchString885()]?[StringTable.FetchString886()]?.GetValue<string>() ?? $"{StringTable.StoredText488()}{status}";
            if (tolerated.Contains(status))
            {
                onTolerated?.Invoke(id, reason);
                continue;
            }

            throw new InvalidOperationException($"{StringTable.FetchString887()}{id}{StringTable.StoredText567()}{reason}");
        }

        return written;
    }

    public override Task<long> BulkInsertKeyedAsync(ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, bool keepIdentity = false, bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object?>, string?>? onRowSkipped = null, CancellationToken ct = default)
    {
        // Maps each key to the first row with that key, so a skip reported for a duplicated key is
        // handed the first row, not the later one.
        var byKey = rows.GroupBy(row => ElasticsearchProvider.KeyOf(row, keyColumn)).ToDictionary(group => group.Key, group => group.First());
        var items = rows.Select(row => (
            action: new JsonObject { [StringTable.FetchString879()] = new JsonObject { [StringTable.Text199()] = ElasticsearchProvider.KeyOf(row, keyColumn) } },
            doc: ElasticsearchProvider.ToDocument(row, columns)));
        // Status 409 is tolerated only when skipDuplicateKeyErrors is set; otherwise it throws
        // from BulkAsync.
        var tolerated = skipDuplicateKeyErrors ? new[] { 409 } : Array.Empty<int>();
        return BulkAsync(profile, tableName, items, tolerated, (id, reason) =>
        {
            // Ids not found in byKey produce no callback.
            if (byKey.TryGetValue(id, out var row))
                onRowSkipped?.Invoke(row, reason);
        }, ct);
    }

    public override Task<long> BulkUpsertAsync(ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, bool updateOnMatch = true, bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object?>, string?>? onRowSkipped = null, bool useTempStaging = false, CancellationToken ct = default)
    {
        var items = rows.Select(row =>
        {
            var action = new JsonObject();
            // With updateOnMatch the action replaces matching documents. Otherwise the same action
            // as BulkInsertKeyedAsync is used and 409 results are skipped silently, with no row
            // callback.
            var actionName = updateOnMatch ? StringTable.StoredText541() : StringTable.FetchString879();
            action[actionName] = new JsonObject { [StringTable.Text199()] = ElasticsearchProvider.KeyOf(row, keyColumn) };

            return (action, doc: ElasticsearchProvider.ToDocument(row, columns));
        });
        return BulkAsync(profile, tableName, items, updateOnMatch ? Array.Empty<int>() : new[] { 409 }, null, ct);
    }

    public override Task<long> BulkUpdateAsync(ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, CancellationToken ct = default)
    {
        // The document is wrapped under a single property and excludes the key column, so only
        // non-key fields are sent for each id.
        var items = rows.Select(row => (
            action: new JsonObject { [StringTable.FetchString880()] = new JsonObject { [StringTable.Text199()] = ElasticsearchProvider.KeyOf(row, keyColumn) } },
            doc: new JsonObject { [StringTable.FetchString881()] = ElasticsearchProvider.ToDocument(row, KeyList.NonKey(columns, keyColumn)) }));
        // Status 404 is tolerated with no callback, so rows whose id is absent are neither counted
        // nor reported.
        return BulkAsync(profile, tableName, items, new[] { 404 }, null, ct);
    }

    public override async Task TruncateAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
    {
        try
        {
            // Sends a request whose body nests an empty object under two keys. The same
            // message-prefix exception as in GetColumnsAsync is swallowed, so truncating a table
            // that fails this way is a no-op.
            await SendAsync(profile, HttpMethod.Post, StringTable.Text44() + Uri.EscapeDataString(ElasticsearchProvider.Index(tableName)) + StringTable.FetchString891(), new JsonObject
            {
                [StringTable.FetchString892()] = new JsonObject { [StringTable.FetchString893()] = new JsonObject() }
            }, ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith(StringTable.StoredText545(), StringComparison.Ordinal))
        {
        }
    }

    public override async Task<List<IDictionary<string, object?>>> FetchRowsByKeysAsync(ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<object> keys, IReadOnlyList<string>? columns = null, CancellationToken ct = default)
    {
        // Null and DBNull keys are dropped and the rest become invariant strings, so key 42 and
        // key "42" request the same id.
        var wanted = keys.Where(k => k is not null and not DBNull).Select(k => Convert.ToString(k, CultureInfo.InvariantCulture)!).ToList();
        // With no usable keys no request is sent.
        if (wanted.Count == 0) return new List<IDictionary<string, object?>>();

        JsonNode? response;
        try
        {
            response = await SendAsync(profile, HttpMethod.Post, StringTable.Text44() + Uri.EscapeDataString(ElasticsearchProvider.Index(tableName)) + StringTable.FetchString888(), new JsonObject
            {
                [StringTable.FetchString889()] = new JsonArray(wanted.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray())
            }, ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith(StringTable.StoredText545(), StringComparison.Ordinal))
        {
            return new List<IDictionary<string, object?>>();
        }

        var docs = response?[StringTable.FetchString890()] as JsonArray ?? new JsonArray();
        // Keeps only entries whose flag is true and returns each as a case-insensitive dictionary
        // holding just the key column, set to the id as a string; other columns are not filled.
        return docs.Where(d => d?[StringTable.StoredText546()]?.GetValue<bool>() == true).Select(d => (IDictionary<string, object?>)new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [keyColumn] = d![StringTable.Text199()]!.GetValue<string>() }).ToList();
    }
}
