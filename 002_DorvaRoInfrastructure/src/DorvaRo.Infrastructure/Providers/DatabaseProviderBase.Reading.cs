/*
 * Reads metadata and data through an open connection, with SQL text supplied by the dialect from
 * GetDialect(). Each query method opens its own connection from the profile, builds a command with
 * CreateCommand and reads the results. Table listing maps rows to TableInfo, MaxAsync returns one
 * scalar, and ReadRowsAsync turns result rows into dictionaries. OpenRoutineCallAsync is the one
 * method that leaves its connection open, passing it to the returned call object.
 */
using System.Data.Common;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Sql;

namespace DorvaRo.Infrastructure.Providers;

public abstract partial class DatabaseProviderBase : IDatabaseProvider
{
    #region I/O & IDatabaseProvider


    /// <summary>
    /// Execute the dialect's table listing query and map each row to a table with its optional schema.
    /// </summary>
    protected async Task<List<TableInfo>> FetchTablesFromNameCommentQueryAsync(ConnectionProfile profile, CancellationToken ct)
    {
        var tables = new List<TableInfo>();
        using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using var command = CreateCommand(connection, GetDialect().BuildGetTables(), null);
        using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // The name column may hold null, in which case StringTable.Text19() is used; names
            // that end up blank are skipped below rather than added.
            var tableName = reader.GetValue(reader.GetOrdinal(StringTable.StoredText432()))?.ToString() ?? StringTable.Text19();
            var schemaOrdinal = reader.GetOrdinal(StringTable.StoredText422());
            // A DBNull or whitespace schema becomes null, so tables without a schema carry
            // SchemaName null rather than an empty string.
            var schemaName = reader.IsDBNull(schemaOrdinal) ? null : reader.GetValue(schemaOrdinal)?.ToString();
            if (!string.IsNullOrWhiteSpace(tableName))
                tables.Add(new TableInfo { TableName = tableName, SchemaName = string.IsNullOrWhiteSpace(schemaName) ? null : schemaName });
        }
        return tables;
    }

    /// <summary>
    /// Execute a scalar query to fetch MAX aggregate and return the raw value.
    /// </summary>
    public virtual async partial Task<object?> MaxAsync(
        ConnectionProfile profile,
        DataOrigin source,
        string column,
        string? whereClause,
        CancellationToken ct)
    {
        // PrepareOrigin returns the origin SQL and its parameters; they are bound by
        // AddOriginParams after the command exists, so placeholders inside the origin resolve.
        var (prepared, parameters) = PrepareOrigin(source);
        using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using var command = CreateCommand(connection, GetDialect().BuildMax(prepared, column, whereClause), null);
        AddOriginParams(command, parameters);
        var scalar = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // An empty source or all-null column yields DBNull from MAX, which is returned as null.
        return scalar is DBNull ? null : scalar;
    }

    /// <summary>
    /// Open a connection and prepare a call to the given routine on it.
    /// </summary>
    public virtual async partial Task<IRoutineCall> OpenRoutineCallAsync(ConnectionProfile profile, RoutineInfo routine, CancellationToken ct)
    {
        var sql = GetDialect().BuildRoutineCall(routine);
        // The connection is not disposed here; it is passed on with the routine's parameter count.
        var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        return new RoutineCall(this, connection, sql, routine.Parameters.Count);
    }

    /// <summary>
    /// Execute the command and read every result row into a dictionary sharing one column schema.
    /// </summary>
    protected async partial Task<List<IDictionary<string, object?>>> ReadRowsAsync(DbCommand cmd, CancellationToken ct)
    {
        var rows = new List<IDictionary<string, object?>>();
        using var reader = await ExecuteRowsReaderAsync(cmd, ct).ConfigureAwait(false);
        // Column names are read once and shared through a single RowSchema by every row
        // dictionary.
        var columnNames = new string[reader.FieldCount];
        for (var i = 0; i < reader.FieldCount; i++)
            columnNames[i] = reader.GetName(i);
        var schema = new RowSchema(columnNames);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Each row gets its own value array, sized to the schema, filled by ReadCell in column
            // order.
            var values = new object?[columnNames.Length];
            for (var i = 0; i < values.Length; i++)
                values[i] = ReadCell(reader, i);
            rows.Add(new RowDictionary(schema, values));
        }
        return rows;
    }

    #endregion
}
