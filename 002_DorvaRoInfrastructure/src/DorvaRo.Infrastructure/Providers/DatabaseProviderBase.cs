using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Infrastructure.Providers;

public abstract partial class DatabaseProviderBase : IDatabaseProvider
{
    /// <summary>Default command timeout in seconds (5 minutes).</summary>
    protected const int DefaultCommandTimeoutSeconds = 300;

    public abstract DatabaseType SupportedType { get; }
    public abstract ISqlDialect GetDialect();
    public abstract string BuildConnectionString(ConnectionProfile profile);
    public abstract DbConnection CreateConnection(ConnectionProfile profile);

    /// <summary>
    /// Optional per-provider tuning applied to every command created here. Default no-op.
    /// </summary>
    protected virtual void OnCommandCreated(DbCommand command) { }

    /// <summary>
    /// By default key parameters keep whatever type SetValue and ConfigureParameter gave them.
    /// </summary>
    protected virtual Task TypeKeyParametersAsync(ConnectionProfile profile, DataOrigin source,
        IReadOnlyList<(DbParameter Parameter, string Column)> keys, CancellationToken ct)
        => Task.CompletedTask;

    /// <summary>Adds a parameter and returns the one just added.</summary>
    private DbParameter AddParamAndGetLast(DbCommand cmd, string name, object? value)
    {
        // AddParam always appends to the end, which is why the last entry is the one just added.
        AddParam(cmd, name, value);
        var parameters = cmd.Parameters;
        return parameters[parameters.Count - 1];
    }

    protected virtual object? CoerceValue(object? value)
    {
        // Both null and DBNull bind as DBNull.Value, so a missing value always reaches the
        // database as SQL NULL.
        if (value is null || value is DBNull) return DBNull.Value;
        // A char is bound as a one-character string.
        if (value is char c) return c.ToString();
        return value;
    }

    /// <summary>Merges optional driver connection-string text into a provider's base connection string.
    /// Ignores blank input and avoids doubled separators.</summary>
    protected static string AppendToCs(string baseConn, string extra)
        => string.IsNullOrWhiteSpace(extra) ? baseConn :
            (baseConn.EndsWith(';') ? baseConn : baseConn + ";") + extra.Trim().TrimStart(';');

    /// <summary>
    /// Builds and OPENS a connection for the provider. Centralizes the repeated
    /// <c>CreateConnection → OpenAsync</c> every data method otherwise performs, so each
    /// provider only needs to implement its <see cref="CreateConnection"/>.
    /// </summary>
    protected async Task<DbConnection> OpenConnectionAsync(ConnectionProfile profile, CancellationToken ct)
    {
        // The caller owns the opened connection and must dispose it.
        var conn = CreateConnection(profile);
        await conn.OpenAsync(ct);
        return conn;
    }

