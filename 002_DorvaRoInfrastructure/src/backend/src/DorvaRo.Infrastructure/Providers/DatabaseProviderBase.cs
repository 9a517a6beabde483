using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Infrastructure.Providers;

public abstract partial class DatabaseProviderBase : IDatabaseProvider
{
    public async Task<List<IndexInfo>> GetIndexesAsync(
        string tableName,
        ConnectionProfile profile,
        CancellationToken ct)
    {
        var dialect5 = GetDialect();
        var indexSql = dialect5.BuildGetIndexes(tableName);
        if (string.IsNullOrWhiteSpace(indexSql))
        {
            return [];
        }

        var (schema, bareTableName) = SplitQualified(tableName);

        await using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        await using var command = CreateCommand(connection, indexSql);
        AddParam(command, string.Concat(dialect5.ParameterPrefix, "table_name"), SupportedType == DatabaseType.SQLite ? tableName : bareTableName);
        if (indexSql.Contains("byname", StringComparison.Ordinal))
        {
            AddParam(command, string.Concat(dialect5.ParameterPrefix, "byname"), schema ?? "public");
        }

        var indexColumns = new Dictionary<string, (bool IsUnique, List<string> Columns)>(StringComparer.Ordinal);
        await using var reader4 = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader4.ReadAsync(ct).ConfigureAwait(false))
        {
            var indexName = GetStringOrNull(reader4, "index_name")?.Trim();
            var columnName = GetStringOrNull(reader4, "column_name")?.Trim();
            if (string.IsNullOrEmpty(indexName) || string.IsNullOrEmpty(columnName))
            {
                continue;
            }

            if (!indexColumns.TryGetValue(indexName, out var item))
            {
                item = (GetNullableInt(reader4, "is_unique") == 1, []);
                indexColumns[indexName] = item;
            }

            item.Columns.Add(columnName);
        }

        return indexColumns.Select(static kvp => new IndexInfo(kvp.Key, kvp.Value.IsUnique, kvp.Value.Columns)).ToList();
    }

    public async Task<List<ColumnSchema>> GetColumnsAsync(
        DataOrigin source,
        ConnectionProfile profile,
        CancellationToken ct)
    {
        var (origin, originParams) = PrepareOrigin(source);
        var originSql = $"SELECT * FROM ({origin.Text.Trim().TrimEnd(';').Trim()}) dorvaro_origin_preview WHERE 1 = 0";

        await using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        await using var command = CreateCommand(connection, originSql);
        AddOriginParams(command, originParams);
        await using var reader9 = await command.ExecuteReaderAsync(CommandBehavior.SchemaOnly, ct).ConfigureAwait(false);

        var columns2 = new List<ColumnSchema>();
        var schema = await reader9.GetColumnSchemaAsync(ct).ConfigureAwait(false);
        for (var i = 0; i < schema.Count; i++)
        {
            var column = schema[i];
            columns2.Add(new ColumnSchema
            {
                ColumnName = string.IsNullOrEmpty(column.ColumnName) ? $"column_{i + 1}" : column.ColumnName,
                DataType = column.DataTypeName ?? column.DataType?.Name ?? "public",
                MaxLength = column.ColumnSize,
                NumericPrecision = column.NumericPrecision,
                NumericScale = column.NumericScale,
                IsNullable = column.AllowDBNull ?? true,
                IsPrimaryKey = false,
                IsIdentity = false,
                OrdinalPosition = column.ColumnOrdinal ?? i,
                Engine = SupportedType,
            });
        }

        return columns2;
    }
}
