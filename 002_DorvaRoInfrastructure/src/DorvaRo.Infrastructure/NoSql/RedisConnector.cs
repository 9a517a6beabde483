namespace DorvaRo.Infrastructure.NoSql;

using System.Text.Json;
using System.Text.Json.Nodes;
using BrokerDestinations;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using global::Sql;
using StackExchange.Redis;

// Redis is not a document store. We adapt to the generic NoSql browser model by
// mapping each key to a row carrying its type, TTL and value, where the value keeps the
// native shape of the data (string | object | array | sorted list). Keys are enumerated
// through the server's paged key scan.
/// <summary>NoSQL/streaming connector adapting the backend to the generic document browser model.</summary>
public sealed class RedisConnector : INoSqlConnector
{
    public DatabaseType Type => DatabaseType.Redis;

    /// <summary>The configured Redis DB index (profile DatabaseName); 0 when not a number.</summary>
    private static int GetDatabaseIndex(ConnectionProfile e) => int.TryParse(e.DatabaseName, out var f) ? f : 0;
    // Cap the number of keys sampled to derive key prefixes for ListCollectionsAsync.
    private const int PrefixSample = 20000;
    // Redis SCAN page size.
    private static int PageSize => ConnectionHelper.ReadPageSize;
    internal static async Task<ConnectionMultiplexer> ConnectAsync(ConnectionProfile e)
    {
        // A raw connection string takes precedence: host, port, credentials and the TLS extra are
        // then ignored. The timeout and abort setting below apply in both cases.
        var f = e.UsesRaw ? ConfigurationOptions.Parse(e.RawConnectionString) : new ConfigurationOptions();
        if (!e.UsesRaw)
        {
            f.EndPoints.Add(e.Host.Trim(), ConnectionHelper.ResolvePort(e));
            if (!string.IsNullOrEmpty(e.Username)) f.User = e.Username;
            if (!string.IsNullOrEmpty(e.Password)) f.Password = e.Password;
            // TLS is enabled when the sslmode extra matches the secure setting.
            var t = ConnectionHelper.FindExtraParam(e, StringTable.StoredText572());
            f.Ssl = string.Equals(t, StringTable.Text295(), StringComparison.OrdinalIgnoreCase);
        }
        f.ConnectTimeout = 15_000; // SE.Redis Connect timeout (ms), not ADO.NET seconds.
        // With AbortOnConnectFail set, ConnectAsync throws when the server is unreachable instead
        // of returning a multiplexer that keeps retrying. TestAsync depends on that to report a
        // failure.
        f.AbortOnConnectFail = true;
        return await ConnectionMultiplexer.ConnectAsync(f).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the first endpoint is used, so scans and sizes reflect that one server.
    /// </summary>
    private static IServer GetServer(ConnectionMultiplexer e) => e.GetServer(e.GetEndPoints()[0]);

    public async Task<ConnectionTestResult> TestAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        try
        {
            // The multiplexer is disposed when the call ends, so every operation opens its own
            // connection.
            await using var e = await ConnectAsync(profile).ConfigureAwait(false);
            await e.GetDatabase(GetDatabaseIndex(profile)).PingAsync().ConfigureAwait(false);
            return ConnectionTestResult.Ok();
        }
        catch (Exception e) when (e is not OperationCanceledException) { return ConnectionHelper.ToFailedResult(e); }
    }