    /// <summary>
    /// Creates a <see cref="DbCommand"/> with the command timeout and optional transaction already
    /// applied, then fires <see cref="OnCommandCreated"/>.
    /// </summary>
    protected DbCommand CreateCommand(DbConnection conn, string sql, DbTransaction? tx = null)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // The timeout is set before OnCommandCreated, so a provider hook can still replace it.
        cmd.CommandTimeout = CommandTimeoutSeconds;
        // The Transaction is left untouched when none is given.
        if (tx is not null) cmd.Transaction = tx;
        OnCommandCreated(cmd);
        return cmd;
    }

    /// <summary>
    /// Assigns a value to a parameter, applying the provider's <see cref="CoerceValue"/> type coercion
    /// and then its <see cref="ConfigureParameter"/> hook. Use this instead of assigning <c>Value</c>
    /// directly so the configure hook always runs alongside coercion.
    /// </summary>
    protected void SetValue(DbParameter p, object? value)
    {
        // Coercion runs before the hook so ConfigureParameter sees the value actually bound, such
        // as DBNull.Value instead of null.
        var vv = CoerceValue(value);
        p.Value = vv;
        ConfigureParameter(p, vv);
    }

    /// <summary>
    /// Per-provider parameter tuning applied after a value is set. The base is a no-op.
    /// </summary>
    protected virtual void ConfigureParameter(DbParameter parameter, object? value)
    {
    }

    /// <summary>
    /// Rewrites a query origin's parameter placeholders for this engine's parameter prefix and returns
    /// the bind list. Table origins are returned unchanged with an empty bind list.
    /// </summary>
    protected (DataOrigin Origin, IReadOnlyList<(string Name, object? Value)> Bind) PrepareOrigin(DataOrigin source)
    {
        // Table origins carry no placeholders, so they bind nothing.
        if (!source.IsQuery) return (source, Array.Empty<(string, object?)>());
        var prefix = GetDialect().ParameterPrefix;
        // A "?" prefix means the engine binds placeholders by position, not by name. The bind list
        // order must then match the placeholder order in the rewritten SQL.
        var (sql, bind) = QueryParameters.Prepare(source.Text!, prefix, positional: prefix == "?");
        return (DataOrigin.Query(sql), bind);
    }

    /// <summary>
    /// Adds one command parameter per bind pair, named by its parameter name (see
    /// <see cref="PrepareOrigin"/>), then applies <see cref="ConfigureOriginParameter"/>.
    /// </summary>
    protected void AddOriginParams(DbCommand cmd, IReadOnlyList<(string Name, object? Value)> bind)
    {
        foreach (var (name, value) in bind)
        {
            AddParam(cmd, name, value);
            // The parameter just appended is the last one in the collection. This hook runs after
            // coercion and ConfigureParameter, so it can override what they set.
            ConfigureOriginParameter(cmd.Parameters[cmd.Parameters.Count - 1]);
        }
    }

    /// <summary>Per-provider type tuning for an origin bind parameter. Default no-op.</summary>
    protected virtual void ConfigureOriginParameter(DbParameter parameter)
    {
    }

    protected void AddParam(DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = ResolveParamName(cmd, name);
        SetValue(p, value);
        cmd.Parameters.Add(p);
    }

    private static string ResolveParamName(DbCommand cmd, string name)
    {
        // The first bind parameter keeps the shared query name, and each later one gets the
        // current parameter count as a suffix. With two parameters already on the command, the
        // next becomes that name plus "2", so names stay distinct within one command. Any other
        // name is used unchanged.
        return name == DataOrigin.QueryParameterName && cmd.Parameters.Count > 0
            ? DataOrigin.QueryParameterName + cmd.Parameters.Count
            : name;
    }

    /// <summary>Splits <c>[catalog.]name</c> at the last dot.</summary>
    protected static (string? Catalog, string Name) SplitQualified(string tableName)
    {
        var dot = tableName.LastIndexOf('.');
        // A dot at index 0, or no dot at all, means there is no catalog. For example,
        // "sales.orders" gives ("sales", "orders"), ".orders" gives (null, ".orders"), and "a.b.c"
        // gives ("a.b", "c").
        return dot > 0 ? (tableName[..dot].Trim(), tableName[(dot + 1)..].Trim()) : (null, tableName.Trim());
    }

    /// <summary>
    /// Unquotes a double-quoted catalog identifier, turning doubled quotes back into single ones.
    /// </summary>
    protected static string CatalogName(string quotedPart)
        => quotedPart.Length >= 2 && quotedPart[0] == '"' && quotedPart[^1] == '"'
            ? quotedPart[1..^1].Replace("\"\"", "\"")
            : quotedPart;

    public virtual async Task<ConnectionTestResult> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        try
        {
            // Opening is the whole test, and the connection is disposed straight away.
            using var conn = await OpenConnectionAsync(profile, ct);
            return new ConnectionTestResult(true);
        }
        catch (Exception ex)
        {
            return new ConnectionTestResult(false, ex.Message);
        }
    }

    public virtual partial Task<List<TableInfo>> GetTablesAsync(ConnectionProfile profile, CancellationToken ct = default);

    public virtual partial Task<List<RoutineInfo>> GetRoutinesAsync(ConnectionProfile profile, CancellationToken ct = default);

    public virtual partial Task<IRoutineCall> OpenRoutineCallAsync(ConnectionProfile profile, RoutineInfo routine,
        CancellationToken ct = default);

    public virtual partial Task<List<ColumnSchema>> GetColumnsAsync(ConnectionProfile profile, DataOrigin source, CancellationToken ct = default);

    protected virtual partial Task<List<ColumnSchema>> GetQueryColumnsAsync(ConnectionProfile profile, DataOrigin source, CancellationToken ct);

    private static string? GetStringOrNull(DbDataReader reader, string column)
    {
        var o = reader.GetOrdinal(column);
        // Any non-null value is returned as its ToString() text, whatever its database type.
        return reader.IsDBNull(o) ? null : reader.GetValue(o).ToString();
    }

    private static int? GetNullableInt(DbDataReader reader, string column)
    {
        var o = reader.GetOrdinal(column);
        return reader.IsDBNull(o) ? null : ClampToInt32(reader.GetValue(o));
    }

    /// <summary>
    /// Converts a database numeric value to <see cref="int"/> without throwing on an out-of-range value:
    /// it clamps to <c>int.MaxValue</c> / <c>int.MinValue</c> instead of raising <c>OverflowException</c>.
    /// </summary>
    public static int ClampToInt32(object value)
    {
        // Any numeric type, or a numeric string parsed with invariant culture, goes through
        // decimal first. A fractional value then truncates toward zero, so 2.9 becomes 2. A value
        // of 3000000000 clamps to int.MaxValue.
        var d = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        if (d > int.MaxValue) return int.MaxValue;
        if (d < int.MinValue) return int.MinValue;
        return (int)d;
    }

    public virtual async Task<bool> TableExistsAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
    {
        var tables = await GetTablesAsync(profile, ct);
        // Matching is case-insensitive on either the bare table name or "schema.table". A null
        // schema yields ".table", which only matches an input written that way.
        return tables.Any(t => string.Equals(t.TableName, tableName, StringComparison.OrdinalIgnoreCase)
                               || string.Equals(t.SchemaName + "." + t.TableName, tableName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Returns the table's foreign-key column names, read by the dialect's foreign-key column query.</summary>
    public virtual Task<HashSet<string>> GetForeignKeyColumnsAsync(ConnectionProfile profile, string tableName,
        CancellationToken ct = default) => GetForeignKeyColumnsAsync(tableName, profile, ct);

    /// <summary>Returns the tables referenced by this table's foreign keys, read by the dialect's foreign-key query.</summary>
    public virtual Task<List<ForeignKeyRef>> GetForeignKeyReferencesAsync(
        ConnectionProfile profile, string tableName, CancellationToken ct = default)
        => GetForeignKeyRefsAsync(tableName, profile, ct);

    /// <summary>Returns the table's indexes, read by the dialect's index query.</summary>
    public virtual Task<List<IndexInfo>> GetIndexesAsync(ConnectionProfile profile, string tableName,
        CancellationToken ct = default) => GetIndexesAsync(tableName, profile, ct);

    /// <summary>Three-state: <c>null</c> means unknown.</summary>
    public virtual Task<bool?> CanCreateTablesAsync(ConnectionProfile profile, CancellationToken ct = default)
        => Task.FromResult<bool?>(null);

    public virtual async Task ExecuteDdlAsync(ConnectionProfile profile, string sql, CancellationToken ct = default)
    {
        using var conn = await OpenConnectionAsync(profile, ct);
        using var cmd = CreateCommand(conn, sql);
        // DDL runs on its own connection with no transaction.
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public virtual async Task CreateTableAsync(ConnectionProfile profile, string tableName,
        IReadOnlyList<ColumnSchema> columns, string? keyColumn, CancellationToken ct = default)
        => await ExecuteDdlAsync(profile, GetDialect().BuildCreateTable(tableName, columns, keyColumn!), ct);

    public virtual async Task<long> CountAsync(ConnectionProfile profile, DataOrigin source, string? whereClause,
        CancellationToken ct = default)
    {
        using var conn = await OpenConnectionAsync(profile, ct);
        var (src, bind) = PrepareOrigin(source);
        // A null whereClause is passed to the dialect as is.
        using var cmd = CreateCommand(conn, GetDialect().BuildCount(src, whereClause!));
        // Bind parameters are added after the command text is set. Their names must match the
        // placeholders PrepareOrigin wrote into the SQL.
        AddOriginParams(cmd, bind);
        // Convert.ToInt64 accepts whichever numeric type the engine returns for a count. A null
        // scalar converts to 0.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
    }

    public virtual partial Task<(long, string)?> ChecksumAsync(ConnectionProfile profile, string tableName,
        IReadOnlyList<string> columns, CancellationToken ct = default);

    public virtual partial Task<object?[]> ColumnTotalsAsync(ConnectionProfile profile, string tableName,
        IReadOnlyList<(string, TypeCategory)> columns, CancellationToken ct = default);

    public virtual partial Task<object?> MaxAsync(ConnectionProfile profile, DataOrigin source, string column,
        string? whereClause, CancellationToken ct = default);

    public virtual partial Task<List<IDictionary<string, object?>>> FetchPageAsync(ConnectionProfile profile,
        DataOrigin source, string keyColumn, object? lastKey, int pageSize, string? whereClause,
        IReadOnlyList<string>? columns = null, CancellationToken ct = default);

    public virtual partial Task<List<IDictionary<string, object?>>> FetchPageAsync(ConnectionProfile profile,
        DataOrigin source, IReadOnlyList<string> keyColumns, IReadOnlyList<object?>? lastKey, int pageSize,
        string? whereClause, IReadOnlyList<string>? columns = null, CancellationToken ct = default);

    public virtual partial IAsyncEnumerable<List<IDictionary<string, object?>>> StreamPagesAsync(
        ConnectionProfile profile, DataOrigin source, int pageSize, string? whereClause,
        IReadOnlyList<string>? columns = null, [EnumeratorCancellation] CancellationToken ct = default);

    public virtual int KeyLookupBatch => 1000;

    public virtual partial Task<List<IDictionary<string, object?>>> FetchRowsByKeysAsync(ConnectionProfile profile,
        string tableName, string keyColumn, IReadOnlyList<object?> keys, IReadOnlyList<string>? columns = null,
        CancellationToken ct = default);

    /// <summary>
    /// SQL NULL is returned as null, never DBNull, in row values.
    /// </summary>
    protected virtual object? ReadCell(DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal);

    protected virtual Task<DbDataReader> ExecuteRowsReaderAsync(DbCommand cmd, CancellationToken ct)
        => cmd.ExecuteReaderAsync(ct);

    protected partial Task<List<IDictionary<string, object?>>> ReadRowsAsync(DbCommand cmd, CancellationToken ct);

    /// <summary>
    /// By default no exception counts as a unique-key violation, so duplicate rows are not skipped
    /// unless a provider overrides this.
    /// </summary>
    protected virtual bool IsUniqueViolation(Exception ex) => false;

    public virtual partial Task<long> BulkInsertAsync(ConnectionProfile profile, string tableName,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, bool keepIdentity = false,
        bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        CancellationToken ct = default);

    public virtual partial Task<long> BulkUpsertAsync(ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, bool updateOnMatch = true,
        bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        bool useTempStaging = false, CancellationToken ct = default);

    private partial Task<long> BulkInsertCore(DbConnection conn, ISqlDialect dialect, string tableName,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows,
        Func<string, IReadOnlyList<string>, int, string> sqlBuilder, bool keepIdentity,
        Action<IDictionary<string, object?>, string>? onRowSkipped, CancellationToken ct);

    public virtual partial Task<long> BulkUpdateAsync(ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows,
        CancellationToken ct = default);

    public virtual partial Task ApplyEditsAsync(ConnectionProfile profile, string tableName,
        IReadOnlyList<DataEditStatement> statements, CancellationToken ct = default);
}
