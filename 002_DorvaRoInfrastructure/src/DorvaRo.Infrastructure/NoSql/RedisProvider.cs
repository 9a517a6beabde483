/*
 * Maps table rows onto hashes in a numbered database, storing each row under a key built from the
 * table name and the row's key value. Every field is saved as text, and null values are dropped.
 * Every public operation opens its own connection through WithDatabaseAsync and disposes it when
 * the work finishes. Writes go through WriteRowsAsync, which queues delete and set commands into
 * one batch per call. Upsert and update first call FilterByExistenceAsync, which relies on
 * FetchRowsByKeysAsync to say which row keys already exist.
 */
using StackExchange.Redis;
using DorvaRo.Domain.Entities;
using StringTable = Sql.StringTable;

namespace DorvaRo.Infrastructure.NoSql;

public sealed class RedisProvider : NoSqlProviderBase
{
    /// <summary>
    /// Used both as the page-size hint for the key scan in TruncateAsync and as the number of keys
    /// removed per delete command.
    /// </summary>
    const int PageSize = 1000;

    public RedisProvider() : base(new RedisConnector()) { }
    public override bool IsSchemaless => true;

    /// <summary>
    /// A database name that is not an integer, or is empty, selects database 0, while "3" selects
    /// database 3.
    /// </summary>
    static int GetDatabaseIndex(ConnectionProfile profile)
    {
        if (!int.TryParse(profile.DatabaseName, out var index)) return 0;
        return index;
    }

