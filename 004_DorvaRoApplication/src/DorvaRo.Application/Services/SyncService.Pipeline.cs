/*
 * Supports a batched table sync with four concerns: resume checkpoints, destination checks,
 * identity alignment, and lookups of keys that already exist. WriteRetryHost adds up rows written
 * across retried partial writes in its resumeAt and writtenBefore fields. Failures while saving or
 * clearing a checkpoint are only logged. Catalog failures during identity or notice checks become
 * warnings or are skipped, so they never stop the run. The schema check is the only part that
 * throws to block a sync.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Domain.Services;
using DorvaRo.Localization;
using Microsoft.Extensions.Logging;
using Resources;

namespace DorvaRo.Application.Services;

public sealed partial class SyncService : ISyncService
{
    // ---- checkpoint -----------------------------------------------------

    private sealed partial class SyncRun
    {
    internal sealed partial class WriteRetryHost
    {
        /// <summary>
        /// Returns the running total: rows kept from earlier failed attempts plus this dispatch.
        /// For example, a partial failure with RowsDone 300 and Written 280 moves resumeAt forward
        /// by 300 and sets writtenBefore to 280. If the next call writes 500, it returns 780.
        /// </summary>
        internal async Task<long> WriteAsync(CancellationToken ct)
        {
            try
            {
                return writtenBefore + await DispatchWriteAsync(ct).ConfigureAwait(false);
            }
            catch (PartialWriteException ex)
            {
                // Lo ya escrito cuenta: el reintento sigue tras las filas confirmadas.
                resumeAt += ex.RowsDone;
                writtenBefore += ex.Written;
                // The error is rethrown after the offsets are updated, so the caller still sees
                // the failure while the next call resumes past the confirmed rows.
                throw;
            }
        }
    }
    }

    /// <summary>
    /// Uses CancellationToken.None so a cancelled run still clears its checkpoint. A store error is
    /// logged as a warning and never changes the sync result.
    /// </summary>
    private async Task ClearCheckpointAsync(string signature)
    {
        try
        {
            await _checkpoint.ClearAsync(signature, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, LocalizedStrings.agy());
        }
    }

    private async Task SaveCheckpointAsync(
        string signature, string srcName, string dstName, SyncOperation operation,
        object? lastKey, long processed, long inserted, long updated,
        string? runId, string? pendingOperation)
    {
        var encoded = SyncCheckpoint.Encode(lastKey);
        // No checkpoint is written for this batch when the last key has no encodable form.
        if (encoded is null) return;   // sin resume → nunca se reanuda

        try
        {
            // KeyKind and LastKey come from the tuple returned by Encode, and Mode is always
            // Batched. The save ignores cancellation and, like clearing, only logs on failure.
            await _checkpoint.SaveAsync(new SyncCheckpoint
            {
                Signature  = signature,
                SourceProfile = srcName,
                TargetProfile = dstName,
                SourceTable = operation.SourceTableName,
                DestTable   = operation.DestTableNameOrDefault,
                Mode        = CheckpointMode.Batched,
                KeyKind     = encoded.Value.Item1,
                LastKey     = encoded.Value.Item2,
                Processed   = processed,
                Inserted    = inserted,
                Updated     = updated,
                RunId       = runId,
                PendingOperation = pendingOperation,
                UpdatedUtc  = DateTime.UtcNow,
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, LocalizedStrings.aHD());
        }
    }

    // ========================================================================
    // Esquema
    // ========================================================================

    /// <summary>
    /// Verifica que la tabla de destino tenga la forma necesaria. En SQL/Oracle
    /// la tabla debe existir; en NoSQL basta con que el contenedor exista (las
    /// columnas no aplican).
    /// </summary>
    private async Task RunPipelineAsync(
        IDatabaseProvider provider, ConnectionProfile profile, string table,
        IReadOnlyList<ColumnSchema> destColumns, IReadOnlyList<ColumnSchema> srcColumns,
        string? keyColumn, CancellationToken ct)
    {
        // For MongoDb the container is assumed to exist without a round trip; other schemaless
        // providers are asked through TableExistsAsync.
        if (provider.IsSchemaless)
        {
            // NoSQL: el destino es un contenedor (colección/tabla), no un esquema rígido.
            var exists = provider.SupportedType == DatabaseType.MongoDb
                || await provider.TableExistsAsync(profile, table, ct).ConfigureAwait(false);
            if (!exists) throw new InvalidOperationException(Localizer.T(LocalizedStrings.agZ(), table));
            return;
        }

        // An empty column list is treated as a missing table. The thrown message carries a CREATE
        // TABLE script built from the source columns and key. When columns exist, the method
        // returns without comparing them.
        if (destColumns.Count == 0)
        {
            // No existe (o no se pudo leer): se ofrece crearla con tipos equivalentes.
            var ddl = provider.GetDialect().BuildCreateTable(table, srcColumns, keyColumn);
            throw new InvalidOperationException(Localizer.T(LocalizedStrings.agz(), table, ddl));
        }
    }

    /// <summary>
    /// Ajusta la identidad del destino cuando el proveedor reporta desfases,
    /// solo si la operación lo permite y, si se pide, tras confirmarlo.
    /// </summary>
    private async Task CountRowsAsync(
        IDatabaseProvider provider, ConnectionProfile profile, string table,
        SyncOperation operation, Action<SyncPhase, string, SyncProgressKind> report)
    {
        try
        {
            var adjustments = await provider
                .IdentityAdjustmentsAsync(profile, table, CancellationToken.None)
                .ConfigureAwait(false);
            if (adjustments.Count == 0) return;

            var message = string.Join(Environment.NewLine, adjustments);
            // Short-circuit rules: with AdvanceIdentity false the confirmation callback is never
            // invoked, and a null callback means apply without asking.
            var apply = operation.AdvanceIdentity
                        && (operation.ConfirmIdentityAdjust is null
                            || await operation.ConfirmIdentityAdjust(adjustments).ConfigureAwait(false));
            if (!apply)
            {
                // The warning lists every adjustment, one per line.
                report(SyncPhase.Connecting,
                       Localizer.T(LocalizedStrings.agX(), table, message), SyncProgressKind.Warning);
                return;                          // permite validar/cancelar sin reinyectar
            }

            await provider.SyncIdentityAsync(profile, table, CancellationToken.None)
                          .ConfigureAwait(false);
            report(SyncPhase.Connecting, Localizer.T(LocalizedStrings.agx(), table), SyncProgressKind.Info);
        }
        catch (Exception ex)
        {
            // No bloquea la migración cuando la base no expone ese catálogo.
            report(SyncPhase.Connecting, Localizer.T(LocalizedStrings.agY(), table, ex.Message), SyncProgressKind.Warning);
        }
    }

    // ---- identity / FK / lookup ----------------------------------------

    private static async Task<HashSet<string>> LoadExistingKeysAsync(
        IDatabaseProvider provider, ConnectionProfile profile, string table, string key,
        List<IDictionary<string, object?>> rows, CancellationToken ct)
    {
        var keyCols = KeyList.Split(key);
        // Rows whose key value is null are dropped before batching, so they never count as
        // existing.
        var keyRows = rows
            .Select(r => GetKeyValue(r, key))
            .Where(k => k is not null).ToList();

        // Presupuesto del lote: el límite del proveedor repartido entre las columnas de la clave.
        var set = new HashSet<string>(StringComparer.Ordinal);
        // The lookup limit is split across key columns. For example, a limit of 1000 with 3
        // columns gives 333 keys per query. Math.Max keeps at least 1 key per query when the
        // columns outnumber the limit.
        var budget = Math.Max(1, provider.KeyLookupBatch / keyCols.Count);

        for (int b = 0; b < keyRows.Count; b += budget)
        {
            // The final batch takes only what is left: 700 keys with a budget of 333 gives batches
            // of 333, 333 and 34.
            var batchKeys = keyRows.GetRange(b, Math.Min(budget, keyRows.Count - b));
            var hits      = await provider.FetchRowsByKeysAsync(profile, table, key, batchKeys, keyCols, ct)
                                          .ConfigureAwait(false);
            foreach (var h in hits)
            {
                // Normalized keys from the returned rows go into an ordinal set, so duplicates
                // collapse and a null key is skipped.
                var k = GetNormalizedKey(h, key);
                if (k is not null) set.Add(k);
            }
        }
        return set;
    }

    /// <summary>
    /// Informa los avisos del destino (NOT NULL, restricciones, identidad) que
    /// pueden afectar la escritura.
    /// </summary>
    private async Task VerifyKeyUniquenessAsync(
        IDatabaseProvider provider, ConnectionProfile profile, string table,
        string? keyColumn, Action<SyncPhase, string, SyncProgressKind> report)
    {
        IReadOnlyList<TargetNotice> notices;
        try
        {
            notices = await provider.TargetNoticesAsync(
                                        profile, table, keyColumn, CancellationToken.None)
                                    .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Un fallo del catálogo no bloquea la migración.
            return;
        }

        foreach (var n in notices)
        {
            // Unknown notice kinds get a generic message. TriggerGeneratorBehind falls back to
            // LocalizedStrings.h() when there is no Command.
            var text = n.Kind switch
            {
                TargetNoticeKind.ActiveTriggers =>
                    Localizer.T(LocalizedStrings.aHA(), table, n.Name),
                TargetNoticeKind.TriggerGeneratorBehind =>
                    Localizer.T(LocalizedStrings.aHa(), table, n.Name, n.Command ?? LocalizedStrings.h()),
                TargetNoticeKind.CompressedChunks =>
                    Localizer.T(LocalizedStrings.aHB(), table, n.Name),
                TargetNoticeKind.GeneratedAlways =>
                    Localizer.T(LocalizedStrings.aHb(), table, n.Name),
                _ =>
                    Localizer.T(LocalizedStrings.aHC(), table, n.Name),
            };
            // Every notice is reported as a warning in the Connecting phase, and none of them
            // stops the run.
            report(SyncPhase.Connecting, text, SyncProgressKind.Warning);
        }
    }
}
