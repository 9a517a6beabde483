/*
 * Reads source rows in pages on the producer side of a sync run and writes each numbered page into
 * a channel. It also handles the follow-up steps for each page and record: counting finished page
 * writes, reporting the background row count once, and sending single postbacks. RunState holds
 * the shared counters and flags, sourceCount (negative while the count is unknown) and checkpoint
 * settings. The same class also keeps the inFlight queue, lastKey and the postbacks tally. The
 * channel is completed on every exit from ProduceAsync, so readers always see the end of data.
 */
using System.Diagnostics;
using System.Globalization;
using ApiCompatibility;
using DorvaRo.Application.Services.Postback;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using Microsoft.Extensions.Logging;

namespace DorvaRo.Application.Services;

public sealed partial class SyncService : ISyncService
{
    private sealed partial class SyncRun
    {
        internal async Task ProduceAsync()
        {
            // Copies the caller's cultures onto the thread running this method, so localized
            // strings and number formatting match the caller.
            CultureInfo.CurrentCulture = callerCulture;
            CultureInfo.CurrentUICulture = callerUiCulture;
            try
            {
                try
                {
                    var op = RunState.Parent.operation;
                    // The unordered stream numbers pages itself from 1 and has no keyset or retry;
                    // every page is written, however short.
                    if (op.StreamWithoutOrdering)
                    {
                        var pageNumber = 0;
                        await foreach (var rows in srcProvider.StreamPagesAsync(srcProfile, op.SourceOrigin, pageSize,
                                           op.EffectiveWhere, null, pipeCts.Token).ConfigureAwait(false))
                        {
                            await channel.Writer.WriteAsync((++pageNumber, rows), pipeCts.Token).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        var keyColumns = op.EffectiveKeyColumns;
                        // Keyset paging restarts after the saved resume key; null starts from the
                        // first row.
                        object?[]? afterKey = op.ResumeFromKey is { } resumeKey ? [resumeKey] : null;
                        var page = 0;
                        while (!pipeCts.IsCancellationRequested)
                        {
                            var p = ++page;
                            // The retry lambda captures this local instead of afterKey, so each
                            // attempt fetches the same page even though afterKey is reassigned
                            // later in the loop.
                            var keyForPage = afterKey;
                            var readStart = Stopwatch.GetTimestamp();
                            var rows = await RunState.Parent.Owner.RunWithRetryAsync(
                                token => srcProvider.FetchPageAsync(
                                    srcProfile, op.SourceOrigin, keyColumns, keyForPage, pageSize,
                                    op.EffectiveWhere, null, token),
                                p,
                                Resources.LocalizedStrings.GetStringEntry4421(),
                                pipeCts.Token).ConfigureAwait(false);
                            // Read time is counted in Stopwatch ticks and only on this keyed path.
                            RunState.readTicks += Stopwatch.GetTimestamp() - readStart;
                            // An empty page ends the loop without writing anything to the channel.
                            if (rows.Count == 0) break;
                            await channel.Writer.WriteAsync((p, rows), pipeCts.Token).ConfigureAwait(false);
                            if (rows.Count < pageSize) break; // short page: this was the last
                            // The next page starts after the key values of the last row. For
                            // example, with key columns [Id] and a last row Id of 200, the next
                            // fetch asks for rows after [200].
                            afterKey = [.. keyColumns.Select(column => rows[^1][column])];
                        }
                    }
                }
                catch (OperationCanceledException) when (pipeCts.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    // The error is stored and not rethrown, so the method still exits through the
                    // finally that completes the writer. Cancellation requested on the pipeline
                    // token is swallowed instead.
                    producerError = ex;
                }
            }
            finally { channel.Writer.TryComplete(); }
        }

        internal void OnCountCompleted()
        {
            // The method may be called many times, but it acts once and only after the count task
            // has finished.
            if (countSeen || !countTask.IsCompleted)
                return;

            countSeen = true;
            if (countTask.Status == TaskStatus.RanToCompletion)
            {
                RunState.sourceCount = countTask.Result;
            }
            else if (!countCts.IsCancellationRequested)
            {
                // A failure that was not caused by cancelling the count is logged, and sourceCount
                // keeps its earlier value.
                RunState.Parent.Owner._log.LogWarning(countTask.Exception?.GetBaseException(), "count probe failed");
            }

            var countDetail = RunState.sourceCount >= 0
                ? Localizer.T("execution.count_detail", [RunState.sourceCount.ToString(CultureInfo.InvariantCulture)])
                : Localizer.T("execution.count_unavailable");
            RunState.ReportProgress(SyncPhase.Counting, countDetail, SyncProgressKind.Info);
        }

        internal async Task DrainInFlightAsync()
        {
            // The oldest page is awaited before it is removed, so pages are counted in queue
            // order. If its task throws, the entry stays queued.
            var (pageNumber, pageRows, pageTask) = inFlight.Peek();
            var (affected, updatedRows) = await pageTask.ConfigureAwait(false);
            inFlight.Dequeue();

            var op = RunState.Parent.operation;
            if (op.Mode == SyncMode.Upsert)
            {
                // Upsert splits the page by updatedRows. For example, 500 rows with 120 updated
                // adds 380 inserted and 120 updated.
                RunState.inserted += pageRows.Count - updatedRows;
                RunState.updated += updatedRows;
            }
            else if (op.Mode is SyncMode.InsertOnly or SyncMode.InsertNew or SyncMode.ForceLoad)
            {
                RunState.inserted += affected;
            }
            else
            {
                RunState.updated += affected;
            }

            RunState.processed += pageRows.Count;
            // Telemetry gets only the rows of this run, not rows processed before a resume.
            RunState.telemetry.Progress(RunState.processed - op.ResumeProcessed);
            // If the last row lacks KeyColumn, lastKey is null and no checkpoint is saved for this
            // page.
            lastKey = pageRows[^1].TryGetValue(op.KeyColumn, out var key) ? key : null;

            var pageDetail = RunState.sourceCount >= 0
                ? Localizer.T(Resources.LocalizedStrings.aHQ(), [pageNumber, RunState.processed.ToString(CultureInfo.InvariantCulture), RunState.sourceCount.ToString(CultureInfo.InvariantCulture)])
                : Localizer.T(Resources.LocalizedStrings.aHp(), [pageNumber, RunState.processed.ToString(CultureInfo.InvariantCulture)]);
            RunState.ReportProgress(SyncPhase.Processing, pageDetail, SyncProgressKind.Info);

            if (RunState.checkpoints && lastKey is not null)
            {
                await RunState.Parent.Owner.SaveCheckpointAsync(
                    RunState.signature,
                    RunState.srcName,
                    RunState.dstName,
                    op,
                    lastKey,
                    RunState.processed,
                    RunState.inserted,
                    RunState.updated,
                    Resources.LocalizedStrings.h(),
                    Resources.LocalizedStrings.h());
            }
        }

        internal async Task DeliverAsync(
            DeliveryEnvelope envelope,
            IDictionary<string, object?> row,
            object? sourceKey,
            string operationName,
            long recordNumber)
        {
            var postbackOptions = RunState.Parent.operation.Postback;
            // The checkpoint is saved once before sending, with this record number and the
            // operation name. It is saved again after delivery with a different final argument.
            if (RunState.checkpoints && sourceKey is not null)
            {
                await RunState.Parent.Owner.SaveCheckpointAsync(
                    RunState.signature,
                    RunState.srcName,
                    RunState.dstName,
                    RunState.Parent.operation,
                    sourceKey,
                    recordNumber,
                    RunState.inserted,
                    RunState.updated,
                    runId,
                    operationName);
            }

            DeliveryResult result;
            // The timeout is passed to SendAsync and also applied through WaitAsync, so the wait
            // ends even if the send ignores the token.
            using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(postbackOptions.TimeoutSeconds)))
            {
                try
                {
                    var results = await postback.SendAsync(new SingleItemList<DeliveryEnvelope>(envelope), timeoutCts.Token)
                        .WaitAsync(timeoutCts.Token)
                        .ConfigureAwait(false);
                    result = results[0];
                }
                catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                {
                    // A timeout becomes an Unknown result instead of an exception. Cancellation
                    // from any other source still propagates.
                    result = DeliveryResult.Unknown(Resources.LocalizedStrings.bx());
                }
            }

            // Every status other than Confirmed is recorded as a failure, and the postback is
            // still counted.
            if (result.Status != DeliveryStatus.Confirmed)
                RecordPostbackFailure(row, operationName, envelope.DeliveryId, PostbackMessage.SafeReason(result), result.Status.ToString());

            postbacks++;

            if (RunState.checkpoints && sourceKey is not null)
            {
                await RunState.Parent.Owner.SaveCheckpointAsync(
                    RunState.signature,
                    RunState.srcName,
                    RunState.dstName,
                    RunState.Parent.operation,
                    sourceKey,
                    recordNumber,
                    RunState.inserted,
                    RunState.updated,
                    runId,
                    Resources.LocalizedStrings.h());
            }
        }
    }
}
