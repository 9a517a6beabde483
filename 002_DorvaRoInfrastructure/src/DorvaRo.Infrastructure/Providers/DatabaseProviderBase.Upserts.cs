using System.Data.Common;
using System.Text;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Sql;

namespace DorvaRo.Infrastructure.Providers;

public abstract partial class DatabaseProviderBase : IDatabaseProvider
{
    /// <summary>
    /// Updates <paramref name="rows"/> in <paramref name="tableName"/>, matching each row on
    /// <paramref name="keyCols"/> and setting the <paramref name="nonKey"/> columns.
    /// Up to <paramref name="perBatch"/> statements go into one command, and all batches run
    /// in a single transaction that is rolled back when any batch fails.
    /// </summary>
    /// <returns>Total number of rows affected across all batches.</returns>
    protected async Task<long> UpsertBatchAsync(
        ConnectionProfile profile,
        string tableName,
        IReadOnlyList<string> keyCols,
        List<string> nonKey,
        IReadOnlyList<IDictionary<string, object?>> rows,
        int perBatch,
        CancellationToken ct)
    {
        var dialect6 = GetDialect();
        var quotedTable = dialect6.QuoteIdentifier(tableName);
        var batchCount = nonKey.Count + keyCols.Count;
        long affectedRows = 0;

        using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            for (var batchStart = 0; batchStart < rows.Count; batchStart += perBatch)
            {
                ct.ThrowIfCancellationRequested();
                var take = Math.Min(perBatch, rows.Count - batchStart);
                var sb = new StringBuilder();
                using var command = CreateCommand(connection, string.Empty, transaction);

                // String-valued key parameters are typed against the target's key columns.
                var stringKeyParams = new List<(DbParameter, string)>();
                for (var rowIdx = 0; rowIdx < take; rowIdx++)
                {
                    var row = rows[batchStart + rowIdx];
                    var paramBase = rowIdx * batchCount;
                    sb.Append(StringTable.Text337()).Append(quotedTable).Append(StringTable.Text338());

                    for (var i = 0; i < nonKey.Count; i++)
                    {
                        if (i > 0) sb.Append(StringTable.Text331());
                        sb.Append(dialect6.QuoteIdentifier(nonKey[i])).Append(StringTable.Text329()).Append(dialect6.ParamName(paramBase + i));
                        var p = command.CreateParameter();
                        p.ParameterName = ResolveParamName(command, dialect6.ParamName(paramBase + i));
                        SetValue(p, row.TryGetValue(nonKey[i], out var val) ? val : null);
                        command.Parameters.Add(p);
                    }

                    sb.Append(StringTable.Text318());

                    for (var k = 0; k < keyCols.Count; k++)
                    {
                        if (k > 0) sb.Append(StringTable.Text326());
                        sb.Append(dialect6.QuoteIdentifier(keyCols[k])).Append(StringTable.Text329()).Append(dialect6.ParamName(paramBase + nonKey.Count + k));
                        var p = command.CreateParameter();
                        p.ParameterName = ResolveParamName(command, dialect6.ParamName(paramBase + nonKey.Count + k));
                        var keyValue = row.TryGetValue(keyCols[k], out var kv) ? kv : null;
                        SetValue(p, keyValue);
                        command.Parameters.Add(p);
                        if (keyValue is string)
                            stringKeyParams.Add((p, keyCols[k]));
                    }

                    sb.Append(StringTable.StoredText398());
                }

                command.CommandText = sb.ToString();
                if (stringKeyParams.Count > 0)
                    await TypeKeyParametersAsync(profile, DataOrigin.Table(tableName), stringKeyParams, ct).ConfigureAwait(false);

                affectedRows += await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await transaction.CommitAsync(ct).ConfigureAwait(false);
            return affectedRows;
        }
        catch
        {
            // The rollback is best-effort: the original failure is what the caller needs.
            try
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }

            throw;
        }
    }

    /// <summary>
    /// Upserts <paramref name="rows"/> into <paramref name="tableName"/> on <paramref name="keyColumn"/>.
    /// With <paramref name="skipDuplicateKeyErrors"/> set, rows go through the duplicate-tolerant
    /// insert path and skipped rows are reported through <paramref name="onRowSkipped"/>; otherwise
    /// all batches run in one transaction that is rolled back when any batch fails.
    /// </summary>
    /// <returns>Number of rows written.</returns>
    public virtual async partial Task<long> BulkUpsertAsync(
        ConnectionProfile profile,
        string tableName,
        string keyColumn,
        IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        bool updateOnMatch,
        bool skipDuplicateKeyErrors,
        Action<IDictionary<string, object?>, string>? onRowSkipped,
        bool useTempStaging,
        CancellationToken ct)
    {
        var context = new UpsertContext { keyColumn = keyColumn, updateOnMatch = updateOnMatch };
        if (rows.Count == 0 || columns.Count == 0)
            return 0;

        context.dialect = GetDialect();
        Func<string, IReadOnlyList<string>, int, string> keyResolver = context.BuildUpsertSql;

        using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);

        if (skipDuplicateKeyErrors)
            return await BulkInsertCore(connection, context.dialect, tableName, columns, rows, keyResolver, false, onRowSkipped, ct).ConfigureAwait(false);

        using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            await WriteBatchedAsync(connection, transaction, context.dialect, tableName, columns, rows, keyResolver, context.dialect.SupportsMultiRowUpsert, ct, false).ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            return rows.Count;
        }
        catch
        {
            try
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }

            throw;
        }
    }
}
