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
    public async Task<long> UpdateRowsAsync(ConnectionProfile profile, string tableName,
        IReadOnlyList<string> columns, string keyColumn, IReadOnlyList<IDictionary<string, object?>> rows, CancellationToken ct)
    {
        if (rows.Count == 0) return 0;
        var dialect = GetDialect();
        var nonKey = KeyList.NonKey(columns, keyColumn);
        if (nonKey.Count == 0) return 0;   // nothing to SET (all columns are part of the key)

        var keyCols = KeyList.Split(keyColumn);
        // 1 statement per row: batch several UPDATEs per round trip.
        int paramsPerStatement = nonKey.Count + keyCols.Count;
        int perBatch = Math.Min(MaxUpdateStatementsPerBatch(paramsPerStatement), rows.Count);
        if (perBatch > 1)
            return await UpsertBatchAsync(profile, tableName, keyCols, nonKey, rows, perBatch, ct).ConfigureAwait(false);

        string sql = dialect.BuildUpdateByKey(tableName, nonKey, keyColumn);
        long count = 0;
        await using var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = CreateCommand(conn, sql, tx);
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
            if (kAssignments.Count > 0)
                await TypeKeyParametersAsync(profile, DataOrigin.Table(tableName), kAssignments, ct).ConfigureAwait(false);

            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();
                for (int i = 0; i < nonKey.Count; i++)
                    SetValue(parameters[i], row.TryGetValue(nonKey[i], out var v) ? v : null);
                for (int i = 0; i < keyCols.Count; i++)
                    SetValue(parameters[nonKey.Count + i], row.TryGetValue(keyCols[i], out var v) ? v : null);
                count += await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return count;
        }
        catch
        {
            try { await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } catch { /* best effort */ }
            throw;
        }
    }

    async Task<long> UpsertBatchAsync(ConnectionProfile profile, string tableName,
        IReadOnlyList<string> keyCols, List<string> nonKey, IReadOnlyList<IDictionary<string, object?>> rows,
        int perBatch, CancellationToken ct)
    {
        var dialect = GetDialect();
        string sql = dialect.BuildUpdateByKeyBatch(tableName, nonKey, KeyList.Join(keyCols), perBatch);
        long count = 0;
        await using var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = CreateCommand(conn, sql, tx);
            var batchCols = dialect.DialectBatchColumns(nonKey.Concat(keyCols).ToList(), perBatch);
            var parameters = new DbParameter[batchCols.Count];
            for (int i = 0; i < parameters.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = ResolveParamName(cmd, dialect.ParamName(i));
                cmd.Parameters.Add(p);
                parameters[i] = p;
            }

            // WHERE/SET parameters bind target rows; type from target table columns
            // (dialect may add a leading column when ? is the first bindable side).
            int firstRealSlot = parameters.Length - (nonKey.Count + keyCols.Count);
            var origColumnNames = nonKey.Concat(keyCols).ToList();
            var kAssignments = origColumnNames
                .Select((c, i) => (parameter: parameters[firstRealSlot + i], column: c))
                .Where(pc => pc.parameter.DbType == DbType.Object)
                .ToList();
            if (kAssignments.Count > 0)
                await TypeKeyParametersAsync(profile,
                    DataOrigin.Table(dialect.DialectBatchOrigin(tableName, perBatch)),
                    kAssignments, ct).ConfigureAwait(false);

            for (int offset = 0; offset < rows.Count; offset += perBatch)
            {
                ct.ThrowIfCancellationRequested();
                int end = Math.Min(rows.Count, offset + perBatch);
                int g = 0;
                // Per-statement params first, then UPDATE columns.
                var lead = dialect.DialectBatchLeadingValues(tableName, perBatch);
                for (; g < lead.Count; g++)
                    SetValue(parameters[g], lead[g]);
                for (int r = offset; r < end; r++)
                {
                    var row = rows[r];
                    for (int i = 0; i < nonKey.Count; i++)
                        SetValue(parameters[g++], row.TryGetValue(nonKey[i], out var v) ? v : null);
                    for (int i = 0; i < keyCols.Count; i++)
                        SetValue(parameters[g++], row.TryGetValue(keyCols[i], out var v) ? v : null);
                }
                for (; g < parameters.Length; g++)  // NULL-pad the final partial statement
                    SetValue(parameters[g], null);
                count += await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return count;
        }
        catch
        {
            try { await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } catch { /* best effort */ }
            throw;
        }
    }
}
