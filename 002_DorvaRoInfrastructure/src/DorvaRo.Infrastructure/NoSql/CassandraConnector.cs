/*
 * Connects to a Cassandra cluster with the Cassandra driver and exposes each keyspace-qualified
 * table as a document collection behind the NoSQL connector interface. Each operation that talks
 * to the cluster opens its own cluster and session through OpenSessionAsync and shuts the cluster
 * down in a finally block, so no connection state survives between calls. Collection names are a
 * keyspace and a table joined by a dot, and SplitCollection takes them apart again. ReadAsync
 * streams rows as JSON documents whose ids are built from the table's key columns. GetAsync reads
 * key column metadata to bind a '|'-separated key to typed values, and CountAsync always yields
 * null.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Cassandra;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Infrastructure.NoSql;

/// <summary>
/// Holds no instance state besides Capabilities, so one instance can serve many profiles.
/// </summary>
public sealed class CassandraConnector : INoSqlConnector
{
    /// <summary>
    /// Read from the helper on every access, and used both as the cluster-wide default page size
    /// and as the explicit page size of each ReadAsync statement.
    /// </summary>
    private static int PageSize =>
        global::BrokerDestinations.ConnectionHelper.ReadPageSize;

    // Keyspaces hidden from the collection list unless one is chosen explicitly.
    private static readonly string[] SystemKeyspaces =
    [
        global::Sql.StringTable.Text182(), global::Sql.StringTable.Text183(),
        global::Sql.StringTable.Text184(), global::Sql.StringTable.Text185(),
        global::Sql.StringTable.Text186(), global::Sql.StringTable.Text187(),
        global::Sql.StringTable.Text188(), global::Sql.StringTable.Text189(),
        global::Sql.StringTable.Text190(), global::Sql.StringTable.Text191(),
        global::Sql.StringTable.Text192(), global::Sql.StringTable.Text193(),
        global::Sql.StringTable.Text194(), global::Sql.StringTable.Text195()
    ];

    public DatabaseType Type => DatabaseType.Cassandra;

    /// <summary>
    /// Ownership passes to the caller on success: the caller must shut the returned cluster down.
    /// On a failed connect the cluster is shut down here before the exception is rethrown.
    /// </summary>
    internal static async Task<(Cluster cluster, ISession session)> OpenSessionAsync(ConnectionProfile profile)
    {
        // The host may list several contact points separated by commas. For example, " h1, h2,,"
        // yields the points "h1" and "h2", because blank parts are dropped after trimming. The
        // connect timeout is 15000 ms and the read timeout is 60000 ms.
        var builder = Cluster.Builder().AddContactPoints(profile.Host.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray()).WithPort(global::BrokerDestinations.ConnectionHelper.ResolvePort(profile)).WithQueryOptions(new QueryOptions().SetPageSize(PageSize)).WithSocketOptions(new SocketOptions().SetConnectTimeoutMillis(15000).SetReadTimeoutMillis(60000));
        // Credentials are attached only when a username is set. A null password is replaced by a
        // string-table text rather than passed through.
        if (!string.IsNullOrEmpty(profile.Username))
            builder = builder.WithCredentials(profile.Username, profile.Password ?? global::Sql.StringTable.Text19());

        var cluster = builder.Build();
        try
        {
            var session = await cluster.ConnectAsync().ConfigureAwait(false);
            return (cluster, session);
        }
        catch
        {
            await cluster.ShutdownAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Wraps the name in a delimiter and replaces each occurrence of that same delimiter inside the
    /// name with another text before wrapping.
    /// </summary>
    private static string QuoteIdentifier(string name) =>
        global::Sql.StringTable.Text93() + name.Replace(global::Sql.StringTable.Text93(), global::Sql.StringTable.Text92()) + global::Sql.StringTable.Text93();

    /// <summary>
    /// Splits at the first dot only. "shop.orders" gives ("shop", "orders"), "a.b.c" gives ("a",
    /// "b.c"), and a name with no dot throws ArgumentException.
    /// </summary>
    private static (string ks, string table) SplitCollection(string collection)
    {
        var dot = collection.IndexOf('.');
        return dot >= 0
            ? (ks: collection[..dot], table: collection[(dot + 1)..])
            : throw new ArgumentException(global::Sql.StringTable.Text160() + collection);
    }

    /// <summary>
    /// Any failure except cancellation is turned into a failed result instead of being thrown, so
    /// callers see connection errors as data.
    /// </summary>
    public async Task<ConnectionTestResult> TestAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        try
        {
            var (cluster, session) = await OpenSessionAsync(profile).ConfigureAwait(false);
            try
            {
                // A single probe query proves that the session can actually execute statements,
                // not just connect. Its result is discarded.
                _ = await session.ExecuteAsync(
                    new SimpleStatement(global::Sql.StringTable.StoredText510())).ConfigureAwait(false);
            }
            finally
            {
                await cluster.ShutdownAsync().ConfigureAwait(false);
            }

            return ConnectionTestResult.Ok();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return global::BrokerDestinations.ConnectionHelper.ToFailedResult(ex);
        }
    }

    /// <summary>
    /// Lists keyspace and table pairs from a schema query and returns them as dot-joined names
    /// sorted by ordinal, case-insensitive comparison.
    /// </summary>
    public async Task<List<string>> ListCollectionsAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        var (cluster, session) = await OpenSessionAsync(profile).ConfigureAwait(false);
        try
        {
            var rows = await session.ExecuteAsync(
                new SimpleStatement(global::Sql.StringTable.StoredText508())).ConfigureAwait(false);
            var only = profile.DatabaseName?.Trim();
            // A non-blank DatabaseName restricts the list to exactly that keyspace, even if it is
            // a system keyspace. Otherwise every keyspace except the SystemKeyspaces entries is
            // shown.
            bool isVisible(ValueTuple<string, string> x) => !string.IsNullOrEmpty(only)
                ? x.Item1 == only
                : !SystemKeyspaces.Contains(x.Item1);
            return [.. rows.Select(r => ValueTuple.Create(r.GetValue<string>(global::Sql.StringTable.StoredText491()), r.GetValue<string>(global::Sql.StringTable.StoredText492()))).Where(isVisible).Select(x => x.Item1 + global::Sql.StringTable.Text86() + x.Item2).Order(StringComparer.OrdinalIgnoreCase)];
        }
        finally { await cluster.ShutdownAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// No count is queried; callers always receive null here.
    /// </summary>
    public Task<long?> CountAsync(ConnectionProfile profile, string collection, CancellationToken ct = default) => Task.FromResult<long?>(null);

    public async Task<NoSqlDocument?> GetAsync(ConnectionProfile profile, string collection, string key, CancellationToken ct = default)
    {
        var (ks, table) = SplitCollection(collection);
        var (cluster, session) = await OpenSessionAsync(profile).ConfigureAwait(false);
        try
        {
            // The keyspace and table are bound as parameters of the metadata query rather than
            // spliced into its text.
            var sel = await session.ExecuteAsync(
                new SimpleStatement(global::Sql.StringTable.StoredText499(), ks, table)).ConfigureAwait(false);

            // Key columns in the same order the read path uses for document ids.
            var pki = sel.Select(r =>
                (Col: r.GetValue<string>(global::Sql.StringTable.StoredText493()),
                    Kind: r.GetValue<string>(global::Sql.StringTable.StoredText425()),
                    Pos: r.GetValue<int>(global::Sql.StringTable.StoredText494()),
                    CqlType: r.GetValue<string>(global::Sql.StringTable.StoredText497())))
                .Where(c => c.Kind == global::Sql.StringTable.StoredText495() || c.Kind == global::Sql.StringTable.StoredText496())
                .OrderBy(c => c.Kind == global::Sql.StringTable.StoredText495() ? 0 : 1).ThenBy(c => c.Pos)
                .ToList();
            // A table with no key columns of either accepted kind cannot be looked up by key, so
            // this fails before any data query is sent.
            if (pki.Count == 0)
                throw new InvalidOperationException(global::Sql.StringTable.StoredText500() + collection + global::Sql.StringTable.StoredText501());

            // Each '|'-separated part matches one key column in pki order. For example, "42|x"
            // against two key columns binds 42 to the first and "x" to the second. Three columns
            // with two parts throws.
            var parts = key.Split('|');
            if (parts.Length != pki.Count)
                throw new InvalidOperationException(global::Sql.StringTable.StoredText502() + pki.Count + global::Sql.StringTable.StoredText503() + string.Join(global::Sql.StringTable.Text331(), pki.Select(c => c.Col)) + global::Sql.StringTable.StoredText504() + parts.Length + global::Sql.StringTable.StoredText505());

            var args = pki.Select((c, i) => ParseKeyPart(c.CqlType, parts[i], c.Col)).ToArray();
            // Builds one condition per key column, and each condition takes one positional bind
            // value from args in the same order.
            var conds = string.Join(global::Sql.StringTable.Text326(), pki.Select(c => QuoteIdentifier(c.Col) + global::Sql.StringTable.StoredText498()));
            var sql = global::Sql.StringTable.StoredText506() + QuoteIdentifier(ks) + global::Sql.StringTable.Text86() + QuoteIdentifier(table) + global::Sql.StringTable.Text318() + conds;
            var rs = await session.ExecuteAsync(new SimpleStatement(sql, args)).ConfigureAwait(false);
            var row = rs.FirstOrDefault();
            // Null means no row matched the full key.
            if (row is null)
                return null;

            var obj = new JsonObject();
            foreach (var column in rs.Columns)
                obj[column.Name] = global::BrokerDestinations.ConnectionHelper.ConvertToJsonNode(row.GetValue<object>(column.Name));
            // The document keeps the caller's key string unchanged as its id.
            return new NoSqlDocument(key, obj);
        }
        finally { await cluster.ShutdownAsync().ConfigureAwait(false); }
    }

    // Formats a key cell as invariant text for the document id.
    private static string FormatKeyValue(object? v) => v switch
    {
        DateTimeOffset dto => dto.ToString(global::Sql.StringTable.Text161(), System.Globalization.CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString(global::Sql.StringTable.Text161(), System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? global::Sql.StringTable.Text19()
    };

    // Binds a key part against the known CQL type of its key column rather than
    // guessing from the string. Covers the common CQL types; throws NotSupported otherwise.
    private static object ParseKeyPart(string cqlType, string value, string col)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var type = cqlType.ToLowerInvariant();
        if (type == global::Sql.StringTable.Text162() || type == global::Sql.StringTable.Text164() || type == global::Sql.StringTable.Text169())
            return value;
        if (type == global::Sql.StringTable.Text171())
            return int.Parse(value, inv);
        if (type == global::Sql.StringTable.Text165() || type == global::Sql.StringTable.Text172())
            return long.Parse(value, inv);
        if (type == global::Sql.StringTable.Text175())
            return short.Parse(value, inv);
        if (type == global::Sql.StringTable.Text166())
            return sbyte.Parse(value, inv);
        if (type == global::Sql.StringTable.Text173())
            return System.Numerics.BigInteger.Parse(value, inv);
        if (type == global::Sql.StringTable.Text167())
            return bool.Parse(value);
        if (type == global::Sql.StringTable.Text174())
            return double.Parse(value, inv);
        if (type == global::Sql.StringTable.Text170())
            return float.Parse(value, inv);
        if (type == global::Sql.StringTable.Text168())
            return decimal.Parse(value, inv);
        if (type == global::Sql.StringTable.Text163())
            return Guid.Parse(value);
        // RoundtripKind keeps any offset or UTC marker in the text instead of assuming local time.
        if (type == global::Sql.StringTable.Text176())
            return DateTimeOffset.Parse(value, inv, System.Globalization.DateTimeStyles.RoundtripKind);

        throw new NotSupportedException(
            global::Sql.StringTable.Text177() + cqlType + global::Sql.StringTable.Text178() + col + global::Sql.StringTable.Text179());
    }

    /// <summary>
    /// Emits rows lazily, one page at a time. Because the yield sits inside try/finally, the
    /// cluster is shut down even when the consumer stops enumerating early.
    /// </summary>
    public async IAsyncEnumerable<NoSqlDocument> ReadAsync(ConnectionProfile profile, string collection, int? limit = null, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var (ks, table) = SplitCollection(collection);
        var (cluster, session) = await OpenSessionAsync(profile).ConfigureAwait(false);
        try
        {
            // The key column list is fetched once per read and reused for every row's document id.
            var pk = await ReadKeyColumnsAsync(session, ks, table).ConfigureAwait(false);

            // Only a positive limit adds a clause. Null, 0 or -1 read the whole table, while 5
            // appends the limit text followed by 5.
            var limitClause = limit is > 0 ? global::Sql.StringTable.Text328() + limit : global::Sql.StringTable.Text19();
            var sql = global::Sql.StringTable.StoredText506() + QuoteIdentifier(ks) + global::Sql.StringTable.Text86() + QuoteIdentifier(table) + limitClause;

            // Pages are fetched one at a time, resuming from the previous page's paging state.
            byte[]? cursor = null;
            while (true)
            {
                // Cancellation is checked only before each page request, not between rows of a
                // page.
                ct.ThrowIfCancellationRequested();
                var st = new SimpleStatement(sql)
                        .SetPageSize(PageSize)
                        .SetAutoPage(false)
                        .SetPagingState(cursor);
                var rs = await session.ExecuteAsync(st).ConfigureAwait(false);
                foreach (var row in rs)
                {
                    var obj = new JsonObject();
                    foreach (var c in rs.Columns)
                        obj[c.Name] = global::BrokerDestinations.ConnectionHelper.ConvertToJsonNode(row.GetValue<object>(c.Name));
                    // The id joins the formatted key column values in partition-then-clustering
                    // order.
                    yield return new NoSqlDocument(string.Join(global::Sql.StringTable.StoredText509(), pk.Select(col => FormatKeyValue(row.GetValue<object>(col)))), obj);
                }

                cursor = rs.PagingState;
                // A null paging state means the last page was read. The first request also starts
                // from a null state, which begins at the first row.
                if (cursor is null)
                    break;
            }
        }
        finally
        {
            await cluster.ShutdownAsync().ConfigureAwait(false);
        }
    }

    // Key columns of the table: partition columns first, then clustering columns,
    // each ordered by position.
    private static async Task<List<string>> ReadKeyColumnsAsync(ISession session, string ks, string table)
    {
        var rs = await session.ExecuteAsync(
            new SimpleStatement(global::Sql.StringTable.StoredText507(), ks, table)).ConfigureAwait(false);
        return rs.Select(r =>
                (Col: r.GetValue<string>(global::Sql.StringTable.StoredText493()),
                    Kind: r.GetValue<string>(global::Sql.StringTable.StoredText425()),
                    Pos: r.GetValue<int>(global::Sql.StringTable.StoredText494())))
            .Where(c => c.Kind == global::Sql.StringTable.StoredText495() || c.Kind == global::Sql.StringTable.StoredText496())
            .OrderBy(c => c.Kind == global::Sql.StringTable.StoredText495() ? 0 : 1).ThenBy(c => c.Pos)
            .Select(c => c.Col).ToList();
    }

    /// <summary>
    /// Created once per instance from two false flags and two string-table texts, and never changed
    /// afterwards.
    /// </summary>
    public NoSqlCapabilities Capabilities { get; } = new(
        false,
        false,
        global::Sql.StringTable.Text180(),
        global::Sql.StringTable.Text181());
}
