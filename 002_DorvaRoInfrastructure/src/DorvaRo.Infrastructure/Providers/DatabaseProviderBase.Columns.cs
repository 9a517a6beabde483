/*
 * Reads rows by key values and reads column metadata, opening a fresh connection per call and
 * building SQL through the dialect from GetDialect. FetchRowsByKeysAsync binds every key, or every
 * part of a composite key, as a numbered parameter. It lets string-valued parameters be typed
 * against the table's key columns, then reads the rows. GetColumnsAsync sends query sources to
 * GetQueryColumnsAsync; for tables it runs the dialect's column SQL and maps each result row to a
 * ColumnSchema.
 */
using System.Data.Common;
using System.Linq;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using RowList = System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object?>>;

namespace DorvaRo.Infrastructure.Providers
{
    public abstract partial class DatabaseProviderBase : IDatabaseProvider
    {
        #region Foundational methods

        public virtual async partial Task<RowList> FetchRowsByKeysAsync(ConnectionProfile profile,
            string tableName, string keyColumn, IReadOnlyList<object?> keys, IReadOnlyList<string>? columns,
            CancellationToken ct)
        {
            // An empty key list returns an empty list without opening a connection.
            if (keys.Count == 0) return new RowList();
            var dialect = GetDialect();
            var sql = dialect.BuildSelectByKeys(tableName, keyColumn, keys.Count, columns);
            using var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
            using var cmd = CreateCommand(conn, sql);
            var keyParams = new List<(DbParameter Param, string Raw)>();
            // When keyColumn splits into more than one part, each entry of keys must be an object
            // array with one value per part, or the cast below throws.
            var compositeParts = KeyList.Split(keyColumn);
            for (var i = 0; i < keys.Count; i++)
            {
                var parts = compositeParts.Count > 1 ? (object[])keys[i] : new object[] { keys[i] };
                for (var j = 0; j < parts.Length; j++)
                {
                    // Parameters are numbered consecutively across keys, e.g. with a two-part key
                    // the second part (j=1) of the third key (i=2) gets index 2*2+1=5.
                    var p = AddParamAndGetLast(cmd, dialect.ParamName(i * parts.Length + j), parts[j]);
                    // Only string values are collected, each paired with the key column at the
                    // same position, so TypeKeyParametersAsync can adjust them.
                    if (parts[j] is string) keyParams.Add((p, compositeParts[j]));
                }
            }
            if (keyParams.Count > 0)
                await TypeKeyParametersAsync(profile, DataOrigin.Table(tableName), keyParams, ct).ConfigureAwait(false);
            return await ReadRowsAsync(cmd, ct).ConfigureAwait(false);
        }

        public virtual async partial Task<List<ColumnSchema>> GetColumnsAsync(ConnectionProfile profile, DataOrigin source,
                                                               CancellationToken ct)
        {
            if (source.IsQuery)
                return await GetQueryColumnsAsync(profile, source, ct).ConfigureAwait(false);
            var sourceText = source.Text;
            var dialect = GetDialect();
            var (schemaName, tableName) = SplitQualified(sourceText);
            var columnsSql = dialect.BuildGetColumns(sourceText);
            List<ColumnSchema> result = new List<ColumnSchema>();
            using var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
            using var cmd = CreateCommand(conn, columnsSql);
            // SQL Server receives the full qualified source text, while other engines receive only
            // the table part returned by SplitQualified.
            AddParam(cmd, dialect.ParameterPrefix + global::Sql.StringTable.StoredText400(),
                SupportedType == DatabaseType.SqlServer ? sourceText : tableName);
            // The second parameter is bound only when the dialect's SQL references it, and a
            // missing schema is sent as an empty string.
            if (columnsSql.Contains(global::Sql.StringTable.StoredText401()))
                AddParam(cmd, dialect.ParameterPrefix + global::Sql.StringTable.StoredText401(), schemaName ?? string.Empty);
            // The reader is not in a using statement, so the finally block below disposes it.
            var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            try
            {
                // DECLARED_TYPE and COLUMN_DEFAULT are optional result columns, checked once here
                // so the loop reads them only when present.
                System.Func<int, bool> predicate = (int i) => string.Equals(reader.GetName(i), "DECLARED_TYPE", StringComparison.OrdinalIgnoreCase);
                bool hasDeclaredType = Enumerable.Any(Enumerable.Range(0, reader.FieldCount), predicate);
                System.Func<int, bool> val = (int i) => string.Equals(reader.GetName(i), "COLUMN_DEFAULT", StringComparison.OrdinalIgnoreCase);
                bool hasDefaultValue = Enumerable.Any(Enumerable.Range(0, reader.FieldCount), val);
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    List<ColumnSchema> columns = result;
                    ColumnSchema item = new ColumnSchema
                    {
                        ColumnName = GetStringOrNull(reader, "COLUMN_NAME") ?? string.Empty,
                        DataType = GetStringOrNull(reader, "DATA_TYPE") ?? string.Empty,
                        DeclaredType = (hasDeclaredType ? GetStringOrNull(reader, "DECLARED_TYPE") : null),
                        MaxLength = GetNullableInt(reader, "MAX_LENGTH"),
                        NumericPrecision = GetNullableInt(reader, "NUMERIC_PRECISION"),
                        NumericScale = GetNullableInt(reader, "NUMERIC_SCALE"),
                        IsNullable = (GetNullableInt(reader, "IS_NULLABLE") ?? 1) == 1,
                        IsPrimaryKey = GetNullableInt(reader, "IS_PRIMARY_KEY") == 1,
                        IsIdentity = GetNullableInt(reader, "IS_IDENTITY") == 1
                    };
                    item.DefaultValue = hasDefaultValue ? GetStringOrNull(reader, "COLUMN_DEFAULT") : null;
                    // A null ordinal position becomes 0.
                    item.OrdinalPosition = GetNullableInt(reader, "ORDINAL_POSITION") ?? 0;
                    item.Engine = SupportedType;
                    columns.Add(item);
                }
                return result;
            }
            finally
            {
                // Disposal runs on success and also when reading, mapping or cancellation throws.
                if (reader != null)
                {
                    await reader.DisposeAsync();
                }
            }
        }

        #endregion
    }
}