    public async Task<List<string>> ListCollectionsAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        await using var e = await ConnectAsync(profile).ConfigureAwait(false);
        // Pages via SCAN; sample a capped number of keys and derive unique "prefix:" prefixes sorted ordinally.
        var prefixes = new SortedSet<string>(StringComparer.Ordinal);
        var sampled = 0;
        await foreach (var key in GetServer(e).KeysAsync(GetDatabaseIndex(profile), pattern: StringTable.Text333(), pageSize: PageSize).WithCancellation(ct).ConfigureAwait(false))
        {
            var s = key.ToString();
            var i = s.IndexOf(':');
            // Keys without a colon, or starting with one, add no prefix. For example, user:42:name
            // yields user followed by the stored suffix.
            if (i > 0) prefixes.Add(s[..i] + StringTable.StoredText571());
            // Keys past the sample cap are never inspected, so prefixes that appear only after
            // that point are not listed.
            if (++sampled >= PrefixSample) break;
        }
        // The fixed entry always comes first, even for an empty database, ahead of the sorted
        // prefixes.
        return [StringTable.Text333(), .. prefixes];
    }

    public async Task<long?> CountAsync(ConnectionProfile profile, string collection, CancellationToken ct = default)
    {
        // DatabaseSizeAsync counts every key in the database, so it matches only that collection.
        // Any other collection reports an unknown count.
        if (collection != StringTable.Text333()) return null;
        await using var mx = await ConnectAsync(profile).ConfigureAwait(false);
        return await GetServer(mx).DatabaseSizeAsync(GetDatabaseIndex(profile)).ConfigureAwait(false);
    }

    public NoSqlCapabilities Capabilities { get; } = new(
        false, false, StringTable.Text210(), null);

    public async IAsyncEnumerable<NoSqlDocument> ReadAsync(
        ConnectionProfile profile, string collection, int? limit = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var mx = await ConnectAsync(profile).ConfigureAwait(false);
        var db = mx.GetDatabase(GetDatabaseIndex(profile));
        // SCAN may return a key more than once; dedup by name.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        await foreach (var rk in GetServer(mx).KeysAsync(GetDatabaseIndex(profile), pattern: collection, pageSize: PageSize).WithCancellation(ct).ConfigureAwait(false))
        {
            if (!seen.Add(rk.ToString())) continue;
            var obj = await ReadValueAsync(db, rk).ConfigureAwait(false);
            if (obj is null) continue;
            yield return new NoSqlDocument(rk.ToString(), obj);
            // The limit counts distinct keys seen, including keys that vanished before being read,
            // so fewer than n documents may be yielded. A null or non-positive limit reads every
            // matching key.
            if (limit is int n && n > 0 && seen.Count >= n)
                break;
        }
    }
    // Single key GET-equivalent.

    public async Task<NoSqlDocument?> GetAsync(ConnectionProfile profile, string collection, string key, CancellationToken ct = default)
    {
        await using var mx = await ConnectAsync(profile).ConfigureAwait(false);
        var obj = await ReadValueAsync(mx.GetDatabase(GetDatabaseIndex(profile)), key).ConfigureAwait(false);
        return obj is null ? null : new NoSqlDocument(key, obj);
    }
    /// <summary>Reads a key's value by type, projecting it to a row of type, TTL and value; null when the key is missing.</summary>
    public static async Task<JsonObject?> ReadValueAsync(IDatabase db, RedisKey key)
    {
        var t = await db.KeyTypeAsync(key).ConfigureAwait(false);
        JsonNode? value = t switch
        {
            RedisType.String => JsonValue.Create((string?)await db.StringGetAsync(key).ConfigureAwait(false)),
            RedisType.Hash => new JsonObject(
                (await db.HashGetAllAsync(key).ConfigureAwait(false)).Select(e => KeyValuePair.Create(e.Name.ToString(), (JsonNode?)JsonValue.Create(e.Value.ToString())))),
            RedisType.List => new JsonArray([.. (await db.ListRangeAsync(key).ConfigureAwait(false)).Select(v => (JsonNode?)JsonValue.Create(v.ToString()))]),
            RedisType.Set => new JsonArray([.. (await db.SetMembersAsync(key).ConfigureAwait(false))
                .Select(v => v.ToString()).Order(StringComparer.Ordinal).Select(s => (JsonNode?)JsonValue.Create(s))]),
            RedisType.SortedSet => new JsonArray([.. (await db.SortedSetRangeByRankWithScoresAsync(key).ConfigureAwait(false))
                .Select(e => (JsonNode?)new JsonObject
                {
                    [StringTable.StoredText568()] = e.Element.ToString(),
                    [StringTable.StoredText569()] = e.Score
                })]),
            // XRANGE in ID order
            RedisType.Stream => new JsonArray([.. (await db.StreamRangeAsync(key).ConfigureAwait(false))
                .Select(e => (JsonNode?)new JsonObject
                {
                    [StringTable.StoredText550()] = e.Id.ToString(),
                    [StringTable.StoredText570()] = new JsonObject(
                        e.Values.Select(v => KeyValuePair.Create(v.Name.ToString(), (JsonNode?)JsonValue.Create(v.Value.ToString()))))
                })]),
            _ => JsonValue.Create(StringTable.Text313() + t.ToString() + StringTable.Text244())
        };
        if (t == RedisType.None) return null; // key vanished (e.g. expired) since enumeration
        var ttl = await db.KeyTimeToLiveAsync(key).ConfigureAwait(false);
        return new JsonObject
        {
            [StringTable.StoredText497()] = t.ToString().ToLowerInvariant(),
            [StringTable.StoredText573()]  = ttl is { } w ? (long)w.TotalSeconds : null,
            [StringTable.StoredText521()] = value
        };
    }
}
