/*
 * Runs table maintenance against the database a connection profile points to: checking whether
 * tables can be created, emptying tables, computing a row count with a checksum, and reading the
 * newest row. Each method first asks the dialect from GetDialect for its SQL and returns null when
 * the dialect supplies none. Otherwise it opens its own connection and runs one command, or one
 * command per table when emptying.
 */
using System.Data.Common;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Infrastructure.Providers;

public abstract partial class DatabaseProviderBase : IDatabaseProvider
{
    public async Task<bool?> CanCreateTableAsync(
        ConnectionProfile profile,
        CancellationToken ct = default)
    {
        string? sql = GetDialect().BuildCanCreateTable();
        if (sql is null)
        {
            // A null result means the dialect has no such probe, so the answer is unknown rather
            // than false.
            return null;
        }

        using DbConnection connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using DbCommand command = CreateCommand(connection, sql);
        object? value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        if (value is null or DBNull)
        {
            return null;
        }

        // Only a scalar equal to 1 gives true; 0 or 2 gives false.
        return Convert.ToInt32(value) == 1;
    }

    public async Task TruncateTablesAsync(
        ConnectionProfile profile,
        IReadOnlyList<string> childrenFirst,
        ISet<string> referenced,
        CancellationToken ct = default)
    {
        using DbConnection connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        ISqlDialect dialect = GetDialect();
        // Tables are emptied one command at a time in list order, and a failing command stops the
        // loop with earlier tables already emptied.
        foreach (string table in childrenFirst)
        {
            // Tables in the referenced set get a fixed statement text plus the quoted name instead
            // of the dialect's truncate, and set membership follows the caller's set comparer.
            string sql = referenced.Contains(table)
                ? Sql.StringTable.StoredText399() + dialect.QuoteIdentifier(table)
                : dialect.BuildTruncate(table);
            using DbCommand command = CreateCommand(connection, sql);
            // A timeout of 0 removes the time limit, so emptying a large table is not cut off.
            command.CommandTimeout = 0;
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    public virtual async partial Task<(long, string)?> ChecksumAsync(
        ConnectionProfile profile,
        string tableName,
        IReadOnlyList<string> columns,
        CancellationToken ct = default)
    {
        string? sql = GetDialect().BuildChecksum(tableName, columns);
        if (sql is null)
        {
            return null;
        }

        using DbConnection connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using DbCommand command = CreateCommand(connection, sql);
        command.CommandTimeout = 0; // snapshot checksums can be slow on large tables
        using DbDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // An empty result is reported as null, the same as an unsupported dialect.
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        long count = Convert.ToInt64(reader.GetValue(0));
        // Column 0 holds the count and column 1 the checksum; a null checksum is replaced with a
        // fixed string, so the tuple never holds null.
        string checksum = reader.IsDBNull(1) ? Sql.StringTable.Text19() : reader.GetValue(1).ToString()!;
        return (count, checksum);
    }

    public async Task<object?[]?> GetNewestRowAsync(
        ConnectionProfile profile,
        string tableName,
        IReadOnlyList<(string Name, TypeCategory)> columns,
        CancellationToken ct = default)
    {
        string? sql = GetDialect().BuildFreshnessProbe(tableName, columns);
        if (sql is null)
        {
            return null;
        }

        using DbConnection connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using DbCommand command = CreateCommand(connection, sql);
        command.CommandTimeout = 0;
        using DbDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        // Only the first row is read, and DBNull becomes null, so a three-column probe returns
        // three entries with missing values as null.
        var values = new object?[reader.FieldCount];
        for (int i = 0; i < reader.FieldCount; i++)
        {
            values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
        }

        return values;
    }
}