    /// <summary>
    /// The key value goes through Text, so the key of an integer 42 matches the key of the string
    /// "42".
    /// </summary>
    public static RedisKey KeyOf(string table, object keyValue) => table + StringTable.Text101() + Text(keyValue);
    /// <summary>
    /// Turns a value into its stored text form, using invariant culture so numbers and dates read
    /// the same on every machine. Null and DBNull map to null, which later code treats as "no
    /// field".
    /// </summary>
    public static string? Text(object? value) => value switch {
        null or DBNull => null,
        string s => s,
        bool b => b ? StringTable.Text295() : StringTable.Text289(),
        DateTime d => d.ToString(StringTable.Text203(), System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString(StringTable.Text203(), System.Globalization.CultureInfo.InvariantCulture),
        byte[] b => Convert.ToBase64String(b),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Columns missing from the row, or whose value converts to null, produce no entry, so a row of
    /// all nulls yields an empty array.
    /// </summary>
    static HashEntry[] ToHashEntries(IDictionary<string, object?> row, IEnumerable<string> columns) => columns
        .Select(c => (Name: c, Value: Text(row.TryGetValue(c, out var v) ? v : null)))
        .Where(e => e.Value is not null)
        .Select(e => new HashEntry(e.Name, e.Value))
        .ToArray();

    /// <summary>
    /// Only collection names ending in the stored suffix count as tables, and the name shown is
    /// that entry with its last two characters removed.
    /// </summary>
    public override async Task<List<TableInfo>> GetTablesAsync(ConnectionProfile profile,
        CancellationToken ct = default) =>
        (await Connector.ListCollectionsAsync(profile, ct).ConfigureAwait(false))
            .Where(g => g.EndsWith(StringTable.StoredText571(), StringComparison.Ordinal))
            .Select(g => new TableInfo { TableName = g[..^2] })
            .ToList();

    public override Task<List<ColumnSchema>> GetColumnsAsync(ConnectionProfile profile,
        DataOrigin source, CancellationToken ct = default) =>
        Task.FromResult(new List<ColumnSchema>()); // schemaless
    
    public override Task CreateTableAsync(ConnectionProfile profile, string tableName,
        IReadOnlyList<ColumnSchema> columns, string keyColumn, CancellationToken ct = default) =>
        Task.CompletedTask; // schemaless — no setup needed

    /// <summary>
    /// The multiplexer is disposed only after the work's task completes, so work must await
    /// everything it queues before returning.
    /// </summary>
    static async Task<T> WithDatabaseAsync<T>(ConnectionProfile profile, Func<ConnectionMultiplexer, IDatabase, Task<T>> work)
    {
        await using var mux = await RedisConnector.ConnectAsync(profile).ConfigureAwait(false);
        return await work(mux, mux.GetDatabase(GetDatabaseIndex(profile))).ConfigureAwait(false);
    }

    /// <summary>
    /// When replace is true, each row's key is deleted before its hash is set, so fields absent
    /// from the row do not survive. When it is false, only fields whose row value is null are
    /// removed, and columns absent from the row are left as stored.
    /// </summary>
    static Task<long> WriteRowsAsync(ConnectionProfile profile, string table, string keyColumn, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, bool replace) =>
        WithDatabaseAsync<long>(profile, async (_, db) => {
            // An empty input returns 0 without creating a batch.
            if(rows.Count==0) return 0;

            var batch = db.CreateBatch();
            var tasks = new List<Task>(rows.Count * 2);

            foreach (var row in rows)
            {
                var key = RedisProvider.KeyOf(table, row.TryGetValue(keyColumn, out var v) ? v : null);
                if (replace) tasks.Add(batch.KeyDeleteAsync(key));
                else
                {
                    // These are columns present in the row with a null value; deleting them makes
                    // null behave as "clear this field".
                    var cleared = columns.Where(c => row.TryGetValue(c, out var n) && Text(n) is null).Select(c => (RedisValue)c).ToArray();
                    if (cleared.Length > 0) tasks.Add(batch.HashDeleteAsync(key, cleared));
                }

                var entries = RedisProvider.ToHashEntries(row, columns);
                // A row whose fields are all null adds no set command, so under replace its key is
                // simply deleted.
                if (entries.Length > 0) tasks.Add(batch.HashSetAsync(key, entries));
            }

            // Batched commands are sent only on Execute, so the tasks collected above cannot
            // finish until this line runs.
            batch.Execute();
            await Task.WhenAll(tasks).ConfigureAwait(false);

            // Counts input rows, not keys changed or fields written.
            return rows.Count;
        });

    async Task<IReadOnlyList<IDictionary<string, object?>>> FilterByExistenceAsync(ConnectionProfile profile, string table, string keyColumn,
        IReadOnlyList<IDictionary<string, object?>> rows, bool existing, CancellationToken ct)
    {
        var fetched = await FetchRowsByKeysAsync(profile, table, keyColumn, rows.Select(c => c.TryGetValue(keyColumn, out var x) ? x : null).ToList(), ct: ct).ConfigureAwait(false);
        // Each fetched row holds only the key column, so its first value is the key, compared in
        // the same text form used to build keys.
        var found = fetched.Select(c => Text(c.Values.First())).ToHashSet(StringComparer.Ordinal);
        return rows.Where(c => found.Contains(Text(c.TryGetValue(keyColumn, out var x) ? x : null)) == existing).ToList();
    }

    public override Task<long> BulkInsertKeyedAsync(ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows,
        bool keepIdentity = false, bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        CancellationToken ct = default) =>
        WriteRowsAsync(profile, tableName, keyColumn, columns, rows, true);

    /// <summary>
    /// With updateOnMatch false, rows whose key already exists are filtered out first, so only new
    /// keys are written.
    /// </summary>
    public override async Task<long> BulkUpsertAsync(ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, bool updateOnMatch = true,
        bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        bool useTempStaging = false, CancellationToken ct = default)
        // Redis is schemaless — insert and upsert are the same operation (HashSet).
        => await WriteRowsAsync(profile, tableName, keyColumn, columns, updateOnMatch ? rows : await FilterByExistenceAsync(profile, tableName, keyColumn, rows, false, ct).ConfigureAwait(false), true).ConfigureAwait(false);
    
    // Update certain properties if datum row exists.
    public override async Task<long> BulkUpdateAsync(ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows,
        CancellationToken ct = default)
        => await WriteRowsAsync(profile, tableName, keyColumn, DorvaRo.Domain.Entities.KeyList.NonKey(columns, keyColumn), await FilterByExistenceAsync(profile, tableName, keyColumn, rows, true, ct).ConfigureAwait(false), false).ConfigureAwait(false);

    public override Task TruncateAsync(ConnectionProfile profile, string tableName,
        CancellationToken ct = default) =>
        WithDatabaseAsync(profile, async (mux, db) =>
        {
            var batch = new List<RedisKey>(PageSize);
            // Keys are scanned on the first endpoint only, matching the table name plus the stored
            // suffix as the pattern.
            await foreach (var key in (mux.GetServer(mux.GetEndPoints()[0])
                               .KeysAsync(GetDatabaseIndex(profile), tableName + StringTable.StoredText571(), RedisProvider.PageSize))
                           .WithCancellation(ct).ConfigureAwait(false))
            {
                batch.Add(key);
                if (batch.Count >= PageSize)
                {
                    await db.KeyDeleteAsync(batch.ToArray()).ConfigureAwait(false); batch.Clear();
                }
            }
            if (batch.Count > 0) await db.KeyDeleteAsync(batch.ToArray()).ConfigureAwait(false);
            return true;
        });

    public override Task<List<IDictionary<string, object?>>> FetchRowsByKeysAsync(ConnectionProfile profile,
        string tableName, string keyColumn, IReadOnlyList<object> keys, IReadOnlyList<string>? columns = null,
        CancellationToken ct = default) =>
        WithDatabaseAsync<List<IDictionary<string, object?>>>(profile, async (_, db) => {
            // Null and DBNull keys are dropped, so they never appear in the result.
            var _k = keys.Where(g => g is not null and not DBNull).ToList();
            var batch = db.CreateBatch();
            var tasks = _k.Select(g => (key: g, exists: batch.KeyExistsAsync(RedisProvider.KeyOf(tableName, g)))).ToList();
            batch.Execute();
            await Task.WhenAll(tasks.Select(c => c.exists)).ConfigureAwait(false);
            // Only keys that exist are returned, each as a one-entry row keyed by keyColumn
            // holding the original key object, not the stored hash fields.
            return tasks.Where(c => c.exists.Result)
                .Select(c => new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [keyColumn] = c.key }).ToList<IDictionary<string, object?>>();
        });
}
