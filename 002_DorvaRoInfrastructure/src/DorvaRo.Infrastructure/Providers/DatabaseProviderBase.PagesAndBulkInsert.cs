using System.Data.Common;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Infrastructure.Providers;

// What no piece held: two partial members' bodies, the upsert closure and the names the table listing reads.
public abstract partial class DatabaseProviderBase
{
    /// <summary>Reads the origin with one forward-only reader and hands it on in pages of <paramref name="pageSize"/> rows.</summary>
    public virtual async partial IAsyncEnumerable<List<IDictionary<string, object?>>> StreamPagesAsync(
        ConnectionProfile profile, DataOrigin source, int pageSize, string? whereClause,
        IReadOnlyList<string>? columns, CancellationToken ct)
    {
        var (origin, bind) = PrepareOrigin(source);
        using var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using var cmd = CreateCommand(conn, GetDialect().BuildSelectAll(origin, whereClause!, columns));
        AddOriginParams(cmd, bind);
        using var reader = await ExecuteRowsReaderAsync(cmd, ct).ConfigureAwait(false);
        var schema = new RowSchema(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList());
        var page = new List<IDictionary<string, object?>>(Math.Max(1, pageSize));
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var values = new object[reader.FieldCount];
            for (var i = 0; i < values.Length; i++) values[i] = ReadCell(reader, i)!;
            page.Add(new RowDictionary(schema, values)!);
            if (page.Count < pageSize) continue;
            yield return page;
            page = new List<IDictionary<string, object?>>(pageSize);
        }
        if (page.Count > 0) yield return page;
    }

    /// <summary>The duplicate-tolerant insert: one row a statement, outside a transaction, so a row the
    /// target refuses as a duplicate key is reported through <paramref name="onRowSkipped"/> and the rest go on.</summary>
    private async partial Task<long> BulkInsertCore(DbConnection conn, ISqlDialect dialect, string tableName,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows,
        Func<string, IReadOnlyList<string>, int, string> sqlBuilder, bool keepIdentity,
        Action<IDictionary<string, object?>, string>? onRowSkipped, CancellationToken ct)
    {
        var setIdentity = keepIdentity ? dialect.BuildSetIdentityInsert(tableName, true) : null;
        if (setIdentity is not null) await ExecuteSqlAsync(conn, null, setIdentity, ct).ConfigureAwait(false);
        long inserted = 0;
        var sql = sqlBuilder(tableName, columns, 1);
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            using var cmd = CreateCommand(conn, sql);
            for (var i = 0; i < columns.Count; i++)
                AddParam(cmd, dialect.ParamName(i), row.TryGetValue(columns[i], out var value) ? value : null);
            try
            {
                inserted += await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsUniqueViolation(ex))
            {
                onRowSkipped?.Invoke(row, ex.Message);
            }
        }
        if (setIdentity is not null)
            await ExecuteSqlAsync(conn, null, dialect.BuildSetIdentityInsert(tableName, false), ct).ConfigureAwait(false);
        return inserted;
    }

    /// <summary>The upsert statement builder that <c>BulkUpsertAsync</c> hands to the batch writer.</summary>
    private sealed class UpsertContext
    {
        public string keyColumn = string.Empty;
        public bool updateOnMatch;
        public ISqlDialect dialect = null!;

        public string BuildUpsertSql(string tableName, IReadOnlyList<string> columns, int rowCount)
            => dialect.BuildUpsert(tableName, columns, keyColumn, rowCount, updateOnMatch);
    }

    /// <summary>The column names of a dialect's table listing.</summary>
    private static class InformationSchemaColumns
    {
        public const string Schema = "TABLE_SCHEMA";
        public const string Name = "TABLE_NAME";
        public const string Type = "TABLE_TYPE";
    }

    /// <summary>The table types the listing reports: a base table, or a view under the names engines give it.</summary>
    private static class InformationSchemaValues
    {
        public const string TableTypeBase = "BASE TABLE";
        public const string TableTypeView = "VIEW";
        public const string TableTypeViewLabel = "V";
        public const string TableTypeViewAlt = "SYSTEM VIEW";
        public const string TableTypeViewAlt2 = "MATERIALIZED VIEW";
    }

    private static string? Normalize(string? name) => string.IsNullOrWhiteSpace(name) ? null : name!.Trim();
}
