/*
 * Stores and reads tabular rows in Apache Cassandra through the DataStax driver, behind the shared
 * NoSql provider contract. Every public operation opens its own cluster and session through
 * WithSessionAsync and shuts them down when done. Table names resolve to a keyspace and a
 * lowercased table, and column types come from system_schema.columns. Insert, upsert and update
 * all end in one prepared INSERT run in parallel, with ToCql converting each value to the CLR type
 * its column expects. Upsert without overwrite, and update, first look up which keys already
 * exist.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using Cassandra;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.NoSql;

/// <summary>Provider for Apache Cassandra (CQL over Cassandra.Cluster).
/// Tables exist per-keyspace; a profile is pinned to one (profile.DatabaseName) and source
/// tables are addressed keyspace-qualified as "keyspace.table". Single-column partition key
/// (the identity) keeps KeyColumn addressing — no clustering keys are introduced. CQL has
/// no upsert (only INSERT), so UPSERT maps to a plain INSERT.</summary>
public sealed class CassandraProvider : NoSqlProviderBase
{
    /// <summary>
    /// Upper limit on INSERT executions in flight at once inside InsertBatchAsync.
    /// </summary>
    private const int Parallelism = 64;
    /// <summary>
    /// Largest number of keys placed in one IN list by FetchRowsByKeysAsync; 250 keys run as
    /// queries of 100, 100 and 50.
    /// </summary>
    private const int KeyBatch = 100;

    public CassandraProvider() : base(new CassandraConnector()) { }

    // ── identifier helpers ──

    private static string Q(string i) => "\"" + i.Replace("\"", "\"\"") + "\"";

    /// <summary>Resolve a (maybe keyspace-qualified) table into its keyspace + bare name.</summary>
    private static (string Keyspace, string Table) Split(ConnectionProfile p, string tableName)
    {
        // A dot after the first character splits off the keyspace, so "ks.Users" gives ("ks",
        // "users"); only the table part is lowercased.
        var dot = tableName.IndexOf('.');
        if (dot > 0) return (tableName[..dot], tableName[(dot + 1)..].ToLowerInvariant());
        // An unqualified name needs the profile's keyspace, which is trimmed: "Users" with " ks "
        // gives ("ks", "users").
        if (string.IsNullOrWhiteSpace(p.DatabaseName))
            throw new InvalidOperationException("Cassandra: set a keyspace on the connection (or use keyspace.table).");
        return (p.DatabaseName!.Trim(), tableName.ToLowerInvariant());
    }

    /// <summary>
    /// Quoted keyspace.table used in every statement, built from the output of Split.
    /// </summary>
    private static string F((string Keyspace, string Table) t) => $"{Q(t.Keyspace)}.{Q(t.Table)}";

    /// <summary>
    /// Runs one unit of work on a fresh cluster and session. The finally block shuts the cluster
    /// down whether the work returns or throws, so nothing stays open between calls.
    /// </summary>
    private static async Task<T> WithSessionAsync<T>(ConnectionProfile p, Func<ISession, Task<T>> work)
    {
        var (cluster, session) = await CassandraConnector.OpenSessionAsync(p).ConfigureAwait(false);
        try { return await work(session).ConfigureAwait(false); }
        finally { await cluster.ShutdownAsync().ConfigureAwait(false); }
    }

    // ── schema-aware value conversion ──
    private static async Task<List<ColumnSchema>> ListCqlColumnsAsync(ISession session, (string Keyspace, string Table) t)
    {
        // Bound parameters carry the keyspace and the table. The lowercase table from Split
        // matters here, because system_schema stores the names as they were created.
        var rs = await session.ExecuteAsync(new SimpleStatement(
            "SELECT column_name, kind, position, type FROM system_schema.columns WHERE keyspace_name = ? AND table_name = ?",
            t.Keyspace, t.Table)).ConfigureAwait(false);
        // Partition key columns sort first, then clustering, then regular and others, by position
        // and then name. OrdinalPosition is the 1-based index in that order. Both key kinds count
        // as primary key; only regular columns count as nullable.
        return rs.Select(r => (Name: r.GetValue<string>("column_name"),
                               Kind: r.GetValue<string>("kind"),
                               Position: r.GetValue<int>("position"),
                               Type: r.GetValue<string>("type")))
            .OrderBy(c => c.Kind == "partition_key" ? 0 : c.Kind == "clustering" ? 1 : 2)
            .ThenBy(c => c.Position).ThenBy(c => c.Name)
            .Select((c, i) => new ColumnSchema { ColumnName = c.Name, DataType = c.Type,
                IsPrimaryKey = c.Kind is "partition_key" or "clustering", IsNullable = c.Kind == "regular", OrdinalPosition = i + 1 })
            .ToList();
    }

    /// <summary>
    /// The source text may be bare or keyspace-qualified; Split decides which.
    /// </summary>
    public override Task<List<ColumnSchema>> GetColumnsAsync(ConnectionProfile profile, DataOrigin source, CancellationToken ct = default)
        => WithSessionAsync(profile, session => ListCqlColumnsAsync(session, Split(profile, source.Text)));

    /// <summary>
    /// Maps a column's category to the CQL type used when CreateTableAsync defines a column. Any
    /// category not listed becomes text.
    /// </summary>
    public static string CqlType(ColumnSchema c) => ColumnType.Categorize(c) switch
    {
        TypeCategory.Int16 => "smallint",
        TypeCategory.Int32 => "int",
        TypeCategory.Int64 => "bigint",
        TypeCategory.Boolean => "boolean",
        TypeCategory.Decimal => "decimal",
        TypeCategory.Double => "double",
        TypeCategory.DateTime => "timestamp",
        TypeCategory.Date => "date",
        TypeCategory.Time => "time",
        TypeCategory.Guid => "uuid",
        TypeCategory.Binary => "blob",
        _ => "text",
    };

    public override Task CreateTableAsync(ConnectionProfile profile, string tableName,
        IReadOnlyList<ColumnSchema> columns, string keyColumn, CancellationToken ct = default)
    {
        // The key is keyColumn if given, else the first column flagged as primary key, else the
        // first column. An empty column list with no keyColumn throws at columns[0].
        return WithSessionAsync(profile, async session =>
        {
            var tbl = Split(profile, tableName);
            var pk = keyColumn ?? columns.FirstOrDefault(c => c.IsPrimaryKey)?.ColumnName ?? columns[0].ColumnName;
            // Column names are lowercased and quoted so they match the lowercase names that Split
            // and the schema lookups use.
            var colDefs = string.Join(", ", columns.Select(c => $"{Q(c.ColumnName.ToLowerInvariant())} {CqlType(c)}"));
            // IF NOT EXISTS leaves an existing table as it is, even if its columns differ from the
            // ones given here.
            var ddl = $"CREATE TABLE IF NOT EXISTS {F(tbl)} ({colDefs}, PRIMARY KEY ({Q(pk.ToLowerInvariant())}))";
            await session.ExecuteAsync(new SimpleStatement(ddl)).ConfigureAwait(false);
            return true;
        });
    }

    /// <summary>Coerce a mapped value to the DataStax CLR type the driver expects for <paramref name="cqlType"/>;
    /// explicit binds bypass driver conversion, so e.g. an unboxed int is sent as Cassandra.Integer and rejected.</summary>
    public static object? ToCql(object? value, string cqlType)
    {
        // Null and DBNull both bind as CQL null.
        if (value is null or DBNull) return null;
        var inv = CultureInfo.InvariantCulture;
        // The CQL type string comes from system_schema. Types not listed, such as collections,
        // pass through unchanged.
        return cqlType switch
        {
            "int" => Convert.ToInt32(value, inv),
            "bigint" or "counter" => Convert.ToInt64(value, inv),
            "smallint" => Convert.ToInt16(value, inv),
            "tinyint" => Convert.ToSByte(value, inv),
            "double" => Convert.ToDouble(value, inv),
            "float" => Convert.ToSingle(value, inv),
            "decimal" => Convert.ToDecimal(value, inv),
            "varint" => value is System.Numerics.BigInteger b ? b
                : System.Numerics.BigInteger.Parse(Convert.ToString(value, inv)!.Split('.')[0], inv),
            "boolean" => value is bool bo ? bo : Convert.ToBoolean(value, inv),
            "timestamp" => value is DateTimeOffset dto ? dto
                : value is DateTime dt ? new DateTimeOffset(dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt)
                : DateTimeOffset.Parse(Convert.ToString(value, inv)!, inv),
            "date" => value is DateOnly d ? new global::Cassandra.LocalDate(d.Year, d.Month, d.Day)
                : value is DateTime dd ? new global::Cassandra.LocalDate(dd.Year, dd.Month, dd.Day)
                : value is DateTimeOffset dof ? new global::Cassandra.LocalDate(dof.Year, dof.Month, dof.Day)
                : global::Cassandra.LocalDate.Parse(Convert.ToString(value, inv)!),
            "time" => value is TimeSpan ts ? new global::Cassandra.LocalTime(ts.Ticks * 100)
                : value is TimeOnly to ? new global::Cassandra.LocalTime(to.Ticks * 100)
                : value is DateTime dtt ? new global::Cassandra.LocalTime(dtt.TimeOfDay.Ticks * 100)
                : global::Cassandra.LocalTime.Parse(Convert.ToString(value, inv)!),
            "uuid" or "timeuuid" => value is Guid gid ? gid : Guid.Parse(Convert.ToString(value, inv)!),
            "blob" => value is byte[] bb ? bb : Convert.FromBase64String(Convert.ToString(value, inv)!),
            "text" or "varchar" or "ascii" => value is string s ? s
                : value is DateTime dx ? dx.ToString("O", inv)
                : value is DateTimeOffset dxo ? dxo.ToString("O", inv)
                : value is byte[] raw ? Convert.ToBase64String(raw)
                : Convert.ToString(value, inv)!,
            _ => value,
        };
    }

    // ── bulk write & reads ──
    private static Task<long> InsertBatchAsync(ConnectionProfile p, string tableName,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, CancellationToken ct)
        => WithSessionAsync(p, async session =>
        {
            // Returns before any session work when there is nothing to insert.
            if (rows.Count == 0) return 0L;
            var tbl = Split(p, tableName);
            // Maps each column name to its CQL type, ignoring case, so callers can use any casing
            // for column names.
            var schema = (await ListCqlColumnsAsync(session, tbl).ConfigureAwait(false)).ToDictionary(c => c.ColumnName, c => c.DataType, StringComparer.OrdinalIgnoreCase);
            if (schema.Count == 0) throw new InvalidOperationException($"Cassandra: table not found: {tbl.Keyspace}.{tbl.Table}");
            // Each caller column is matched to its stored CQL name. A column missing from the
            // table makes First throw before anything is written.
            var cols = columns.Select(c => (Name: c, CqlName: schema.Keys.First(n => n.Equals(c, StringComparison.OrdinalIgnoreCase)))).ToList();
            var ps = await session.PrepareAsync(
                $"INSERT INTO {F(tbl)} ({string.Join(", ", cols.Select(c => Q(c.CqlName)))}) VALUES ({string.Join(", ", cols.Select(_ => "?"))})").ConfigureAwait(false);
            // client-side fan-out: each driver call is a round trip, so execute the prepared statement in parallel.
            using var gate = new SemaphoreSlim(Parallelism);
            // Rows run concurrently, at most Parallelism at a time. If any execution fails,
            // WhenAll throws and the rows already sent stay written.
            await Task.WhenAll(rows.Select(async row =>
            {
                // Cancellation stops rows that have not started yet; rows already executing are
                // not affected.
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // A column missing from a row's dictionary binds as null. Each value is
                    // converted for its column type, because prepared binds skip the driver's own
                    // conversion.
                    var bind = cols.Select(c => ToCql(row.TryGetValue(c.Name, out var v) ? v : null, schema[c.CqlName])).ToArray();
                    await session.ExecuteAsync(ps.Bind(bind)).ConfigureAwait(false);
                }
                finally { gate.Release(); }
            })).ConfigureAwait(false);
            // Reports the number of rows given, which is the number executed once WhenAll has
            // completed without error.
            return rows.Count;
        });

    /// <summary>
    /// Delegates straight to the shared parallel INSERT; CQL INSERT overwrites any row with the
    /// same key.
    /// </summary>
    public override Task<long> BulkInsertKeyedAsync(ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, bool keepIdentity = false,
        bool skipDuplicateKeyErrors = false, System.Action<System.Collections.Generic.IDictionary<string, object?>, string>? onRowSkipped = null,
        CancellationToken ct = default)
        => InsertBatchAsync(profile, tableName, columns, rows, ct);

    // ── reads ──

    /// <summary>CQL <c>SELECT k FROM t WHERE k IN (...)</c> over the non-null keys, in batches of
    /// <see cref="KeyBatch"/>.</summary>
    public override Task<List<IDictionary<string, object?>>> FetchRowsByKeysAsync(
        ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<object?> keys,
        IReadOnlyList<string>? columns = null, CancellationToken ct = default)
        => WithSessionAsync(profile, async session =>
        {
            // Each result row holds only the key column, under the caller's key name.
            var found = new List<IDictionary<string, object?>>();
            if (keys.Count == 0) return found;
            var tbl = Split(profile, tableName);
            var schema = await ListCqlColumnsAsync(session, tbl).ConfigureAwait(false);
            // Finds the key column case-insensitively. Its CQL type is used to convert the keys,
            // and its stored name is used in the query.
            var keyCol = schema.FirstOrDefault(c => c.ColumnName.Equals(keyColumn, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Key '{keyColumn}' not found on {tbl.Keyspace}.{tbl.Table}.");
            // Null and DBNull keys are dropped before batching, so they never reach the IN list.
            foreach (var batch in keys.Where(k => k is not null and not DBNull).Chunk(KeyBatch))
            {
                // Cancellation is checked between batches, not during a running query.
                ct.ThrowIfCancellationRequested();
                var inList = string.Join(", ", batch.Select(_ => "?"));
                var rs = await session.ExecuteAsync(new SimpleStatement(
                    $"SELECT {Q(keyCol.ColumnName)} FROM {F(tbl)} WHERE {Q(keyCol.ColumnName)} IN ({inList})",
                    batch.Select(k => ToCql(k, keyCol.DataType)).ToArray())).ConfigureAwait(false);
                foreach (var row in rs)
                    // Cassandra stores column names lowercase, so re-key the row on the
                    // caller's key name as supplied.
                    found.Add(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                        { [keyColumn] = row.GetValue<object>(keyCol.ColumnName) });
            }
            return found;
        });

    // ── row upsert helpers ──

    public override async Task<long> BulkUpsertAsync(ConnectionProfile profile, string tableName,
        string keyColumn, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows,
        bool updateOnMatch = true, bool skipDuplicateKeyErrors = false, System.Action<System.Collections.Generic.IDictionary<string, object?>, string>? onRowSkipped = null,
        bool useTempStaging = false,
        CancellationToken ct = default)
    {
        // INSERT overwrites an existing row; without updateOnMatch only rows whose key is
        // missing are written.
        var writeRows = updateOnMatch ? rows : await FilterRowsByExistingKeysAsync(
            profile, tableName, keyColumn, rows, existing: false, ct).ConfigureAwait(false);
        return await InsertBatchAsync(profile, tableName, columns, writeRows, ct).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<IDictionary<string, object?>>> FilterRowsByExistingKeysAsync(
        ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<IDictionary<string, object?>> rows, bool existing,
        CancellationToken ct)
    {
        // A row without the key column contributes a null key, which FetchRowsByKeysAsync skips.
        var keys = rows.Select(r => r.TryGetValue(keyColumn, out var s) ? s : null).ToList();
        var existingRows = await FetchRowsByKeysAsync(profile, tableName, keyColumn, keys, null, ct)
            .ConfigureAwait(false);
        // Keys are compared by their invariant-culture string form, so a fetched Guid or number
        // matches the same value in a row. Each fetched row has exactly one value, the key.
        var found = existingRows.Select(r => Convert.ToString(r.Values.First(), CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.Ordinal);
        // The existing flag picks a side: true keeps rows whose key was found (update), false
        // keeps rows whose key was not (insert-only upsert).
        return rows.Where(r => found.Contains(Convert.ToString(
            r.TryGetValue(keyColumn, out var v) ? v : null, CultureInfo.InvariantCulture) ?? "") == existing)
                   .ToList();
    }

    /// <summary>
    /// Update rows are only those whose key is already stored. Their INSERT overwrites the given
    /// columns, and rows with unknown keys are left out.
    /// </summary>
    public override async Task<long> BulkUpdateAsync(ConnectionProfile profile, string tableName,
        string keyColumn, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, CancellationToken ct = default)
    {
        var existing = await FilterRowsByExistingKeysAsync(profile, tableName, keyColumn, rows, existing: true, ct).ConfigureAwait(false);
        return await InsertBatchAsync(profile, tableName, columns, existing, ct).ConfigureAwait(false);
    }

    public override Task TruncateAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
        => WithSessionAsync(profile, async session =>
        {
            // Removes all rows from the resolved table while keeping its schema.
            await session.ExecuteAsync(new SimpleStatement($"TRUNCATE {F(Split(profile, tableName))}")).ConfigureAwait(false);
            return true;
        });
}
