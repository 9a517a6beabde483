/*
 * Finds the result columns of a query without fetching any rows. The query is wrapped as a
 * subquery with a filter that is never true and run in schema-only mode on a newly opened
 * connection, with the origin's parameters attached. Each reported column becomes a ColumnSchema
 * tagged with this provider's engine.
 */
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
    protected virtual async partial Task<List<ColumnSchema>> GetQueryColumnsAsync(
        ConnectionProfile profile,
        DataOrigin source,
        CancellationToken ct)
    {
        var (origin, originParams) = PrepareOrigin(source);
        // Trailing semicolons and whitespace are removed so the text fits inside the parentheses,
        // and WHERE 1 = 0 returns no rows while the column shape is still reported.
        var originSql = $"SELECT * FROM ({origin.Text.Trim().TrimEnd(';').Trim()}) dorvaro_origin_preview WHERE 1 = 0";

        using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using var command = CreateCommand(connection, originSql);
        AddOriginParams(command, originParams);
        using var reader9 = await command.ExecuteReaderAsync(CommandBehavior.SchemaOnly, ct).ConfigureAwait(false);

        var columns2 = new List<ColumnSchema>();
        var schema = await reader9.GetColumnSchemaAsync(ct).ConfigureAwait(false);
        for (var i = 0; i < schema.Count; i++)
        {
            var column = schema[i];
            // Columns without a name get 1-based names, so the third column becomes column_3. Key
            // and identity flags are always false here.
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
