/*
 * Writes one page of transformed rows into the destination table in one of two ways: row by row
 * with a postback delivered after each write, or as one bulk call chosen by the operation's sync
 * mode. Both paths sort rows by normalized key against keys loaded from the destination, and each
 * destination call runs through the owner's transient-fault retry. ApplyPageAsync packs per-page
 * state into a WriteRetryHost so that a retried attempt sees the same row lists. It also turns
 * staging off for the rest of the run when the destination refuses it. Counters, progress and
 * checkpoints go through the shared RunState.
 */
using System.Diagnostics;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Domain.Services;
using DorvaRo.Localization;
using Resources;

namespace DorvaRo.Application.Services;

public sealed partial class SyncService : ISyncService
{
    private sealed partial class SyncRun
    {
        /// <summary>
        /// Delivers one page row by row so each row can raise its postback, classifying every row
        /// as insert or update against the keys already present in the destination, and saves a
        /// checkpoint once the whole page has been written.
        /// </summary>
        internal async Task ProcessPageAsync(List<IDictionary<string, object?>> destRows, List<IDictionary<string, object?>> rows, int pageNumber)
        {
            PostbackOptions postback = RunState.Parent.operation.Postback;
            // The keys are loaded once per page, before any row is written, so every row is judged
            // against the destination as it stood at the start of the page.
            HashSet<string> existingKeys = await RunState.Parent.Owner.RunWithRetryAsync(
                ct => LoadExistingKeysAsync(dstProvider, dstProfile, destTable, destKey, destRows, ct),
                pageNumber,
                LocalizedStrings.GetStringEntry4421(),
                RunState.Parent.cancellationToken).ConfigureAwait(false);
            long lastReport = Stopwatch.GetTimestamp();

            for (int rowIndex = 0; rowIndex < destRows.Count; rowIndex++)
            {
                RunState.Parent.cancellationToken.ThrowIfCancellationRequested();
                IDictionary<string, object?> row = destRows[rowIndex];
                // A row without a usable key (null) is never found among the existing keys, so it
                // is treated as an insert.
                string? rowKey = GetNormalizedKey(row, destKey);
                bool exists = rowKey != null && existingKeys.Contains(rowKey);

                // A row whose case is switched off in the postback options is neither written nor
                // delivered; it is only counted as skipped.
                if (!(exists ? postback.OnUpdate : postback.OnInsert))
                {
                    skipped++;
                }
                else
                {
                    string action = exists ? LocalizedStrings.GetStringEntry4422() : LocalizedStrings.GetInsertedActionText();
                    // The sequence number is 1-based across the whole run: with 2,000 rows already
                    // processed, the fourth row of this page (index 3) gets 2,004.
                    DeliveryEnvelope envelope = BuildPostbackEnvelope(row, action, RunState.processed + rowIndex + 1L);
                    // Each row is written on its own so that its postback follows its own write.
                    // Duplicate-key skipping is off and no skip callback is passed, so a duplicate
                    // fails the write.
                    IReadOnlyList<IDictionary<string, object?>> one = new SingleItemList<IDictionary<string, object?>>(row);

                    await RunState.Parent.Owner.RunWithRetryAsync(
                        ct => exists
                            ? dstProvider.BulkUpdateAsync(dstProfile, destTable, destKey, destCols, one, ct)
                            : dstProvider.BulkInsertKeyedAsync(dstProfile, destTable, destKey, destCols, one, RunState.Parent.operation.KeepIdentity, false, null, ct),
                        pageNumber,
                        LocalizedStrings.GetStringEntry4423(),
                        RunState.Parent.cancellationToken).ConfigureAwait(false);

                    if (exists)
                    {
                        RunState.updated++;
                    }
                    else
                    {
                        RunState.inserted++;
                        if (rowKey != null)
                        {
                            // Adding the key after an insert makes a later row with the same key
                            // in this page an update rather than a second insert.
                            existingKeys.Add(rowKey);
                        }
                    }

                    // The source key is read from rows at the same index, so rows and destRows
                    // must line up one to one.
                    object? sourceKey = rows[rowIndex].TryGetValue(RunState.Parent.operation.KeyColumn!, out object? value) ? value : null;
                    await DeliverAsync(envelope, row, sourceKey, action, RunState.processed + rowIndex + 1L).ConfigureAwait(false);
                }

                // rowsInPage lets ReportProgress count the rows already handled in a page that is
                // not yet finished.
                RunState.rowsInPage = rowIndex + 1;
                if (Stopwatch.GetElapsedTime(lastReport) >= TimeSpan.FromSeconds(1L))
                {
                    lastReport = Stopwatch.GetTimestamp();
                    // The rate is rows per minute for this run only, because rows carried over
                    // from a resumed run are subtracted. The tiny floor avoids dividing by zero at
                    // the start. Example: 1,000 processed, 200 in the page, 0 resumed and 2
                    // minutes elapsed give 600.
                    double rate = (RunState.processed + RunState.rowsInPage - RunState.Parent.operation.ResumeProcessed)
                        / Math.Max(RunState.sw!.Elapsed.TotalMinutes, 1e-09);
                    RunState.ReportProgress(
                        SyncPhase.Processing,
                        Localizer.T(LocalizedStrings.GetRowsRateMessage(), rate.ToString(LocalizedStrings.GetFormatCulture()), postbacks.ToString(LocalizedStrings.GetFormatCulture())),
                        SyncProgressKind.Info);
                }
            }

            // Cleared so that progress stops adding this page's partial count on top of processed.
            RunState.rowsInPage = 0L;
            // The checkpoint stores the source key of the page's last row, and the processed count
            // it saves already includes the whole page. No checkpoint is saved when checkpoints
            // are off or that key is missing or null.
            if (RunState.checkpoints
                && rows[rows.Count - 1].TryGetValue(RunState.Parent.operation.KeyColumn!, out object? lastKey)
                && lastKey != null)
            {
                await RunState.Parent.Owner.SaveCheckpointAsync(
                    RunState.signature,
                    RunState.srcName,
                    RunState.dstName,
                    RunState.Parent.operation,
                    lastKey,
                    RunState.processed + rows.Count,
                    RunState.inserted,
                    RunState.updated,
                    runId,
                    LocalizedStrings.GetCheckpointLabel());
            }
        }

