/*
 * Applies edit statements and bulk inserts rows against the database described by a connection
 * profile. Each method opens its own connection and disposes it in a finally block.
 * ApplyEditsAsync runs every statement in one transaction and demands that each affects exactly
 * one row. BulkInsertAsync either hands off to BulkInsertCore with no transaction when duplicate
 * key errors are to be skipped, or writes batches inside a transaction, optionally wrapped by the
 * dialect's identity-insert statements.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Sql;

namespace DorvaRo.Infrastructure.Providers;

public abstract partial class DatabaseProviderBase
{
    public virtual async partial Task ApplyEditsAsync(ConnectionProfile profile, string tableName,
        IReadOnlyList<DataEditStatement> statements, CancellationToken ct)
    {
        // An empty list returns before any connection is opened.
        if (statements.Count == 0) return;
        var dialect = GetDialect();

        var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        DbTransaction? txn = null;
        try
        {
            txn = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            try
            {
                for (var i = 0; i < statements.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    using var cmd = CreateCommand(conn, statements[i].Sql, txn);

                    var stringParams = new List<(DbParameter Param, string Value)>();
                    foreach (var (paramName, value) in statements[i].Parameters)
                    {
                        // Binding names come from the dialect by position, not from the
                        // statement's own names; the command is new for each statement, so its
                        // first parameter gets ParamName(0).
                        AddParam(cmd, dialect.ParamName(cmd.Parameters.Count), value);
                        // Only string values are collected, each paired with the statement's
                        // parameter name, for the key-typing call below.
                        if (value is string) stringParams.Add((cmd.Parameters[^1], paramName));
                    }

                    if (stringParams.Count > 0)
                        await TypeKeyParametersAsync(profile, DataOrigin.Table(tableName), stringParams, ct).ConfigureAwait(false);

                    var affected = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    // Any count other than one, such as zero or two, throws a
                    // DBConcurrencyException carrying the statement index in Data. The catch below
                    // then rolls back, so no earlier statement stays applied.
                    if (affected != 1)
                    {
                        var ex = new DBConcurrencyException(
                            $"{statements[i].Preview}{StringTable.Text335()}{affected}{StringTable.Text244()}");
                        ex.Data[StringTable.StoredText397()] = i;
                        throw ex;
                    }
                }

                await txn.CommitAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // The rollback ignores ct so it still runs after cancellation. Its own errors are
                // swallowed so that the original exception is the one rethrown.
                try { await txn.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
                throw;
            }
        }
        finally
        {
            // txn stays null if BeginTransactionAsync threw.
            if (txn is not null) await txn.DisposeAsync();
            await conn.DisposeAsync();
        }
    }

    public virtual async partial Task<long> BulkInsertAsync(
        ConnectionProfile profile,
        string tableName,
        IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        bool keepIdentity,
        bool skipDuplicateKeyErrors,
        Action<IDictionary<string, object?>, string>? onRowSkipped,
        CancellationToken ct)
    {
        // Nothing to write, so no connection is opened.
        if (rows.Count == 0 || columns.Count == 0)
            return 0L;

        var dialect = GetDialect();
        Func<string, IReadOnlyList<string>, int, string> buildInsertSql =
            (table, cols, rowCount) => dialect.BuildInsert(table, cols, rowCount);

        var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        DbTransaction? txn = null;

        try
        {
            // This path runs without a transaction, so txn stays null and the finally block
            // disposes only the connection. The returned count comes from BulkInsertCore.
            if (skipDuplicateKeyErrors)
            {
                return await BulkInsertCore(
                    conn, dialect, tableName,
                    columns, rows,
                    buildInsertSql,
                    keepIdentity, onRowSkipped, ct).ConfigureAwait(false);
            }

            txn = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            try
            {
                // setIdentity is null when keepIdentity is false or when the dialect returns null.
                var setIdentity = keepIdentity ? dialect.BuildSetIdentityInsert(tableName, true) : null;
                if (setIdentity is not null) await ExecuteSqlAsync(conn, txn, setIdentity, ct).ConfigureAwait(false);

                await WriteBatchedAsync(
                    conn, txn, dialect, tableName,
                    columns, rows,
                    buildInsertSql,
                    dialect.SupportsMultiRowInsert,
                    ct).ConfigureAwait(false);

                // Identity insert is switched off only if it was switched on, and before the
                // commit.
                if (setIdentity is not null)
                    await ExecuteSqlAsync(conn, txn, dialect.BuildSetIdentityInsert(tableName, false), ct).ConfigureAwait(false);

                await txn.CommitAsync(ct).ConfigureAwait(false);
                // The result is the number of input rows, not a count reported by the database.
                return rows.Count;
            }
            catch
            {
                try { await txn.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
                throw;
            }
        }
        finally
        {
            if (txn is not null) await txn.DisposeAsync();
            await conn.DisposeAsync();
        }
    }
}
