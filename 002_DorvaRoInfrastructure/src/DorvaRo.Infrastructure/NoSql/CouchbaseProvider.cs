/*
 * Maps table-style load operations onto Couchbase collections by building query statements and
 * sending them through PostAsync to the query service. ParseCollection turns every table name into
 * a bucket, scope and collection triple, and Keyspace renders that triple for use in statements.
 * Writes go in batches of Batch rows, with each row's key column used as the document id.
 * EnsureCollectionAsync only checks that a collection exists and never creates one. Column
 * discovery, existence probes and updates all read documents back through the same query path.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrokerDestinations;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using Sql;

namespace DorvaRo.Infrastructure.NoSql;

/// <summary>
/// Couchbase Server provider. Documents are JSON in a dotted
/// bucket.scope.collection keyspace, not a relational grid. Statements go to
/// the query service over REST on its own port (8093 unless overridden).
/// </summary>
public sealed class CouchbaseProvider() : NoSqlProviderBase(new CouchbaseConnector())
{
    /// <summary>
    /// Documents carry no fixed schema, so column lists come from sampling stored documents, as
    /// GetColumnsAsync does.
    /// </summary>
    public override bool IsSchemaless => true;

    /// <summary>
    /// Maximum number of ids or documents per statement; for example, 450 rows are sent as chunks
    /// of 200, 200 and 50.
    /// </summary>
    private const int Batch = 200;

    // ---------------------------------------------------------- structure

    public override async Task<bool> TableExistsAsync(ConnectionProfile profile,
        string tableName, CancellationToken ct = default)
    {
        // The triple is joined with the StringTable.Text86() separator and matched
        // case-insensitively against the connector's collection names.
        var (b, s, c) = ParseCollection(profile, tableName);
        return (await Connector.ListCollectionsAsync(profile, ct).ConfigureAwait(false))
            .Contains($"{b}{StringTable.Text86()}{s}{StringTable.Text86()}{c}", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves a name of one, two or three dotted parts, filling missing leading parts from the
    /// profile's database name and a default scope.
    /// </summary>
    private static (string Bucket, string Scope, string Collection) ParseCollection(
        ConnectionProfile p, string tableName)
    {
        // With a limit of three parts, any further dots stay in the collection, so "x.y.z.w" gives
        // bucket "x", scope "y" and collection "z.w".
        var parts = tableName.Split('.', 3);
        if (parts.Length == 3) return (parts[0], parts[1], parts[2]);
        // Names with fewer than three parts need DatabaseName as the bucket, and a blank one
        // throws.
        if (string.IsNullOrWhiteSpace(p.DatabaseName))
            throw new InvalidOperationException(StringTable.StoredText540());
        // "a.b" becomes (DatabaseName trimmed, "a", "b"), and "orders" becomes (DatabaseName
        // trimmed, StringTable.StoredText527(), "orders").
        return parts.Length == 2
            ? (p.DatabaseName.Trim(), parts[0], parts[1])
            : (p.DatabaseName.Trim(), StringTable.StoredText527(), parts[0]);
    }

    private static string Keyspace((string Bucket, string Scope, string Collection) k) =>
        CouchbaseConnector.Keyspace($"{k.Bucket}{StringTable.Text86()}{k.Scope}{StringTable.Text86()}{k.Collection}");

    /// <summary>
    /// Emits the id as a JSON string literal, with quotes and escapes, so it can be placed straight
    /// into statement text.
    /// </summary>
    private static string Quote(string id) =>
        JsonValue.Create(id)!.ToJsonString();

    /// <summary>
    /// Reads the key column as invariant-culture text and falls back to StringTable.Text19() when
    /// the key is missing or null.
    /// </summary>
    private static string Id(IDictionary<string, object?> row, string keyColumn) =>
        Convert.ToString(row.TryGetValue(keyColumn, out var v) ? v : null,
            System.Globalization.CultureInfo.InvariantCulture) ?? StringTable.Text19();

    /// <summary>
    /// Builds a JSON object holding exactly the listed columns, and a column missing from the row
    /// is converted from null.
    /// </summary>
    public static JsonObject Document(IDictionary<string, object?> row,
        IReadOnlyList<string> columns)
    {
        var doc = new JsonObject();
        foreach (var col in columns)
        {
            var v = row.TryGetValue(col, out var raw) ? raw : null;
            // Decimals are stored as invariant strings, so 1.50m becomes the JSON string "1.50"
            // and keeps its scale instead of going through the general conversion.
            doc[col] = v is decimal number
                ? JsonValue.Create(number.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : ConnectionHelper.ConvertToJsonNode(v);
        }
        return doc;
    }

    /// <summary>
    /// Sends one statement to the query service and returns its JSON answer.
    /// </summary>
    private static async Task<JsonNode?> PostAsync(ConnectionProfile p, string statement,
        CancellationToken ct)
    {
        // The port comes from the extra parameter named StringTable.Text196(), and anything
        // missing or non-numeric falls back to 8093.
        var url = ConnectionHelper.BuildUrl(p,
            int.TryParse(ConnectionHelper.FindExtraParam(p, StringTable.Text196()), out var port) ? port : 8093)
            + StringTable.Text197();
        return await ConnectionHelper.SendRequestAsync(ConnectionHelper.BuildRequest(HttpMethod.Post, url, p,
            new JsonObject
            {
                [StringTable.StoredText397()] = statement,
                [StringTable.StoredText529()] = StringTable.StoredText530(),
            }, false), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks through the bucket's scope listing that the scope and the
    /// collection exist; a missing one fails with a typed message.
    /// </summary>
    private static async Task EnsureCollectionAsync(ConnectionProfile p,
        (string Bucket, string Scope, string Collection) k, CancellationToken ct)
    {
        // Lists the bucket's scopes from the cluster address built without a port override, with
        // the bucket name URL-escaped.
        var data = await ConnectionHelper.SendRequestAsync(ConnectionHelper.BuildRequest(HttpMethod.Get,
            ConnectionHelper.BuildUrl(p, null) + StringTable.StoredText524()
                + Uri.EscapeDataString(k.Bucket) + StringTable.StoredText525(),
            p, null, false), ct).ConfigureAwait(false);
        // A missing or non-array scope list counts as empty, so the check below throws.
        var scopes = (data?[StringTable.StoredText526()] as JsonArray) ?? new JsonArray();
        // Scope and collection names are compared case-sensitively here, unlike the
        // case-insensitive match in TableExistsAsync.
        if (!scopes.Any(s => s?[StringTable.Text41()]?.GetValue<string>() == k.Scope
                && ((s?[StringTable.StoredText528()] as JsonArray) ?? new JsonArray())
                    .Any(c => c?[StringTable.Text41()]?.GetValue<string>() == k.Collection)))
            throw new InvalidOperationException(Localizer.T(StringTable.FetchString869(), Keyspace(k)));
    }

    /// <summary>
    /// Landing table: the collection is not created here, only checked to exist.
    /// </summary>
    public override Task CreateTableAsync(ConnectionProfile profile,
        string tableName, IReadOnlyList<ColumnSchema> columns, string? keyColumn,
        CancellationToken ct = default)
        => EnsureCollectionAsync(profile, ParseCollection(profile, tableName), ct);

    // --------------------------------------------------------------- meta

    public override async Task<List<ColumnSchema>> GetColumnsAsync(ConnectionProfile profile,
        DataOrigin source, CancellationToken ct = default)
    {
        try
        {
            // A table name that cannot be resolved throws InvalidOperationException here and ends
            // in the empty result below.
            var ks = Keyspace(ParseCollection(profile, source.Text));
            // Schemaless sampling — same shape the relational providers give
            // the wizard's "Read columns".
            var data = await PostAsync(profile,
                StringTable.FetchString871() + ks + StringTable.FetchString872(),
                ct).ConfigureAwait(false);
            // Every key of every sampled object becomes one column, kept in order of first
            // appearance, all with the same type, all nullable and numbered from 1.
            return (((data?[StringTable.StoredText534()]) as JsonArray) ?? new JsonArray())
                .SelectMany(node =>
                    ((node as JsonObject) ?? new JsonObject()).Select(kv => kv.Key))
                .Distinct(StringComparer.Ordinal)
                .Select((col, i) => new ColumnSchema { ColumnName = col, DataType = StringTable.StoredText454(), IsNullable = true, OrdinalPosition = i + 1 })
                .ToList();
        }
        catch (InvalidOperationException)
        {
            // Parse or query failures of this type report no columns instead of failing the
            // caller.
            return [];
        }
    }

    /// <summary>
    /// Keeps the rows whose id is (existing) or is not (!existing) already
    /// present, using the shared probe by document id.
    /// </summary>
    private async Task<IReadOnlyList<IDictionary<string, object?>>> FilterByExistenceAsync(
        ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<IDictionary<string, object?>> rows, bool existing, CancellationToken ct)
    {
        // Null keys are passed along, and FetchRowsByKeysAsync drops them before probing.
        var keys = rows.Select(r => r.TryGetValue(keyColumn, out var v) ? v : null)
            .ToList();
        // Each probe row holds only the key column, so its first value is the stored id.
        var found = (await FetchRowsByKeysAsync(profile, tableName, keyColumn, keys!, null, ct).ConfigureAwait(false))
            .Select(r => Convert.ToString(r.Values.First(), System.Globalization.CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.Ordinal);
        // Rows are matched through Id, so a row's key must render to the same text that the probe
        // returned.
        return rows.Where(r => found.Contains(Id(r, keyColumn)) == existing).ToList();
    }

    /// <summary>
    /// Shared probe by document id (the same item id the target paths use).
    /// Absent ids are simply missing from the result; a probe error after
    /// rows were already found still propagates.
    /// </summary>
    public override async Task<List<IDictionary<string, object?>>> FetchRowsByKeysAsync(
        ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<object> keys, IReadOnlyList<string>? columns = null,
        CancellationToken ct = default)
    {
        // Couchbase ids are strings: every non-null key is probed as its text.
        var distinct = keys.Where(k => k is not null and not DBNull)
            .Select(k => Convert.ToString(k, System.Globalization.CultureInfo.InvariantCulture))
            .ToList();
        var rows = new List<IDictionary<string, object?>>();
        // With no usable key, no statement is sent.
        if (distinct.Count == 0) return rows;
        var ks = ParseCollection(profile, tableName);
        try
        {
            // Ids are probed in batches of Batch, and results from every batch build up in rows.
            foreach (var chunk in distinct.Chunk(Batch))
            {
                var reqKeys = new JsonArray(chunk.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
                var data = await PostAsync(profile,
                    StringTable.FetchString870() + Keyspace(ks) + StringTable.FetchString866() + reqKeys.ToJsonString(),
                    ct).ConfigureAwait(false);
                // The query answer is read as an array of bare id strings, and each one becomes a
                // row holding only keyColumn.
                foreach (var r in (data?[StringTable.StoredText534()] as JsonArray) ?? new JsonArray())
                    rows.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [keyColumn] = r!.GetValue<string>() });
            }
        }
        catch (InvalidOperationException) when (rows.Count == 0)
        {
            // Nothing found yet: an unreadable collection reads as "no ids".
        }
        return rows;
    }

    /// <summary>
    /// Shared write path for inserts and upserts, which fails before writing if the collection is
    /// missing.
    /// </summary>
    private static async Task<long> InsertDocumentsAsync(ConnectionProfile profile,
        string tableName, string keyColumn, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows, CancellationToken ct)
    {
        // An empty input returns 0 without checking the collection.
        if (rows.Count == 0) return 0;
        var ks = ParseCollection(profile, tableName);
        await EnsureCollectionAsync(profile, ks, ct).ConfigureAwait(false);
        foreach (var chunk in rows.Chunk(Batch))
        {
            ct.ThrowIfCancellationRequested();
            // Each row becomes one entry pairing its quoted id with its column document, and
            // entries are joined with StringTable.Text331().
            var values = string.Join(StringTable.Text331(), chunk.Select(r =>
                $"{StringTable.FetchString865()}{Quote(Id(r, keyColumn))}{StringTable.Text331()}{Document(r, columns).ToJsonString()}{StringTable.Text244()}"));
            var op = await PostAsync(profile,
                StringTable.FetchString867() + Keyspace(ks) + StringTable.FetchString868() + values,
                ct).ConfigureAwait(false);
            // A reply with no status field is treated as success, and only a status that differs
            // from StringTable.FetchString876() throws, with the reply's error detail when
            // present.
            var status = op?[StringTable.FetchString875()]?.GetValue<string>();
            if (status is not null && status != StringTable.FetchString876())
                throw new InvalidOperationException(StringTable.FetchString877() + (op?[StringTable.FetchString878()]?.ToJsonString() ?? status));
        }
        // Returns the input count once every batch has passed the status check, and does not count
        // rows one by one.
        return rows.Count;
    }

    /// <summary>
    /// Inserts go through the same statement as upserts, so the keyed insert and the upsert write
    /// identically.
    /// </summary>
    public override Task<long> BulkInsertKeyedAsync(ConnectionProfile profile,
        string tableName, string keyColumn, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        bool keepIdentity = false, bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        CancellationToken ct = default)
    {
        // keepIdentity: behavioral no-op — in a document model the id IS the
        // document key, so "preserve source identity" holds by construction.
        return InsertDocumentsAsync(profile, tableName, keyColumn, columns, rows, ct);
    }

    public override async Task<long> BulkUpsertAsync(ConnectionProfile profile, string tableName,
        string keyColumn, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        bool updateOnMatch = true, bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        bool useTempStaging = false, CancellationToken ct = default)
    {
        // Insert-if-absent: write only the ids NOT already present.
        var toWrite = updateOnMatch
            ? rows
            : await FilterByExistenceAsync(profile, tableName, keyColumn, rows,
                existing: false, ct).ConfigureAwait(false);
        // When updateOnMatch is true, all rows are written. Otherwise only rows whose ids the
        // probe did not find are written.
        return await InsertDocumentsAsync(profile, tableName, keyColumn, columns, toWrite, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Update (no insert) by document id: the existing documents of a batch
    /// are read, the row's columns are merged into them and the merged
    /// documents are written back. Rows without a stored document are skipped.
    /// </summary>
    public override async Task<long> BulkUpdateAsync(ConnectionProfile profile,
        string tableName, string keyColumn, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows, CancellationToken ct = default)
    {
        // The collection is not checked up front, so a missing one shows up through the query
        // replies.
        var ks = ParseCollection(profile, tableName);
        long total = 0;
        foreach (var chunk in rows.Chunk(Batch))
        {
            // Ids for the whole chunk are fetched in one statement to read the current documents.
            var keys = new JsonArray(chunk.Select(r => (JsonNode?)JsonValue.Create(Id(r, keyColumn))).ToArray());
            var data = await PostAsync(profile,
                StringTable.StoredText518() + Keyspace(ks) + StringTable.FetchString866() + keys.ToJsonString(),
                ct).ConfigureAwait(false);
            // Only result items holding an object under StringTable.StoredText520() are kept,
            // keyed by the id string under StringTable.StoredText522(). They are cloned so they
            // can be changed and written out.
            var docs = ((data?[StringTable.StoredText534()] as JsonArray) ?? new JsonArray())
                .Where(n => n?[StringTable.StoredText520()] is JsonObject)
                .ToDictionary(n => n![StringTable.StoredText522()]!.GetValue<string>(),
                    n => (JsonObject)n![StringTable.StoredText520()]!.DeepClone());
            // Rows with no stored document are dropped here, which is why this path never inserts.
            var merged = chunk.Where(r => docs.ContainsKey(Id(r, keyColumn)))
                .Select(r =>
                {
                    var doc = docs[Id(r, keyColumn)];
                    // Document builds nodes that already belong to a parent, so each value is
                    // cloned before being attached to the stored document.
                    foreach (var (name, value) in Document(r, columns))
                        doc[name] = value?.DeepClone();
                    return (Id: Id(r, keyColumn), Doc: doc);
                })
                .ToList();
            // A chunk in which no rows matched sends no write statement.
            if (merged.Count == 0) continue;
            var values = string.Join(StringTable.Text331(), merged.Select(m =>
                $"{StringTable.FetchString865()}{Quote(m.Id)}{StringTable.Text331()}{m.Doc.ToJsonString()}{StringTable.Text244()}"));
            var op = await PostAsync(profile,
                StringTable.FetchString867() + Keyspace(ks) + StringTable.FetchString868() + values,
                ct).ConfigureAwait(false);
            var status = op?[StringTable.FetchString875()]?.GetValue<string>();
            if (status is not null && status != StringTable.FetchString876())
                throw new InvalidOperationException(StringTable.FetchString877() + (op?[StringTable.FetchString878()]?.ToJsonString() ?? status));
            // The total counts only merged rows, so unmatched rows do not add to the returned
            // number.
            total += merged.Count;
        }
        return total;
    }

    public override async Task TruncateAsync(ConnectionProfile profile, string tableName,
        CancellationToken ct = default)
    {
        var ks = ParseCollection(profile, tableName);
        // A missing scope or collection fails with the typed message before any statement is sent.
        await EnsureCollectionAsync(profile, ks, ct).ConfigureAwait(false);
        try
        {
            await PostAsync(profile, StringTable.StoredText399() + Keyspace(ks), ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains(StringTable.StoredText532(), StringComparison.OrdinalIgnoreCase))
        {
            // A failure whose message contains StringTable.StoredText532() is thrown again with
            // the keyspace named and the original error kept as the inner exception. Other errors
            // pass through unchanged.
            throw new InvalidOperationException(
                StringTable.FetchString873() + Keyspace(ks) + StringTable.FetchString874(), ex);
        }
    }
}