        /// <summary>
        /// Writes one page in a single bulk call for the configured mode. When temp staging is
        /// denied by the destination, staging is switched off for the rest of the run and the
        /// write is retried directly. Returns the written row count and the count of rows that
        /// already existed.
        /// </summary>
        internal async Task<(long, int)> ApplyPageAsync(int currentPage, List<IDictionary<string, object?>> destRows)
        {
            // The host carries the page's rows and per-attempt state into WriteAsync, which
            // RunWithRetryAsync may call more than once.
            var writer = new WriteRetryHost { Owner = this, DestRows = destRows, };
            long startTicks = Stopwatch.GetTimestamp();
            writer.existing = 0;
            // By default every row is a write candidate and none counts as existing; only
            // InsertNew narrows this below.
            writer.toInsert = writer.DestRows;

            if (RunState.Parent.operation.Mode == SyncMode.InsertNew)
            {
                HashSet<string> found = await RunState.Parent.Owner.RunWithRetryAsync(
                    ct => LoadExistingKeysAsync(dstProvider, dstProfile, destTable, destKey, destRows, ct),
                    currentPage,
                    LocalizedStrings.GetStringEntry4421(),
                    RunState.Parent.cancellationToken).ConfigureAwait(false);
                // Example: a page of 100 rows with 30 keys found leaves 70 rows to insert and sets
                // existing to 30. Rows without a usable key stay in the insert list.
                if (found.Count > 0)
                {
                    writer.toInsert = writer.DestRows.Where(row =>
                    {
                        string? key = GetNormalizedKey(row, destKey);
                        return key == null || !found.Contains(key);
                    }).ToList();
                    writer.existing = writer.DestRows.Count - writer.toInsert.Count;
                }
            }

            writer.resumeAt = 0;
            writer.writtenBefore = 0L;

            long written;
            try
            {
                written = await RunState.Parent.Owner.RunWithRetryAsync<long>(writer.WriteAsync, currentPage, LocalizedStrings.GetStringEntry4423(), RunState.Parent.cancellationToken).ConfigureAwait(false);
            }
            catch (TempStagingDeniedException ex)
            {
                // IsTransientException never treats TempStagingDeniedException as transient, so
                // the exception arrives here on its first occurrence. Clearing the run-wide flag
                // makes this write and all later pages go without staging, and the second attempt
                // is not caught again.
                useStaging = false;
                RunState.ReportProgress(
                    SyncPhase.Processing,
                    Localizer.T(LocalizedStrings.GetStringEntry4424(), ex.InnerException?.Message ?? ex.Message),
                    SyncProgressKind.Warning);
                written = await RunState.Parent.Owner.RunWithRetryAsync<long>(writer.WriteAsync, currentPage, LocalizedStrings.GetStringEntry4423(), RunState.Parent.cancellationToken).ConfigureAwait(false);
            }

            // Interlocked is used because write time is summed into a field shared by the whole
            // run.
            Interlocked.Add(ref RunState.writeTicks, Stopwatch.GetTimestamp() - startTicks);
            return (written, writer.existing);
        }

