using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Infrastructure.NoSql;

/// <summary>
/// A document store seen as a database provider: its collections are the tables and its documents the
/// rows, keyed by the document key. Reads go through the store's <see cref="INoSqlConnector"/>; each store
/// writes through its own client in the subclass.
/// </summary>
public abstract class NoSqlProviderBase(INoSqlConnector connector) : IDatabaseProvider
{
    protected INoSqlConnector Connector { get; } = connector;

    public DatabaseType SupportedType => Connector.Type;

    public virtual bool IsSchemaless => true;

    public ISqlDialect GetDialect() => throw new NotSupportedException($"{Connector.Type} has no SQL dialect.");

    public string BuildConnectionString(ConnectionProfile profile) => string.Empty;

    public System.Data.Common.DbConnection CreateConnection(ConnectionProfile profile)
        => throw new NotSupportedException($"{Connector.Type} is not an ADO.NET database.");

    public Task<ConnectionTestResult> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default)
        => Connector.TestAsync(profile, ct);

    public virtual async Task<List<TableInfo>> GetTablesAsync(ConnectionProfile profile, CancellationToken ct = default)
        => (await Connector.ListCollectionsAsync(profile, ct).ConfigureAwait(false))
            .Select(name => new TableInfo { TableName = name }).ToList();

    public abstract Task<List<ColumnSchema>> GetColumnsAsync(ConnectionProfile profile, DataOrigin source, CancellationToken ct = default);

    public virtual async Task<bool> TableExistsAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
        => (await GetTablesAsync(profile, ct).ConfigureAwait(false))
            .Any(t => string.Equals(t.TableName, tableName, StringComparison.OrdinalIgnoreCase));

    public Task<HashSet<string>> GetForeignKeyColumnsAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
        => Task.FromResult(new HashSet<string>());

    public Task<List<ForeignKeyRef>> GetForeignKeyReferencesAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
        => Task.FromResult(new List<ForeignKeyRef>());

    public abstract Task CreateTableAsync(ConnectionProfile profile, string tableName, IReadOnlyList<ColumnSchema> columns, string keyColumn, CancellationToken ct = default);

    public async Task<long> CountAsync(ConnectionProfile profile, DataOrigin source, string whereClause, CancellationToken ct = default)
    {
        if (await Connector.CountAsync(profile, source.Text, ct).ConfigureAwait(false) is { } count)
            return count;
        long n = 0;
        await foreach (var _ in Connector.ReadAsync(profile, source.Text, null, ct).ConfigureAwait(false)) n++;
        return n;
    }

    /// <summary>The documents after <paramref name="lastKey"/> in key order, <paramref name="pageSize"/> at a time.</summary>
    public async Task<List<IDictionary<string, object?>>> FetchPageAsync(ConnectionProfile profile, DataOrigin source,
        string keyColumn, object? lastKey, int pageSize, string? whereClause, IReadOnlyList<string>? columns = null,
        CancellationToken ct = default)
    {
        var after = lastKey is null ? null : Convert.ToString(lastKey, CultureInfo.InvariantCulture);
        var documents = new List<NoSqlDocument>();
        await foreach (var document in Connector.ReadAsync(profile, source.Text, null, ct).ConfigureAwait(false))
            if (after is null || string.CompareOrdinal(document.Key, after) > 0) documents.Add(document);
        return documents.OrderBy(d => d.Key, StringComparer.Ordinal).Take(pageSize)
            .Select(d => ToRow(d, keyColumn, columns)).ToList();
    }

    public Task<List<IDictionary<string, object?>>> FetchPageAsync(ConnectionProfile profile, DataOrigin source,
        IReadOnlyList<string> keyColumns, IReadOnlyList<object?>? lastKey, int pageSize, string? whereClause,
        IReadOnlyList<string>? columns = null, CancellationToken ct = default)
        => FetchPageAsync(profile, source, keyColumns[0], lastKey is { Count: > 0 } ? lastKey[0] : null, pageSize, whereClause, columns, ct);

    public abstract Task<List<IDictionary<string, object?>>> FetchRowsByKeysAsync(ConnectionProfile profile, string tableName,
        string keyColumn, IReadOnlyList<object?> keys, IReadOnlyList<string>? columns = null, CancellationToken ct = default);

    public async IAsyncEnumerable<List<IDictionary<string, object?>>> StreamPagesAsync(ConnectionProfile profile,
        DataOrigin source, int pageSize, string? whereClause, IReadOnlyList<string>? columns = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var page = new List<IDictionary<string, object?>>();
        await foreach (var document in Connector.ReadAsync(profile, source.Text, null, ct).ConfigureAwait(false))
        {
            page.Add(ToRow(document, null, columns));
            if (page.Count < pageSize) continue;
            yield return page;
            page = new List<IDictionary<string, object?>>();
        }
        if (page.Count > 0) yield return page;
    }

    /// <summary>A document store needs a key to write by: the first column stands for it.</summary>
    public Task<long> BulkInsertAsync(ConnectionProfile profile, string tableName, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows, bool keepIdentity = false, bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object?>, string>? onRowSkipped = null, CancellationToken ct = default)
        => BulkInsertKeyedAsync(profile, tableName, columns[0], columns, rows, keepIdentity, skipDuplicateKeyErrors, onRowSkipped, ct);

    public abstract Task<long> BulkInsertKeyedAsync(ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, bool keepIdentity = false,
        bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        CancellationToken ct = default);

    public abstract Task<long> BulkUpsertAsync(ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, bool updateOnMatch = true,
        bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        bool useTempStaging = false, CancellationToken ct = default);

    public abstract Task<long> BulkUpdateAsync(ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, CancellationToken ct = default);

    public abstract Task TruncateAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default);

    public Task<List<RoutineInfo>> GetRoutinesAsync(ConnectionProfile profile, CancellationToken ct = default)
        => Task.FromResult(new List<RoutineInfo>());

    public Task<IRoutineCall> OpenRoutineCallAsync(ConnectionProfile profile, RoutineInfo routine, CancellationToken ct = default)
        => throw new NotSupportedException($"{Connector.Type} has no routines.");

    /// <summary>A document as a row: its top-level fields (nested ones as JSON text), and its key under <paramref name="keyColumn"/>.</summary>
    protected static IDictionary<string, object?> ToRow(NoSqlDocument document, string? keyColumn, IReadOnlyList<string>? columns)
    {
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in document.Body)
            if (columns is null || columns.Contains(field.Key, StringComparer.OrdinalIgnoreCase))
                row[field.Key] = field.Value switch
                {
                    null => null,
                    JsonValue v when v.TryGetValue<string>(out var s) => s,
                    JsonValue v when v.TryGetValue<long>(out var l) => l,
                    JsonValue v when v.TryGetValue<decimal>(out var m) => m,
                    JsonValue v when v.TryGetValue<bool>(out var b) => b,
                    var node => node.ToJsonString()
                };
        if (keyColumn is not null && !row.ContainsKey(keyColumn)) row[keyColumn] = document.Key;
        return row;
    }
}
