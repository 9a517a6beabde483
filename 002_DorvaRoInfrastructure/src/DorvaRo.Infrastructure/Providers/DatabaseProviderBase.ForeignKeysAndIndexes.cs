using System.Collections.Concurrent;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace DorvaRo.Infrastructure.Providers;

/// <summary>
/// Connection-centric base for database providers. Owns the low-level concerns shared by
/// every vendor, such as opening ADO.NET connections and creating commands.
/// </summary>
/// <seealso cref="IDatabaseProvider"/>
/// <seealso cref="ISqlDialect"/>
public abstract partial class DatabaseProviderBase : IDatabaseProvider
{
    #region method(GetForeignKeyColumnsAsync)

    /// <summary>
    ///   <para>
    /// Returns the set of column names that participate in a declared foreign key on
    /// <paramref name="tableName"/>, as reported by the dialect's foreign-key column query.
    /// </para>
    /// <para>
    /// Drivers without a FK SQL builder, or with no FK declared on the table, return an
    /// empty set; callers treat empty as "no constraint to enforce".
    /// </para>
    /// </summary>
    /// <param name="tableName">Target table, optionally schema-qualified.</param>
    /// <param name="profile">Active connection profile.</param>
    /// <param name="ct">Cancellation token for the round-trip.</param>
    /// <returns>
    ///   <para>The set of column names participating in a FK relationship; null or empty values are skipped.</para>
    /// </returns>
    public async Task<HashSet<string>> GetForeignKeyColumnsAsync(
        string tableName, ConnectionProfile profile,
        CancellationToken ct = default)
    {
        var fkCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dialect = GetDialect();
        var cols = dialect.BuildGetForeignKeyColumns(tableName);
        if (string.IsNullOrWhiteSpace(cols)) return fkCols;

        var (schema, simpleTable) = SplitQualified(tableName);

        try
        {
            using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
            using var command = CreateCommand(connection, cols, null);

            AddParam(command, dialect.ParameterPrefix + "tbl",
                SupportedType == DatabaseType.MySql ? tableName : simpleTable);

            if (cols.Contains(dialect.ParameterPrefix + "s"))
                AddParam(command, dialect.ParameterPrefix + "s", schema ?? "public");

            using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var ordinal = reader.GetOrdinal("pk_column");
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                if (reader.IsDBNull(ordinal)) continue;
                var tableCol = reader.GetValue(ordinal)?.ToString();
                if (!string.IsNullOrEmpty(tableCol)) fkCols.Add(tableCol.Trim());
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Introspection failures leave the set as collected so far; the FK guard then
            // treats this table as having no constraints to enforce.
        }

        return fkCols;
    }

    #endregion

    #region method(GetForeignKeyRefsAsync)

    /// <summary>
    /// Returns the outbound FK graph edges for <paramref name="tableName"/>: a list of tuples
    /// where the local table holds a column referencing another table's column.
    /// </summary>
    /// <param name="tableName">Target table, possibly schema-qualified.</param>
    /// <param name="profile">Connection profile selected by caller.</param>
    /// <param name="ct">Cancellation token for the round-trip.</param>
    /// <returns>
    /// Rows are <c>(TableCol, FKRefTable, FKRefCol)</c> — the local column name, the referenced
    /// table name, and the referenced column name in that order. Drivers that do not support FK
    /// introspection return an empty list; callers treat empty as "no FK data, skip multi-level".
    /// </returns>
    public async Task<List<ForeignKeyRef>> GetForeignKeyRefsAsync(
        string tableName, ConnectionProfile profile,
        CancellationToken ct = default)
    {
        var result = new List<ForeignKeyRef>();
        var dialect = GetDialect();
        var refs = dialect.BuildGetForeignKeyRefs(tableName);
        if (string.IsNullOrWhiteSpace(refs)) return result;

        var (schema, simpleTable) = SplitQualified(tableName);

        using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using var command    = CreateCommand(connection, refs, null);

        AddParam(command, dialect.ParameterPrefix + "tbl",
            SupportedType == DatabaseType.MySql ? tableName : simpleTable);

        if (refs.Contains(dialect.ParameterPrefix + "s"))
            AddParam(command, dialect.ParameterPrefix + "s", schema ?? "public");

        using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var tableCol = GetStringOrNull(reader, "pk_column")?.Trim();
            var refTable = GetStringOrNull(reader, "ref_table")?.Trim();
            var refCol   = GetStringOrNull(reader, "ref_column")?.Trim();
            if (string.IsNullOrEmpty(tableCol) || string.IsNullOrEmpty(refTable) || string.IsNullOrEmpty(refCol))
                continue;
            result.Add(new ForeignKeyRef(tableCol, refTable, refCol));
        }

        return result;
    }
    #endregion

    #region method(GetIndexesAsync)

    /// <summary>
    /// Enumerates every index defined on <paramref name="tableName"/>, grouping rows by
    /// index name and preserving column ordinal order within each group.
    /// </summary>
    /// <param name="tableName">Target table, possibly schema-qualified (<c>schema.table</c>).</param>
    /// <param name="profile">Connection profile selected by the caller.</param>
    /// <param name="ct">Cancellation token observed on every round-trip.</param>
    /// <returns>One <see cref="IndexInfo"/> per index name, or an empty list on drivers without index introspection.</returns>
    public async Task<List<IndexInfo>> GetIndexesAsync(
        string tableName, ConnectionProfile profile,
        CancellationToken ct = default)
    {
        var dialect = GetDialect();
        var sql     = dialect.BuildGetIndexes(tableName);
        if (string.IsNullOrWhiteSpace(sql)) return new List<IndexInfo>();

        var (schema, simpleTable) = SplitQualified(tableName);

        try
        {
            using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
            using var command    = CreateCommand(connection, sql, null);

            AddParam(command, dialect.ParameterPrefix + "tbl",
                SupportedType == DatabaseType.MySql ? tableName : simpleTable);

            if (sql.Contains(dialect.ParameterPrefix + "s"))
                AddParam(command, dialect.ParameterPrefix + "s", schema ?? "public");

            var grouped = new Dictionary<string, (bool IsUnique, List<string> Columns)>(StringComparer.OrdinalIgnoreCase);

            using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // index_name is the group key; an index row without a column name keeps the
            // entry with an empty column list.
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var name    = GetStringOrNull(reader, "index_name")?.Trim() ?? "";
                var colName = GetStringOrNull(reader, "index_column")?.Trim();
                var isUniqueRaw = GetStringOrNull(reader, "is_unique")?.Trim();
                var isUnique = string.Equals(isUniqueRaw, "y", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(isUniqueRaw, "true", StringComparison.OrdinalIgnoreCase);

                if (!grouped.TryGetValue(name, out var entry))
                {
                    entry = (isUnique, new List<string>());
                    grouped[name] = entry;
                }

                if (!string.IsNullOrEmpty(colName))
                    entry.Columns.Add(colName);
            }

            return grouped.Select(kvp => new IndexInfo(kvp.Key, kvp.Value.IsUnique, kvp.Value.Columns)).ToList();
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Callers treat empty as "no constraints".
        }

        return new List<IndexInfo>();
    }
    #endregion
}