        /// <summary>Per-page write state shared by the retried bulk write attempts.</summary>
        internal sealed partial class WriteRetryHost
        {
            public SyncRun Owner = null!;
            public List<IDictionary<string, object?>> DestRows = null!;
            /// <summary>
            /// Index in the row list where the next attempt starts; 0 writes the whole list.
            /// </summary>
            public int resumeAt;
            public long writtenBefore;
            /// <summary>
            /// The rows InsertNew writes: DestRows without those already found in the destination.
            /// </summary>
            public List<IDictionary<string, object?>> toInsert = null!;
            /// <summary>
            /// Rows of the page that already existed in the destination, counted either by
            /// InsertNew filtering or by WriteCountingAsync.
            /// </summary>
            public int existing;

            /// <summary>The rows not yet written by an earlier, partially completed attempt.</summary>
            internal IReadOnlyList<IDictionary<string, object?>> RemainingRows(List<IDictionary<string, object?>> list)
            {
                if (resumeAt != 0)
                {
                    // GetRange copies the tail: with 100 rows and resumeAt 40, rows 40 to 99 (60
                    // rows) are returned.
                    return list.GetRange(resumeAt, list.Count - resumeAt);
                }
                return list;
            }

            /// <summary>Runs the bulk write that matches the operation's mode.</summary>
            internal Task<long> DispatchWriteAsync(CancellationToken cancellationToken)
            {
                Task<long> task;
                switch (Owner.RunState.Parent.operation.Mode)
                {
                    case SyncMode.InsertOnly:
                    case SyncMode.ForceLoad:
                        // The insert modes pass the duplicate-key setting and RecordDuplicateSkip,
                        // which counts and reports each skipped row.
                        task = Owner.dstProvider.BulkInsertKeyedAsync(Owner.dstProfile, Owner.destTable, Owner.destKey, Owner.destCols, RemainingRows(DestRows), Owner.RunState.Parent.operation.KeepIdentity, Owner.RunState.Parent.operation.SkipDuplicateKeyErrors, new Action<IDictionary<string, object?>, string>(Owner.RecordDuplicateSkip), cancellationToken);
                        break;
                    case SyncMode.InsertNew:
                        // InsertNew upserts only the rows not found in the destination, with
                        // staging taken from the run-wide flag that ApplyPageAsync may clear.
                        task = Owner.dstProvider.BulkUpsertAsync(Owner.dstProfile, Owner.destTable, Owner.destKey, Owner.destCols, RemainingRows(toInsert), false, Owner.RunState.Parent.operation.SkipDuplicateKeyErrors, new Action<IDictionary<string, object?>, string>(Owner.RecordDuplicateSkip), Owner.useStaging, cancellationToken);
                        break;
                    case SyncMode.Upsert:
                        task = WriteCountingAsync(cancellationToken);
                        break;
                    case SyncMode.UpdateOnly:
                        // UpdateOnly writes the whole page, not just the remaining rows.
                        task = Owner.dstProvider.BulkUpdateAsync(Owner.dstProfile, Owner.destTable, Owner.destKey, Owner.destCols, DestRows, cancellationToken);
                        break;
                    default:
                        // Any other mode, such as Postback, writes nothing here and reports 0
                        // rows.
                        task = Task.FromResult(0L);
                        break;
                }
                return task;
            }

            /// <summary>
            /// Upserts the page, preferring the provider's counting upsert; when it can't report
            /// how many rows were new, the existing keys are loaded to count them instead.
            /// </summary>
            internal async Task<long> WriteCountingAsync(CancellationToken cancellationToken)
            {
                // A null result means the provider cannot report how many rows it inserted.
                long? insertedCount = await Owner.dstProvider.BulkUpsertCountingAsync(Owner.dstProfile, Owner.destTable, Owner.destKey, Owner.destCols, DestRows, Owner.useStaging, cancellationToken).ConfigureAwait(false);
                if (insertedCount.HasValue)
                {
                    // Example: 100 rows with 25 reported as inserted give 75 existing, and the
                    // return value is the whole page size of 100.
                    existing = DestRows.Count - (int)insertedCount.GetValueOrDefault();
                    return DestRows.Count;
                }

                // The keys are loaded before the upsert so the count reflects the rows present
                // before this write; loaded afterwards, every row would count as existing.
                HashSet<string> found = await LoadExistingKeysAsync(Owner.dstProvider, Owner.dstProfile, Owner.destTable, Owner.destKey, DestRows, cancellationToken).ConfigureAwait(false);
                existing = DestRows.Count(row =>
                {
                    string? key = GetNormalizedKey(row, Owner.destKey);
                    return key != null && found.Contains(key);
                });
                // In this fallback the return value is the provider's own count, not the page
                // size.
                return await Owner.dstProvider.BulkUpsertAsync(Owner.dstProfile, Owner.destTable, Owner.destKey, Owner.destCols, DestRows, true, false, null, Owner.useStaging, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
