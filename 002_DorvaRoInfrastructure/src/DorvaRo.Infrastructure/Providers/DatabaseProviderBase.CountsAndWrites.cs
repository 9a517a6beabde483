/*
 * Runs row counts, table creation, per-column totals and writes through the provider's connection,
 * command and dialect helpers. The count, create and totals methods each open their own connection
 * from the profile and dispose it when done. ExecuteWriteAsync instead borrows the caller's open
 * connection and transaction, so several writes can share one transaction.
 */
using System.Diagnostics;
using System.Globalization;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Infrastructure.Providers;

public abstract partial class DatabaseProviderBase : IDatabaseProvider
{
    /// <summary>Cuenta filas del origen.</summary>
    public async Task<long> CountRowsAsync(ConnectionProfile profile, DataOrigin source, string? whereClause = null, CancellationToken ct = default)
    {
        (DataOrigin origin, var @params) = PrepareOrigin(source);

        var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using (conn)
        {
            var cmd = CreateCommand(conn, GetDialect().BuildCount(origin, whereClause), null);
            using (cmd)
            {
                // The count SQL is built from the prepared origin, so its parameters must be
                // attached before execution.
                AddOriginParams(cmd, @params);
                var raw = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // A null scalar converts to 0, and numeric provider types are widened to long.
                return Convert.ToInt64(raw);
            }
        }
    }

    /// <summary>Crea la tabla espejo provider-agnostic a partir de la fila madre y su llave.</summary>
    public async Task CreateMirroredTableAsync(
        ConnectionProfile profile,
        string tableName,
        IReadOnlyList<ColumnSchema> columns,
        string keyColumn,
        CancellationToken ct = default)
    {
        // Building the SQL first means a dialect error is raised before any connection is opened.
        var sql = GetDialect().BuildCreateTable(tableName, columns, keyColumn);
        var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using (conn)
        {
            var cmd = CreateCommand(conn, sql, null);
            using (cmd)
            {
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Ejecuta la consulta de totales por columna y devuelve su primera fila.</summary>
    public virtual async partial Task<object?[]> ColumnTotalsAsync(
        ConnectionProfile profile,
        string tableName,
        IReadOnlyList<(string, TypeCategory)> columns,
        CancellationToken ct = default)
    {
        var totalsSql = GetDialect().BuildColumnTotals(tableName, columns);
        // A null from the dialect means there is no totals query. Callers get null here, just as
        // when the query returns no row.
        if (totalsSql is null)
        {
            return null;
        }

        var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using (conn)
        {
            var cmd = CreateCommand(conn, totalsSql, null);
            using (cmd)
            {
                // Zero disables the command timeout, so a totals pass over a large table is not
                // cut off.
                cmd.CommandTimeout = 0;
                var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                using (reader)
                {
                    var found = await reader.ReadAsync(ct).ConfigureAwait(false);
                    if (!found)
                    {
                        return null;
                    }

                    var values = new object[reader.FieldCount];
                    for (var i = 0; i < values.Length; i++)
                    {
                        // DBNull becomes null. For example, an aggregate over only null values
                        // reads as null, and the array keeps one slot per field in query order.
                        values[i] = reader.IsDBNull(i) ? null! : reader.GetValue(i);
                    }

                    return values;
                }
            }
        }
    }

    /// <summary>Ejecuta un comando ya parametrizado (scalar = conteo).</summary>
    private static async Task<long> ExecAsyncCore(System.Data.Common.DbCommand cmd, bool scalar, CancellationToken ct)
    {
        if (scalar)
        {
            var raw = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // The invariant culture keeps the conversion independent of the thread's locale.
            return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
        }

        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Ejecuta un comando no-query dentro de la partición activa.</summary>
    public async Task ExecuteWriteAsync(
        System.Data.Common.DbConnection conn,
        System.Data.Common.DbTransaction tx,
        string sql,
        CancellationToken ct = default)
    {
        // These asserts run only in Debug builds and are not checked in Release.
        Debug.Assert(conn is not null, "DatabaseProviderBase: la conexión no puede ser nula");
        Debug.Assert(tx is not null, "DatabaseProviderBase: DDL/escritura exigen la partición activa (Pilar 10)");
        // The command joins the caller's transaction. Only the command is disposed, so the
        // connection stays open for the caller.
        var cmd = CreateCommand(conn, sql, tx);
        using (cmd)
        {
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }
}
