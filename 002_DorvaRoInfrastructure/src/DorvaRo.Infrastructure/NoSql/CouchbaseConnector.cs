/*
 * Reads Couchbase buckets and documents for a generic NoSQL connector interface, using management
 * REST paths for discovery and N1QL statements for counting, lookup and paging. Discovery and the
 * ping go through QueryAsync as plain GETs, while data reads go through N1qlAsync, which POSTs a
 * statement and its named arguments to the query service URL that Base builds. ReadAsync
 * repeatedly calls N1qlAsync, carrying the last seen id into the next page, and GetAsync,
 * CountAsync and ReadAsync all quote the collection with Keyspace.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BrokerDestinations;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Sql;

namespace DorvaRo.Infrastructure.NoSql;

/// <summary>
/// Couchbase N1QL pager over its HTTP query service. Reads are read-only statements
/// with named parameters submitted over the Query service REST endpoint; GetAsync uses fully quoted
/// escaped identifiers with one whole-document key parameter. Metadata expands
/// buckets into bucket.scope.collection identities.
/// </summary>
public sealed class CouchbaseConnector : INoSqlConnector
{
    /// <summary>
    /// Reads ConnectionHelper.ReadPageSize on every access, so each page in ReadAsync uses the
    /// value current at that moment.
    /// </summary>
    private static int PageSize => ConnectionHelper.ReadPageSize;
    public DatabaseType Type => DatabaseType.Couchbase;
    /// <summary>
    /// Uses the extra parameter named by Text196 as the port when it parses as an integer,
    /// otherwise 8093. For example, a value of "abc" falls back to 8093.
    /// </summary>
    private static string Base(ConnectionProfile p) => ConnectionHelper.BuildUrl(p, int.TryParse(ConnectionHelper.FindExtraParam(p, StringTable.Text196()), out var port) ? port : 8093) + "/query/service";

    /// <summary>
    /// Builds its URL with no port override, so admin and bucket paths may reach a different port
    /// than the N1QL calls that use Base.
    /// </summary>
    private static Task<JsonNode?> QueryAsync(ConnectionProfile p, string path, CancellationToken ct) =>
        ConnectionHelper.SendRequestAsync(ConnectionHelper.BuildRequest(HttpMethod.Get, ConnectionHelper.BuildUrl(p, null) + path, p, null, false), ct);

    /// <summary>
    /// Runs one read-only N1QL statement with named parameters submitted as $-prefixed
    /// request fields.
    /// </summary>
    private static async Task<JsonArray> N1qlAsync(ConnectionProfile p, string statement, JsonObject? args, CancellationToken ct)
    {
        var body = new JsonObject { ["statement"] = statement, ["readonly"] = StringTable.StoredText530() };
        foreach (var (name, value) in args ?? [])
        {
            // Each argument name gets a "$" prefix, so the key "after" is sent as "$after". The
            // value is cloned because a JsonNode can have only one parent, and attaching the
            // caller's node directly would throw.
            body["$" + name] = value?.DeepClone();
        }
        JsonNode? result;
        try
        {
            result = await ConnectionHelper.SendRequestAsync(
                ConnectionHelper.BuildRequest(HttpMethod.Post, Base(p), p, body, false), ct);
        }
        catch (InvalidOperationException ex)
        when (ex.Message.Contains("rejected", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The statement was rejected by Couchbase. This could be the readonly-mode check rejecting a mutation, " +
                "or an SDK/service compatibility issue rather than a data problem — see original error.",
                ex);
        }
        // A response that is missing or has no "results" array yields an empty array rather than
        // null.
        return result?["results"] as JsonArray ?? [];
    }

    /// <summary>
    /// Quotes a bucket.scope.collection identity without losing the qualifier structure.
    /// </summary>
    public static string Keyspace(string collection) => string.Join('.', collection.Split('.', 3).Select(part => $"`{part.Replace("`", "``")}`"));

    public async Task<ConnectionTestResult> TestAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        // Any failure other than cancellation is turned into a failed result instead of being
        // thrown.
        try { await QueryAsync(profile, "/admin/ping", ct); return ConnectionTestResult.Ok(); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return ConnectionHelper.ToFailedResult(ex); }
    }

    public async Task<List<string>> ListCollectionsAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        // A blank DatabaseName lists every bucket from the cluster, while a set value limits the
        // search to that one trimmed bucket.
        var buckets = string.IsNullOrWhiteSpace(profile.DatabaseName)
            ? (await QueryAsync(profile, "/pools/default/buckets", ct) as JsonArray ?? [])
                .Select(node => node?["name"]?.GetValue<string>()).OfType<string>().ToList()
            : [profile.DatabaseName.Trim()];

        var collections = new List<string>();
        foreach (var bucket in buckets)
        {
            var scopes = (await QueryAsync(profile, $"/pools/default/buckets/{Uri.EscapeDataString(bucket)}/scopes", ct))?[StringTable.StoredText526()] as JsonArray ?? [];
            foreach (var scope in scopes)
            {
                var name = scope?["name"]?.GetValue<string>();
                // Because && binds tighter than ||, this skips scopes with no name, plus scopes
                // starting with an underscore other than _default.
                if (name is null || name.StartsWith('_') && name != "_default")
                {
                    continue;
                }

                var names = scope?["collections"] as JsonArray ?? [];
                collections.AddRange(names.Select(node => node?["name"]?.GetValue<string>())
                    .Where(value => value is not null)
                    .Select(value => $"{bucket}.{name}.{value}"));
            }
        }

        // The result is sorted case-insensitively, so the order does not depend on the order of
        // the REST responses.
        return collections.Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<long?> CountAsync(ConnectionProfile profile, string collection, CancellationToken ct = default)
    {
        var ks = Keyspace(collection);
        try
        {
            // Returns null when there are no rows or no "total" field.
            var rows = await N1qlAsync(profile, $"SELECT COUNT(*) AS total FROM {ks}", null, ct);
            return rows.FirstOrDefault()?["total"]?.GetValue<long>();
        }
        catch (InvalidOperationException)
        {
            // A failed count, including one that N1qlAsync has wrapped, is reported as unknown
            // rather than thrown.
            return null;
        }
    }

    public async Task<NoSqlDocument?> GetAsync(ConnectionProfile profile, string collection, string key, CancellationToken ct = default)
    {
        // The key is bound as the named parameter "$1", not concatenated into the statement.
        var rows = await N1qlAsync(profile, StringTable.StoredText518() + Keyspace(collection) + StringTable.StoredText519(),
            new JsonObject { ["1"] = key }, ct);
        if (rows.FirstOrDefault() is not { } row)
        {
            return null;
        }
        // A non-object document body is wrapped in a new object so that callers always receive a
        // JsonObject.
        var docNode = row[StringTable.StoredText520()] is JsonObject doc
            ? doc.DeepClone().AsObject()
            : new JsonObject { [StringTable.StoredText521()] = row[StringTable.StoredText520()]?.DeepClone() };
        // Falls back to the requested key when the row carries no id.
        return new NoSqlDocument(row["id"]?.GetValue<string>() ?? key, docNode);
    }

    public async IAsyncEnumerable<NoSqlDocument> ReadAsync(ConnectionProfile profile, string collection, int? limit = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        string? afterId = null;
        var yielded = 0;
        while (true)
        {
            // For example, with PageSize 100, limit 250 and 200 documents already yielded, take is
            // 50, and at 250 it becomes 0, which ends the loop. A null or non-positive limit reads
            // without bound.
            var take = limit is > 0 ? Math.Min(PageSize, limit.Value - yielded) : PageSize;
            if (take <= 0)
            {
                yield break;
            }
            // Keyset by META().id rather than OFFSET, so paging cost stays flat for the
            // caller instead of growing linearly with depth.
            var rows = await N1qlAsync(profile,
                $"{StringTable.StoredText518()}{Keyspace(collection)}{StringTable.StoredText536()}{(afterId is null ? "" : StringTable.StoredText535())}{StringTable.StoredText537()}{take}",
                afterId is null ? null : new JsonObject { ["after"] = afterId }, ct);
            foreach (var row in rows)
            {
                // A row with no id leaves afterId as "", and the next page then continues from
                // that value.
                afterId = row?["id"]?.GetValue<string>() ?? "";
                var docNode = row?[StringTable.StoredText520()] is JsonObject doc
                    ? doc.DeepClone().AsObject()
                    : new JsonObject { [StringTable.StoredText521()] = row?[StringTable.StoredText520()]?.DeepClone() };
                yield return new NoSqlDocument(afterId, docNode);
                yielded++;
            }
            // A short page ends the loop, but an exactly full page always costs one more query,
            // which may return no rows.
            if (rows.Count < take)
            {
                yield break;
            }
        }
    }

    public NoSqlCapabilities Capabilities { get; } = new(true, false, StringTable.Text198(), null);
}
