/*
 * Updates existing rows by key inside one transaction. When the provider allows more than one
 * UPDATE per round trip, the work goes to UpsertBatchAsync. Otherwise it prepares one
 * parameterized UPDATE, binds each row's values into reused parameters and runs it once per row,
 * summing the affected counts. A failure rolls back and rethrows.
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
using Microsoft.Extensions.Logging;

namespace DorvaRo.Infrastructure.Providers;

public abstract partial class DatabaseProviderBase : IDatabaseProvider
{
    public virtual async partial Task<long> BulkUpdateAsync(ConnectionProfile profile, string tableName, string keyColumn,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, CancellationToken ct)
    {
        if (rows.Count == 0) return 0;
        var dialect = GetDialect();
        var nonKey = KeyList.NonKey(columns, keyColumn);
        if (nonKey.Count == 0) return 0;   // nothing to SET (all columns are part of the key)

        var keyCols = KeyList.Split(keyColumn);
        // 1 statement per row: batch several UPDATEs per round trip.
        int paramsPerStatement = nonKey.Count + keyCols.Count;
        // The cap is bounded by the row count, so a single row gives 1 and takes the per-row path
        // even when the provider permits larger batches.
        int perBatch = Math.Min(MaxUpdateStatementsPerBatch(paramsPerStatement), rows.Count);
        if (perBatch > 1)
            return await UpsertBatchAsync(profile, tableName, keyCols, nonKey, rows, perBatch, ct).ConfigureAwait(false);

        string sql = dialect.BuildUpdateByKey(tableName, nonKey, keyColumn);
        long count = 0;
        using var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = CreateCommand(conn, sql, tx);
            // Indices 0 to nonKey.Count-1 hold the SET columns and the rest hold the key columns,
            // matching the order the loops below bind them.
            var parameters = new DbParameter[nonKey.Count + keyCols.Count];
            for (int i = 0; i < parameters.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = ResolveParamName(cmd, dialect.ParamName(i));
                cmd.Parameters.Add(p);
                parameters[i] = p;
            }

            // Type the WHERE-key parameters that are bound from string values.
            var kAssignments = keyCols.Select((c, i) => (parameter: parameters[nonKey.Count + i], column: c))
                                      .Where(pc => rows.Any(r => r.TryGetValue(pc.column, out var v) && v is string))
                                      .Select(pc => (pc.parameter, pc.column)).ToList();
            // Only key columns that hold a string in at least one row are passed to the provider's
            // typing hook. The base hook does nothing.
            if (kAssignments.Count > 0)
                await TypeKeyParametersAsync(profile, DataOrigin.Table(tableName), kAssignments, ct).ConfigureAwait(false);

            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();
                for (int i = 0; i < nonKey.Count; i++)
                    SetValue(parameters[i], row.TryGetValue(nonKey[i], out var v) ? v : null);
                for (int i = 0; i < keyCols.Count; i++)
                    SetValue(parameters[nonKey.Count + i], row.TryGetValue(keyCols[i], out var v) ? v : null);
                // A key that matches no row adds 0, so the total can be below rows.Count.
                count += await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return count;
        }
        catch
        {
            // Rollback uses CancellationToken.None so it still runs after cancellation. Its own
            // errors are swallowed so the original exception is the one rethrown.
            try { await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } catch { /* best effort */ }
            throw;
        }
    }
}
