/*
 * Provides the target-side database operations that all providers share: finding read-only
 * columns, emptying tables, writing rows in batches, and running a fixed statement many times.
 * Each public operation opens its own connection with OpenConnectionAsync and disposes it when it
 * finishes. ExecuteSqlAsync, WriteBatchedAsync and RoutineCall all build commands through
 * CreateCommand and bind values with AddParam, using the dialect's parameter names. Hooks for
 * identity sync, counting upserts, adjustments and notices return empty or null results unless a
 * provider overrides them. RoutineCall keeps one open connection across repeated executions and
 * closes it when disposed.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Extensions.Logging;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Infrastructure.Providers;

public abstract partial class DatabaseProviderBase : IDatabaseProvider
{
    // 调用端的命令超时（秒），从驱动默认的 30 秒放宽。
    protected int CommandTimeoutSeconds { get; private set; } = 300;

    protected DatabaseProviderBase()
    {
    }

    // 浏览器：只读列名集合。单拉一个 SELECT * WHERE 1=0，读 GetSchemaTable（ColumnName +
    // IsReadOnly），IsReadOnly 为真的列计入集合。
    public virtual async Task<ISet<string>> GetReadOnlyColumnsAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
    {
        var ro = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var conn = await OpenConnectionAsync(profile, ct);
        using var cmd = conn.CreateCommand();
        // WHERE 1=0 returns no rows, and SchemaOnly asks the driver for column metadata only, so
        // the cost does not grow with table size.
        cmd.CommandText = $"SELECT * FROM {GetDialect().QuoteIdentifier(tableName)} WHERE 1=0";
        using var rdr = await cmd.ExecuteReaderAsync(CommandBehavior.SchemaOnly, ct);
        var st = rdr.GetSchemaTable();
        // If the driver's schema table has no IsReadOnly column, the caller gets an empty set
        // instead of an error; names in the set compare case-insensitively.
        if (st == null || !st.Columns.Contains("IsReadOnly")) return ro;
        foreach (DataRow r in st.Rows)
        {
            // A DBNull or non-bool value counts as writable, so only an explicit true adds the
            // column.
            if (!(r["IsReadOnly"] is bool b && b)) continue;
            var cn = r["ColumnName"] as string;
            if (!string.IsNullOrEmpty(cn)) ro.Add(cn);
        }
        return ro;
    }

    // 单个命令内可合并的 UPDATE 语句数上限；默认逐条。
    protected virtual int MaxUpdateStatementsPerBatch(int paramsPerStatement) => 1;

    public virtual async Task TruncateAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
    {
        var dialect = GetDialect();
        using var conn = await OpenConnectionAsync(profile, ct);
        // A null transaction means the truncate runs outside any transaction.
        await ExecuteSqlAsync(conn, null, dialect.BuildTruncate(tableName), ct);
    }

    public virtual Task SyncIdentityAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// 计数 UPSERT：返回实际写入的行数。失败或不支持时返回 null；默认实现不支持计数（返回 null）。
    /// keyColumn：键列；useTempStaging：是否使用临时键缓存。
    /// </summary>
    public virtual Task<long?> BulkUpsertCountingAsync(ConnectionProfile profile, string tableName,
        string keyColumn, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows, bool useTempStaging = false, CancellationToken ct = default)
        => Task.FromResult<long?>(null);

    /// <summary>
    /// 列出目标端写入时会做的调整；默认空集合，由需要的 provider 覆写。
    /// </summary>
    public virtual Task<IReadOnlyList<string>> IdentityAdjustmentsAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// <summary>
    /// 列出目标端的提示信息；默认空集合，由需要的 provider 覆写。
    /// </summary>
    public virtual Task<IReadOnlyList<TargetNotice>> TargetNoticesAsync(ConnectionProfile profile, string tableName, string keyColumn, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<TargetNotice>>(Array.Empty<TargetNotice>());

    public virtual async Task ClearTablesAsync(ConnectionProfile profile, IReadOnlyList<string> childrenFirst,
        ISet<string> referenced, CancellationToken ct = default)
    {
        // 组内去重，顺序保持（子表在前）。
        childrenFirst = childrenFirst.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var dialect = GetDialect();
        using var conn = await OpenConnectionAsync(profile, ct);
        // Each DELETE is a separate command on one connection with no transaction, so a failure
        // partway leaves the earlier tables already emptied.
        foreach (var table in childrenFirst)
        {
            await ExecuteSqlAsync(conn, null, $"DELETE FROM {dialect.QuoteIdentifier(table)}", ct);
        }
    }

    private async Task ExecuteSqlAsync(DbConnection conn, DbTransaction? tx, string sql, CancellationToken ct)
    {
        using var cmd = CreateCommand(conn, sql, tx);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // 统一写路径：按方言参数上限分批，每批一个命令；返回总行数 = Σ 影响行数（sumScalar 时取每批单值结果）。
    protected async Task<long> WriteBatchedAsync(DbConnection conn, DbTransaction? tx, ISqlDialect dialect, string tableName,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows,
        Func<string, IReadOnlyList<string>, int, string> sqlBuilder, bool multiRow, CancellationToken ct, bool sumScalar = false)
    {
        long total = 0;
        // Example: with a limit of 2100 parameters and 8 columns, each batch holds 262 rows, so
        // 1000 rows go out as 262, 262, 262 and 214. The inner Max guards against zero columns,
        // and the outer Max keeps at least one row per batch when the columns exceed the limit.
        // When multiRow is false, each command carries one row.
        var perBatch = multiRow ? Math.Max(1, dialect.MaxParametersPerCommand / Math.Max(1, columns.Count)) : 1;
        for (int start = 0; start < rows.Count; start += perBatch)
        {
            var count = Math.Min(perBatch, rows.Count - start);
            // The builder gets the row count for this batch so its placeholders match. Parameters
            // are numbered row by row, then column by column, so the builder must number its
            // placeholders in that same order.
            string sql = sqlBuilder(tableName, columns, count);
            using var cmd = CreateCommand(conn, sql, tx);
            int p = 0;
            for (int r = start; r < start + count; r++)
            {
                foreach (var col in columns)
                {
                    // A column missing from the row leaves value null, and that null is passed to
                    // AddParam.
                    rows[r].TryGetValue(col, out var value);
                    AddParam(cmd, dialect.ParamName(p++), value);
                }
            }
            total += await ExecuteCommandAsync(cmd, sumScalar, ct).ConfigureAwait(false);
        }
        return total;
    }

    private static async Task<long> ExecuteCommandAsync(DbCommand cmd, bool scalar, CancellationToken ct)
    {
        if (scalar)
        {
            var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // A null or DBNull scalar counts as 0; any other value is converted with the invariant
            // culture.
            return result == null || result is DBNull ? 0 : Convert.ToInt64(result, CultureInfo.InvariantCulture);
        }
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one prepared SQL text repeatedly on a connection it owns. Each call binds values by
    /// position to parameter names 0..n-1.
    /// </summary>
    private sealed class RoutineCall : IRoutineCall, IAsyncDisposable
    {
        private DatabaseProviderBase provider;
        private DbConnection connection;
        private string sql7;
        private int parameterCount;

        public RoutineCall(DatabaseProviderBase provider, DbConnection connection, string sql, int parameterCount)
        {
            this.provider = provider;
            this.connection = connection;
            sql7 = sql;
            this.parameterCount = parameterCount;
        }

        public bool IsConnected => connection.State == ConnectionState.Open;

        public async Task ExecuteAsync(IReadOnlyList<object?> values, CancellationToken ct = default)
        {
            // A wrong value count is rejected before any command is created.
            if (values.Count != parameterCount)
                throw new ArgumentException(
                    $"{(global::Sql.StringTable.FetchString800())}{parameterCount}{(global::Sql.StringTable.FetchString801())}{values.Count}{(global::Sql.StringTable.FetchString802())}",
                    global::Sql.StringTable.StoredText570());
            // Each execution builds a fresh command with no transaction, so calls do not share
            // parameter state.
            using var cmd = provider.CreateCommand(connection, sql7, null);
            var dialect = provider.GetDialect();
            for (int i = 0; i < values.Count; i++)
                provider.AddParam(cmd, dialect.ParamName(i), values[i]);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposing closes the owned connection; after that, IsConnected reports false.
        /// </summary>
        public ValueTask DisposeAsync() => connection.DisposeAsync();
    }
}
