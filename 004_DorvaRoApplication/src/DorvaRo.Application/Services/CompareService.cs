/*
 * Compares a table or query on one connection profile with one on another, by key, and reports
 * rows missing on either side and, optionally, rows whose mapped values differ. CompareAsync
 * validates the operation, resolves the profiles and providers, tests both connections, settles
 * the key and column mappings and counts rows. It then streams both sides through StreamPagesAsync
 * in keyset pages. A single numeric key on both sides is handled by merging two ordered streams,
 * and any other key is handled by first indexing the destination in a dictionary. Each row's
 * compared values are reduced by ValueHash to a 128-bit hash over text canonicalized by
 * NormalizeFor and NormalizeValue, and up to MaxSamples mismatching keys are refetched by
 * FindMismatchesAsync to list the differing columns; every outcome is returned as a CompareResult
 * and appended to the optional run history.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Domain.Observability;
using DorvaRo.Localization;
using ApiCompatibility;
using System.Collections.Frozen;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace DorvaRo.Application.Services;

public sealed partial class CompareService : ICompareService
{
    private readonly IProfileRepository _repo;
    private readonly IProviderFactory _factory;
    private readonly ILogger<CompareService> _log;
    /// <summary>
    /// Optional run history; when it is null, RecordCompareRunAsync returns without recording
    /// anything.
    /// </summary>
    private readonly ISyncHistory? _history;

    /// <summary>
    /// One reusable SHA-256 hasher per thread, created on first use by ValueHash. ValueHash never
    /// awaits, so each hash is finished and reset on the thread that started it.
    /// </summary>
    [ThreadStatic]
    private static IncrementalHash? t_sha;

    private const string DateFormat = "yyyy-MM-ddTHH:mm:ss.FFFFFF";

    public CompareService(IProfileRepository repo, IProviderFactory factory,
        ILogger<CompareService>? logger = null, ISyncHistory? history = null)
    {
        _repo = repo;
        _factory = factory;
        // A missing logger is replaced by the no-op logger, so logging calls never need a null
        // check.
        _log = logger ?? NullLogger<CompareService>.Instance;
        _history = history;
    }

    /// <summary>
    /// Runs the whole compare. Cancellation and any exception raised inside the try become a
    /// CompareResult with Success false instead of propagating. Progress, if given, receives a
    /// snapshot of every counter at each phase change and after each page.
    /// </summary>
    public async Task<CompareResult> CompareAsync(
        CompareOperation operation,
        IProgress<CompareProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The wall-clock start goes into the result, while the stopwatch measures the duration
        // used in the messages and the history record.
        var startTime = DateTime.UtcNow;
        var sw = Stopwatch.StartNew();
        // These counters are captured by the local functions below, so ReportPhase always reports
        // their current values.
        long sourceTotal = 0, destTotal = 0, indexed = 0, scanned = 0;
        long matched = 0, missingInDest = 0, missingInSource = 0, mismatched = 0;

        // These stay empty until both profiles load, so a run that fails earlier is recorded in
        // history without profile names.
        var srcName = "";
        var dstName = "";
        // Disposed in the finally block whatever the outcome.
        var telemetry = DorvaRoTelemetry.Start("compare")
            .BatchSize(operation.PageSize);

        void ReportPhase(ComparePhase phase, string? message, ComparePhaseKind kind = ComparePhaseKind.Info) =>
            progress?.Report(new CompareProgress
            {
                Phase = phase,
                Kind = kind,
                Message = message,
                SourceTotal = sourceTotal,
                DestinationTotal = destTotal,
                DestinationIndexed = indexed,
                SourceScanned = scanned,
                Matched = matched,
                MissingInDestination = missingInDest,
                MissingInSource = missingInSource,
                Mismatched = mismatched
            });

        // Page callback for the source stream. StreamPagesAsync calls it with each page's row
        // count before that page's rows are yielded, so progress runs one page ahead of the rows
        // being compared.
        void AddScanned(int count)
        {
            scanned += count;
            telemetry.Progress(scanned);
            ReportPhase(ComparePhase.ScanningSource, $"{Localizer.T(LK.Cmp_progress_scanningSource)} — {scanned.ToString(Invariant.N0)} / {sourceTotal.ToString(Invariant.N0)}");
        }

        // Page callback for the destination stream; destination pages feed progress only, not
        // telemetry.
        void AddIndexed(int count)
        {
            indexed += count;
            ReportPhase(ComparePhase.IndexingDestination, $"{Localizer.T(LK.Cmp_progress_indexingDestination)} — {indexed.ToString(Invariant.N0)} / {destTotal.ToString(Invariant.N0)}");
        }

        try
        {
            // Validation comes first so that a malformed operation fails before any repository or
            // database call.
            operation.Validate();
            _log.LogInformation("Comparing {SourceTable} with {DestTable}", operation.SourceTableName, operation.DestTableNameOrDefault);

            // A missing profile throws here, and the general catch turns that into a failed
            // result.
            var srcProfile = await _repo.GetByIdAsync(operation.SourceProfileId, cancellationToken)
                ?? throw new InvalidOperationException(Localizer.T(LK.Cmp_err_sourceProfileNotFound));
            var dstProfile = await _repo.GetByIdAsync(operation.TargetProfileId, cancellationToken)
                ?? throw new InvalidOperationException(Localizer.T(LK.Cmp_err_targetProfileNotFound));
            // The names are kept outside the try so the catch blocks can pass them to the history
            // record.
            srcName = srcProfile.Name;
            dstName = dstProfile.Name;
            telemetry.From(srcProfile.Type).To(dstProfile.Type)
                     .Names(srcProfile.Name, dstProfile.Name, operation.DestTableNameOrDefault);

            var srcProvider = _factory.GetProvider(srcProfile.Type);
            var dstProvider = _factory.GetProvider(dstProfile.Type);

            // Both connections are tested before any metadata is read, so an unreachable side
            // fails with a message naming its profile.
            ReportPhase(ComparePhase.Connecting, Localizer.T(LK.Cmp_progress_connecting, srcProfile.Name, dstProfile.Name));
            var srcTest = await srcProvider.TestConnectionAsync(srcProfile, cancellationToken);
            if (!srcTest.Success)
                throw new InvalidOperationException(Localizer.T(LK.Cmp_err_couldNotConnectSource, srcProfile.Name, srcTest.Error!));
            var dstTest = await dstProvider.TestConnectionAsync(dstProfile, cancellationToken);
            if (!dstTest.Success)
                throw new InvalidOperationException(Localizer.T(LK.Cmp_err_couldNotConnectDestination, dstProfile.Name, dstTest.Error!));

            // The column lists read below drive key validation, default mappings and the value
            // kinds.
            ReportPhase(ComparePhase.PreparingSchema, Localizer.T(LK.Cmp_progress_readingMetadata));

            var srcColumns = await srcProvider.GetColumnsAsync(srcProfile, operation.SourceOrigin, cancellationToken);
            // If there are no columns at all, or no column matching KeyColumn case-insensitively,
            // the compare stops before any rows are read.
            if (srcColumns.Count == 0)
                throw new InvalidOperationException(Localizer.T(LK.Cmp_err_noColumns, operation.SourceTableName));
            if (!srcColumns.Any(c => c.ColumnName.Equals(operation.KeyColumn, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(Localizer.T(LK.Cmp_err_keyColumnNotFound, operation.KeyColumn));

            var destTable = operation.DestTableNameOrDefault;
            var destOrigin = operation.DestOrigin;
            var dstColumns = await dstProvider.GetColumnsAsync(dstProfile, destOrigin, cancellationToken);
            if (dstColumns.Count == 0)
                throw new InvalidOperationException(Localizer.T(LK.Cmp_err_destinationTableNoColumns, destTable));

            // Only mappings marked as mapped count. When the operation supplies none of those,
            // default mappings are built from the two column lists and the two key names.
            var mappings = operation.ColumnMappings?.Where(m => m.IsMapped).ToList();
            if (mappings is null || mappings.Count == 0)
                mappings = ColumnMapping.BuildDefault(srcColumns.Select(c => c.ColumnName),
                    dstColumns.Select(c => c.ColumnName), operation.KeyColumn, operation.EffectiveDestKey)
                    .Where(m => m.IsMapped).ToList();
            if (mappings.Count == 0)
                throw new InvalidOperationException(Localizer.T(LK.Cmp_err_noMappedColumns));
            // The key mapping is the one flagged IsKey, or else the one whose source column is
            // KeyColumn. Without either of these, rows cannot be paired, and the method throws.
            var keyMapping = mappings.FirstOrDefault(m => m.IsKey)
                ?? mappings.FirstOrDefault(m => m.SourceColumn.Equals(operation.KeyColumn, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException(Localizer.T(LK.Cmp_err_keyNotInMappings, operation.KeyColumn, operation.EffectiveDestKey));

            // Translates a source key column to its mapped destination column. An unmapped key
            // column throws, because the destination key could not be named.
            string MapSourceToDest(string sourceColumn) =>
                mappings.FirstOrDefault(m => m.SourceColumn.Equals(sourceColumn, StringComparison.OrdinalIgnoreCase))?.DestColumn
                ?? throw new InvalidOperationException(Localizer.T(LK.Cmp_err_keyNotInMappings, sourceColumn, sourceColumn));

            // A key may span several columns: mappings flagged as key win; otherwise, when
            // the chosen key does not cover the source's primary key, the primary key is used.
            var srcKey = operation.KeyColumn;
            var destKeyStr = keyMapping.DestColumn;
            var compositeKey = CompositeKeyGuard.MarkedKeys(mappings)
                ?? (CompositeKeyGuard.MissingPkColumns(srcColumns, new SingleItemList<string>(srcKey)).Count > 0
                    ? CompositeKeyGuard.PrimaryKey(srcColumns)
                    : null);
            // With a composite key, both key strings become joined lists. Each source key column
            // is mapped to its destination name in the same order, so both sides page and pair on
            // matching column positions.
            if (compositeKey is not null)
            {
                srcKey = KeyList.Join(compositeKey);
                destKeyStr = KeyList.Join(compositeKey.Select(MapSourceToDest));
            }

            // Every destination key column must exist in the destination. The check after this
            // loop also rejects a key for which MissingPkColumns on the destination returns any
            // column, and its message names the destination's PrimaryKey columns.
            foreach (var destColumn in KeyList.Split(destKeyStr))
                if (!dstColumns.Any(c => c.ColumnName.Equals(destColumn, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(Localizer.T(LK.Cmp_err_destKeyColumnNotFound, destColumn));
            if (CompositeKeyGuard.MissingPkColumns(dstColumns, KeyList.Split(destKeyStr)).Count > 0)
                throw new InvalidOperationException(Localizer.T(LK.Cmp_err_destKeyNotPrimaryKey, destKeyStr, string.Join(", ", CompositeKeyGuard.PrimaryKey(dstColumns))));
            // The composite-key notice is only a progress message; paging and pairing already use
            // the joined key strings.
            if (KeyList.IsComposite(srcKey))
                ReportPhase(ComparePhase.PreparingSchema, Localizer.T(LK.Cmp_progress_compositeKey, destKeyStr));

            // The keyset pager cannot page past NULL key values, so both sides' keys are checked first.
            await KeysetNullGuard.EnsureNoNullKeysAsync(srcProvider, srcProfile, operation.SourceOrigin, operation.EffectiveWhere, srcColumns, KeyList.Split(srcKey), cancellationToken);
            // The destination is checked with no filter because its rows are always read
            // unfiltered in this method.
            await KeysetNullGuard.EnsureNoNullKeysAsync(dstProvider, dstProfile, destOrigin, null, dstColumns, KeyList.Split(destKeyStr), cancellationToken);

            // A value column is any mapping that is neither flagged as a key nor one of the source
            // key columns. Key columns are compared by pairing rows, not by hashing.
            bool IsNonKeyValueColumn(ColumnMapping m) => !m.IsKey && !KeyList.Contains(srcKey, m.SourceColumn);
            ValueKind GetValueKind(ColumnMapping m) => KindFor(FindColumn(srcColumns, m.SourceColumn), FindColumn(dstColumns, m.DestColumn));

            // Sorting by destination column fixes one order shared by valueMappings, valueKinds,
            // both hashes and the sample value arrays, which are all matched by index. Without
            // CompareValues the list is empty and only keys are read.
            var valueMappings = operation.CompareValues
                ? mappings.Where(IsNonKeyValueColumn).OrderBy(m => m.DestColumn, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<ColumnMapping>();
            var valueKinds = valueMappings.Select(GetValueKind).ToArray();

            // Each projection lists the key columns first and then the value columns, so each side
            // reads only what pairing and hashing need.
            var srcProjection = new List<string>(KeyList.Split(srcKey));
            srcProjection.AddRange(valueMappings.Select(m => m.SourceColumn));
            var dstProjection = new List<string>(KeyList.Split(destKeyStr));
            dstProjection.AddRange(valueMappings.Select(m => m.DestColumn));

            ReportPhase(ComparePhase.Counting, Localizer.T(LK.Cmp_progress_countingRows));
            // The source count honours the operation's filter, but the destination is counted
            // whole. Destination rows whose source rows are filtered out are therefore reported as
            // missing in source.
            sourceTotal = await srcProvider.CountAsync(srcProfile, operation.SourceOrigin, operation.EffectiveWhere, cancellationToken);
            destTotal = await dstProvider.CountAsync(dstProfile, destOrigin, null, cancellationToken);
            ReportPhase(ComparePhase.Counting, string.Concat(
                Localizer.T(LK.Cmp_progress_countingRowsDone, sourceTotal.ToString(Invariant.N0)),
                " — ",
                Localizer.T(LK.Cmp_progress_countingRowsSummary, destTotal.ToString(Invariant.N0))));

            // If both sides are empty, the run ends here as a success with zeroed counts. No key
            // files are created, because the writers are only made below.
            if (sourceTotal == 0 && destTotal == 0)
            {
                var halt = new CompareResult
                {
                    Success = true, StartTime = startTime, EndTime = DateTime.UtcNow,
                    Message = Localizer.T(LK.Cmp_msg_bothTablesEmpty)
                };
                ReportPhase(ComparePhase.Completed, halt.Message);
                await RecordCompareRunAsync(operation, srcName, dstName, halt, sw.Elapsed.TotalSeconds, false);
                return halt;
            }

            var missingDestSamples = new List<string>();
            var missingSourceSamples = new List<string>();
            // Each writer gets a path built from KeysFileBase plus a fixed suffix, or null when
            // KeysFileBase is null or empty; its WrittenPath later feeds the result.
            using var missingDestFile = new KeyLiteralWriter(operation.KeysFileBase is { Length: > 0 } mdb ? mdb + ".dest.json" : null);
            using var missingSourceFile = new KeyLiteralWriter(operation.KeysFileBase is { Length: > 0 } mfb ? mfb + ".source.json" : null);
            using var mismatchFile = new KeyLiteralWriter(operation.KeysFileBase is { Length: > 0 } mmb ? mmb + ".mismatch.json" : null);

            // Every missing key is counted and written to the key file, but only the first
            // MaxSamples keys go into the in-memory sample. A MaxSamples of 0 keeps no samples.
            void RecordMissingDest(string key)
            {
                missingInDest++;
                if (missingDestSamples.Count < operation.MaxSamples) missingDestSamples.Add(NormalizeKey(key));
                missingDestFile.WriteKey(NormalizeKey(key));
            }

            void RecordMissingSource(string key)
            {
                missingInSource++;
                if (missingSourceSamples.Count < operation.MaxSamples) missingSourceSamples.Add(NormalizeKey(key));
                missingSourceFile.WriteKey(NormalizeKey(key));
            }

            // sampleKeys holds native key values for the later fetch by key. sampleSrcValues maps
            // each normalized key to the source's canonical value texts, index-aligned with
            // valueMappings.
            var sampleKeys = new List<object>();
            var sampleSrcValues = new Dictionary<string, string[]>();

            // A row pair counts as matched unless the destination's value hash is known and
            // differs from the source row's; mismatches keep the source values as a sample.
            void CompareRow(IDictionary<string, object?> row, object? keyNative, string key, UInt128? destinationHash)
            {
                // Passing true makes ValueHash read source column names, while the destination
                // hash was computed with false over destination names in the same order. After
                // MaxSamples samples, mismatches are still counted and written to the file, but no
                // further values are kept.
                if (destinationHash.HasValue && ValueHash(row, valueMappings, valueKinds, true) != destinationHash.Value)
                {
                    mismatched++;
                    mismatchFile.WriteKey(NormalizeKey(key));
                    if (sampleKeys.Count >= operation.MaxSamples) return;
                    sampleKeys.Add(keyNative!);
                    var values = new string[valueMappings.Count];
                    for (var i = 0; i < valueMappings.Count; i++)
                        values[i] = NormalizeFor(row.TryGetValue(valueMappings[i].SourceColumn, out var v) ? v : null, valueKinds[i])!;
                    sampleSrcValues[key] = values;
                    return;
                }
                // With CompareValues off, destinationHash is null, so every paired row counts as
                // matched.
                matched++;
            }

            // Both streams are lazy, so no page is fetched until one of the branches below starts
            // enumerating it.
            var srcStream = StreamPagesAsync(srcProvider, srcProfile, operation.SourceOrigin, srcKey, operation.EffectiveWhere, srcProjection, operation.PageSize, AddScanned, cancellationToken);
            var dstStream = StreamPagesAsync(dstProvider, dstProfile, destOrigin, destKeyStr, null, dstProjection, operation.PageSize, AddIndexed, cancellationToken);

            // IsNumericKey looks up a single column by name, so the short-circuit only asks it
            // once the key is known not to be composite.
            if (!KeyList.IsComposite(srcKey) && IsNumericKey(srcColumns, srcKey) && IsNumericKey(dstColumns, destKeyStr))
            {
                // Single numeric key on both sides: the keyset pages come in key order, so the
                // two streams are merged side by side.
                await using var srcRows = srcStream.GetAsyncEnumerator(cancellationToken);
                await using var destRows = dstStream.GetAsyncEnumerator(cancellationToken);
                // Each enumerator is primed with one row before the loop, and the flags record
                // whether a side still has a current row.
                var hasSource = await srcRows.MoveNextAsync();
                var hasDest = await destRows.MoveNextAsync();
                // The loop runs while either side has rows; once one side ends, every remaining
                // row on the other side is reported missing. Example: source keys 1, 2, 4 and
                // destination keys 2, 3, 4 give 1 missing in destination, 2 compared, 3 missing in
                // source and 4 compared.
                while (hasSource | hasDest)
                {
                    var srcKeyNative = hasSource ? ValueOf(srcRows.Current, srcKey) : null;
                    var destKeyNative = hasDest ? ValueOf(destRows.Current, destKeyStr) : null;
                    // Keys are compared as decimals, so int, long and decimal keys of equal value
                    // pair up. An exhausted side sorts after the other: -1 when only the source
                    // remains, 1 when only the destination remains.
                    var order = hasSource
                        ? hasDest
                            ? Convert.ToDecimal(srcKeyNative, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(destKeyNative, CultureInfo.InvariantCulture))
                            : -1
                        : 1;
                    if (order < 0)
                    {
                        // A key that normalizes to null is skipped without being counted, but its
                        // stream still advances.
                        var key = NormalizeValue(srcKeyNative);
                        if (key is not null) RecordMissingDest(key);
                        hasSource = await srcRows.MoveNextAsync();
                    }
                    else if (order > 0)
                    {
                        var key = NormalizeValue(destKeyNative);
                        if (key is not null) RecordMissingSource(key);
                        hasDest = await destRows.MoveNextAsync();
                    }
                    else
                    {
                        // On equal keys, the destination hash is taken from the current
                        // destination row, and then both sides advance together.
                        var key = NormalizeValue(srcKeyNative);
                        if (key is not null)
                            CompareRow(srcRows.Current, srcKeyNative, key,
                                operation.CompareValues ? ValueHash(destRows.Current, valueMappings, valueKinds, false) : null);
                        hasSource = await srcRows.MoveNextAsync();
                        hasDest = await destRows.MoveNextAsync();
                    }
                }
            }
            else
            {
                // The destination's keys (and value hashes) are indexed first, then the source
                // is checked against them; destination keys never seen are missing in source.
                var destHashes = new Dictionary<string, UInt128?>();
                // The whole destination is indexed in memory. A duplicate normalized key
                // overwrites the earlier entry, so the last such row's hash is kept.
                await foreach (var destRow in dstStream.WithCancellation(cancellationToken))
                {
                    var normalizedKey = SyncService.GetNormalizedKey(destRow, destKeyStr);
                    if (normalizedKey is not null)
                        destHashes[normalizedKey] = operation.CompareValues ? ValueHash(destRow, valueMappings, valueKinds, false) : null;
                }
                // This set starts as every destination key. Each source hit removes one key, and
                // the keys left at the end are missing in source.
                var unmatchedDest = new HashSet<string>(destHashes.Keys);
                await foreach (var srcRow in srcStream.WithCancellation(cancellationToken))
                {
                    // The native key is kept for the later fetch by key, and the normalized key is
                    // used for lookups and output.
                    var srcKeyNative = SyncService.GetKeyValue(srcRow, srcKey);
                    var normalizedKey = SyncService.GetNormalizedKey(srcRow, srcKey);
                    // Source rows whose key normalizes to null are skipped and counted nowhere.
                    if (normalizedKey is null) continue;
                    if (!destHashes.TryGetValue(normalizedKey, out var hash))
                    {
                        RecordMissingDest(normalizedKey);
                    }
                    else
                    {
                        unmatchedDest.Remove(normalizedKey);
                        CompareRow(srcRow, srcKeyNative, normalizedKey, hash);
                    }
                }
                foreach (var key in unmatchedDest) RecordMissingSource(key);
            }

            // The writers are disposed here, before the using scope ends, so the key files are
            // closed before the mismatch fetch and before the result reads WrittenPath.
            missingDestFile.Dispose();
            missingSourceFile.Dispose();
            mismatchFile.Dispose();

            List<RowMismatch>? mismatchSamples;
            // Only the sampled keys are refetched. With no samples, or with CompareValues off, the
            // sample list is empty.
            if (operation.CompareValues && sampleKeys.Count > 0)
                mismatchSamples = await FindMismatchesAsync(dstProvider, dstProfile, destOrigin, destKeyStr, dstProjection,
                    valueMappings, valueKinds, sampleKeys, sampleSrcValues, operation.PageSize, cancellationToken);
            else
                mismatchSamples = [];

            sw.Stop();
            // The base message carries the duration and the row counts, and the value suffix is
            // added only when values were compared.
            var message = Localizer.T(LK.Cmp_msg_completed, sw.Elapsed.TotalSeconds.ToString(Invariant.F2), matched.ToString(Invariant.N0), missingInDest.ToString(Invariant.N0), missingInSource.ToString(Invariant.N0));
            if (operation.CompareValues)
                message += Localizer.T(LK.Cmp_msg_completedValueSuffix, mismatched.ToString(Invariant.N0));
            _log.LogInformation("Compare completed: {Matched} matched, {MissingInDestination} missing in destination, {MissingInSource} missing in source, {Mismatched} mismatched in {Seconds} s",
                matched, missingInDest, missingInSource, mismatched, sw.Elapsed.TotalSeconds);
            ReportPhase(ComparePhase.Completed, message);

            // The result carries every counter, the capped samples and the key file paths. The
            // value-compare count is zero when values were not compared.
            var result = new CompareResult
            {
                Success = true, SourceTotal = sourceTotal, DestinationTotal = destTotal,
                MatchedCount = matched, MissingInDestinationCount = missingInDest, MissingInSourceCount = missingInSource,
                MismatchedCount = mismatched, MissingInDestinationSample = missingDestSamples,
                MissingInSourceSample = missingSourceSamples, MismatchSample = mismatchSamples,
                MissingInDestinationFile = missingDestFile.WrittenPath, MissingInSourceFile = missingSourceFile.WrittenPath,
                MismatchedFile = mismatchFile.WrittenPath,
                StartTime = startTime, EndTime = DateTime.UtcNow, Message = message
            };
            // Per-outcome counts go to telemetry only on success; the cancel and error paths
            // report just the scanned count.
            telemetry.Outcome("matched", matched)
                     .Outcome("missing_in_destination", missingInDest)
                     .Outcome("missing_in_source", missingInSource)
                     .Outcome("mismatched", mismatched)
                     .Succeeded(scanned);
            await RecordCompareRunAsync(operation, srcName, dstName, result, sw.Elapsed.TotalSeconds, false);
            return result;
        }
        catch (OperationCanceledException)
        {
            // This catch precedes the general one, so cancellation ends as a warning, a Cancelled
            // phase and a history record flagged as cancelled. The result keeps only the totals,
            // not the partial counters.
            _log.LogWarning("Compare canceled after indexing {Indexed} and scanning {Scanned} rows", indexed, scanned);
            telemetry.WasCancelled(scanned);
            ReportPhase(ComparePhase.Cancelled, Localizer.T(LK.Cmp_msg_compareCanceled), ComparePhaseKind.Warning);
            var halt = new CompareResult { Success = false, SourceTotal = sourceTotal, DestinationTotal = destTotal, StartTime = startTime, EndTime = DateTime.UtcNow, Message = Localizer.T(LK.Cmp_msg_compareCanceled) };
            await RecordCompareRunAsync(operation, srcName, dstName, halt, sw.Elapsed.TotalSeconds, cancelled: true);
            return halt;
        }
        catch (Exception ex)
        {
            // Any other exception, including the validation, lookup and connection failures thrown
            // above, becomes a failed result that carries the exception and uses its message.
            _log.LogError(ex, "Error while comparing {SourceTable} with {DestTable}", operation.SourceTableName, operation.DestTableNameOrDefault);
            telemetry.Failed(scanned, ex);
            ReportPhase(ComparePhase.Error, Localizer.T(LK.Cmp_msg_errorException, ex.Message), ComparePhaseKind.Error);
            var err = new CompareResult { Success = false, SourceTotal = sourceTotal, DestinationTotal = destTotal, Exception = ex, StartTime = startTime, EndTime = DateTime.UtcNow, Message = ex.Message };
            await RecordCompareRunAsync(operation, srcName, dstName, err, sw.Elapsed.TotalSeconds, false);
            return err;
        }
        finally
        {
            telemetry.Dispose();
        }
    }

    // Fetches the destination rows of the sampled mismatching keys and lists the differing
    // values. A query origin cannot be fetched by key, so it is streamed page by page instead.
    private static async Task<List<RowMismatch>> FindMismatchesAsync(
        IDatabaseProvider dstProvider, ConnectionProfile dstProfile, DataOrigin destOrigin, string destKey,
        List<string> destProjection, List<ColumnMapping> valueMappings, ValueKind[] valueKinds,
        List<object> sampleKeys, Dictionary<string, string[]> sampleSrcValues, int pageSize, CancellationToken ct)
    {
        var samples = new List<RowMismatch>();

        // Each fetched destination row is looked up by its normalized key in sampleSrcValues and
        // compared column by column with the stored source texts. Rows outside the sample, and
        // rows with no differing value, add nothing.
        void CheckRow(IDictionary<string, object?> destRow)
        {
            var key = SyncService.GetNormalizedKey(destRow, destKey);
            if (key is null || !sampleSrcValues.TryGetValue(key, out var srcValues)) return;
            var diffs = new List<ColumnMismatch>();
            for (var i = 0; i < valueMappings.Count; i++)
            {
                var m = valueMappings[i];
                var destVal = NormalizeFor(destRow.TryGetValue(m.DestColumn, out var v) ? v : null, valueKinds[i]);
                if (srcValues[i] != destVal)
                    diffs.Add(new ColumnMismatch(m.DestColumn, srcValues[i], destVal));
            }
            if (diffs.Count > 0) samples.Add(new RowMismatch(NormalizeKey(key), diffs));
        }

        // For a query origin, every destination row is streamed and checked against the samples,
        // so the whole result is read to find at most MaxSamples rows.
        if (destOrigin.IsQuery)
        {
            await foreach (var destRow in StreamPagesAsync(dstProvider, dstProfile, destOrigin, destKey, null, destProjection, pageSize, _ => { }, ct).WithCancellation(ct))
                CheckRow(destRow);
            return samples;
        }

        // Example: 1,200 sample keys are fetched in three batches of 500, 500 and 200, at offsets
        // 0, 500 and 1,000.
        for (var offset = 0; offset < sampleKeys.Count; offset += SampleKeyBatch)
        {
            // Cancellation is checked before each batch, in addition to whatever the provider call
            // does with the token.
            ct.ThrowIfCancellationRequested();
            var batch = sampleKeys.Skip(offset).Take(SampleKeyBatch).ToList();
            foreach (var destRow in await dstProvider.FetchRowsByKeysAsync(dstProfile, destOrigin.Text, destKey, batch, destProjection, ct).ConfigureAwait(false))
                CheckRow(destRow);
        }
        return samples;
    }

    // Keyset paging over one side: each page continues after the last row's key value and
    // the stream ends on an empty or short page, or when the last key is NULL.
    private static async IAsyncEnumerable<IDictionary<string, object?>> StreamPagesAsync(
        IDatabaseProvider provider, ConnectionProfile profile, DataOrigin origin, string key, string? where,
        IReadOnlyList<string> projection, int pageSize, Action<int> onPage,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var keyColumns = KeyList.Split(key);
        // A null cursor asks for the first page. After that it holds the last row's key value as
        // read by GetKeyValue.
        object? cursor = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            List<IDictionary<string, object?>> page;
            // With more than one key column, the list overload is used and the cursor is cast to
            // object[]; a single key uses the overload that takes the column name.
            if (keyColumns.Count > 1)
                page = await provider.FetchPageAsync(profile, origin, keyColumns, (object[]?)cursor, pageSize, where, projection, ct);
            else
                page = await provider.FetchPageAsync(profile, origin, key, cursor, pageSize, where, projection, ct);
            if (page.Count == 0) yield break;
            // The page callback runs before the page's rows are handed on.
            onPage(page.Count);
            foreach (var row in page)
                yield return row;
            cursor = SyncService.GetKeyValue(page[page.Count - 1], key);
            // Example: with a pageSize of 1,000, a full page of 1,000 rows asks for another page,
            // while a page of 400 ends the stream without another round trip.
            if (page.Count < pageSize || cursor is null) yield break;
        }
    }

    private static string NormalizeKey(string key) => SqlKeyLiteral.Tuplify(key);

    /// <summary>
    /// A column missing from the row reads as null.
    /// </summary>
    private static object? ValueOf(IDictionary<string, object?> row, string column)
        => row.TryGetValue(column, out var value) ? value : null;

    // The space a value pair is compared in: numeric when either side is numeric-like,
    // temporal when either side is temporal, plain otherwise. Text values are canonicalized
    // in that space, so a text rendering of a number or date compares by value.
    public enum ValueKind { Plain, Numeric, Temporal }

    /// <summary>
    /// Numeric is checked first, so a numeric column on one side and a date column on the other
    /// compare as numeric. Example: an Int32 source column mapped to a destination column of any
    /// other category gets Numeric, and destination text is then parsed as a decimal.
    /// </summary>
    public static ValueKind KindFor(ColumnSchema? source, ColumnSchema? destination)
    {
        var src = CategoryOf(source);
        var dst = CategoryOf(destination);
        if (IsNumericLike(src) || IsNumericLike(dst)) return ValueKind.Numeric;
        return IsTemporalCategory(src) || IsTemporalCategory(dst) ? ValueKind.Temporal : ValueKind.Plain;
    }

    /// <summary>
    /// A column absent from the schema is Unknown, which yields Plain unless the other side decides
    /// the kind.
    /// </summary>
    internal static TypeCategory CategoryOf(ColumnSchema? column) => column is null ? TypeCategory.Unknown : ColumnType.Categorize(column);
    internal static bool IsNumericLike(TypeCategory category) =>
        category is TypeCategory.Int16 or TypeCategory.Int32 or TypeCategory.Int64 or TypeCategory.Decimal or TypeCategory.Double;
    internal static bool IsTemporalCategory(TypeCategory category) => category is TypeCategory.Date or TypeCategory.DateTime;

    /// <summary>
    /// Only the first case-insensitive name match is considered, and the same numeric categories as
    /// IsNumericLike qualify.
    /// </summary>
    private static bool IsNumericKey(IEnumerable<ColumnSchema> columns, string key)
    {
        var column = columns.FirstOrDefault(c => c.ColumnName.Equals(key, StringComparison.OrdinalIgnoreCase));
        return column is not null
            && ColumnType.Categorize(column) is TypeCategory.Int16 or TypeCategory.Int32 or TypeCategory.Int64 or TypeCategory.Decimal or TypeCategory.Double;
    }

    private static ColumnSchema? FindColumn(IEnumerable<ColumnSchema> columns, string name)
        => columns.FirstOrDefault(c => c.ColumnName.Equals(name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Only text is reparsed: under Numeric it becomes a decimal and under Temporal a date-time, in
    /// the same formats NormalizeValue gives native values of those types. Text that fails to
    /// parse, and every non-text value, goes to NormalizeValue. Example: " 42 " in a Numeric pair
    /// is trimmed, parsed and formatted like an int 42 from the other side.
    /// </summary>
    public static string? NormalizeFor(object? value, ValueKind kind)
    {
        if (value is string text)
        {
            var trimmed = text.Trim();
            if (kind == ValueKind.Numeric && decimal.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return number.ToString(FormatKey.DecimalInvariant, CultureInfo.InvariantCulture);
            if (kind == ValueKind.Temporal && TryParseTemporalText(trimmed) is { } instant)
                return instant.ToString(FormatKey.ValueDateTimeInvariant, CultureInfo.InvariantCulture);
        }
        return NormalizeValue(value);
    }

    /// <summary>
    /// TryParseExact tries these shapes in order. The MM/dd shapes come before the dd/MM ones, so
    /// text valid in both, such as 03/04/2024, is read month first.
    /// </summary>
    private static readonly string[] DateTextFormats =
    [
        FormatKey.ValueDateTimeInvariant, "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "MM/dd/yyyy HH:mm:ss.FFFFFFF", "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy",
        "dd/MM/yyyy HH:mm:ss.FFFFFFF", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy",
        "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd",
    ];

    /// <summary>
    /// Returns null when no shape fits, which leaves the text to NormalizeValue.
    /// </summary>
    private static DateTime? TryParseTemporalText(string text)
    {
        // Fixed, culture-independent shapes only.
        if (DateTime.TryParseExact(text, DateTextFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)) return when;
        // Offset-bearing text, e.g. 2026-02-21T23:14:52.7812-03:00, goes through the general
        // parser, only to reach a UTC instant.
        if (text.Length > 19 && text[10] == 'T' && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var offset))
            return offset.UtcDateTime;
        return null;
    }

    /// <summary>
    /// Maps a native or text value to one canonical string, or to null for null and DBNull. Keys
    /// and values both pass through this method, so the two sides agree exactly when their
    /// canonical texts match.
    /// </summary>
    public static string? NormalizeValue(object? value)
    {
        switch (value)
        {
            case null or DBNull:
                return null;

            case string s:
                s = s.Trim();
                // A 36-character GUID text is reformatted in upper case, so it equals a Guid value
                // or differently cased text from the other side.
                if (s.Length == 36 && Guid.TryParseExact(s, FormatKey.GuidD, out var guid)) return guid.ToString(FormatKey.GuidD).ToUpperInvariant();
                // Canonicalize space-separated date-time text (19-27 chars) to the canonical
                // stamp so equivalent renderings on either side match. GUIDs, free text and
                // numeric strings are unaffected.
                if (s.Length is >= 19 and <= 27 && s[10] == ' ' &&
                    DateTime.TryParseExact(s, ["yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                    return parsed.ToString(FormatKey.ValueDateTimeInvariant, CultureInfo.InvariantCulture);
                return s;

            case Guid g:
                return g.ToString(FormatKey.GuidD).ToUpperInvariant();

            case byte[] bytes:
                return "0x" + Convert.ToHexString(bytes);

            case bool b:
                return b ? "true" : "false";

            case DateTime dt:
                return dt.ToString(FormatKey.ValueDateTimeInvariant, CultureInfo.InvariantCulture);

            // A date-only value becomes midnight, so it equals a date-time at 00:00 from the other
            // side.
            case DateOnly d:
                return d.ToDateTime(TimeOnly.MinValue).ToString(FormatKey.ValueDateTimeInvariant, CultureInfo.InvariantCulture);

            case TimeOnly t:
                return new TimeSpan(t.Ticks).ToString(FormatKey.TimeOnlyInvariant, CultureInfo.InvariantCulture);

            case TimeSpan ts:
                return ts.ToString(FormatKey.TimeSpanInvaraint, CultureInfo.InvariantCulture);

            case DateTimeOffset dto:
                // The instant (UTC-normalized), so the same moment compares equal whether it
                // arrived as a DateTimeOffset or as transport text.
                return dto.UtcDateTime.ToString(FormatKey.ValueDateTimeInvariant, CultureInfo.InvariantCulture);

            // Finite doubles and floats below 7.9E28 in magnitude fit in decimal, so they share
            // the integer and decimal path; the rest fall through to the round-trip cases below.
            case double db when !double.IsNaN(db) && !double.IsInfinity(db) && Math.Abs(db) < 7.9E28:
            case float f when !float.IsNaN(f) && !float.IsInfinity(f) && Math.Abs(f) < 7.9E28f:
            case byte or sbyte or short or ushort or int or uint or long or ulong or decimal:
                // Decimal, canonical text: exponent forms like 1.23E-07 come out as 0.000000123.
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(FormatKey.DecimalInvariant, CultureInfo.InvariantCulture);

            // Reached only for NaN, infinities or magnitudes of at least 7.9E28.
            case double db:
                // Non-finite or beyond decimal's range: round-trip text.
                return db.ToString(FormatKey.RoundTripInvariant, CultureInfo.InvariantCulture);

            case float fl:
                return fl.ToString(FormatKey.RoundTripInvariant, CultureInfo.InvariantCulture);
        }
        // Any other type falls back to its own ToString.
        return value.ToString();
    }

    /// <summary>
    /// Builds one history record per run. A failure to append is logged as a warning and swallowed,
    /// so it never changes the compare's result. CancellationToken.None lets a cancelled compare
    /// still be recorded.
    /// </summary>
    private async Task RecordCompareRunAsync(CompareOperation operation, string sourceProfile, string targetProfile, CompareResult result, double seconds, bool cancelled = false)
    {
        if (_history is null) return;
        try
        {
            // Runs started from the command line are recorded as CLI jobs. A query source is
            // recorded under a fixed name instead of a table, and the metrics text is kept only
            // for successful runs.
            var record = new SyncRunRecord
            {
                Kind = operation.FromCli ? RunKind.CliJob : RunKind.Compare,
                TimestampUtc = result.StartTime,
                SourceProfile = sourceProfile, TargetProfile = targetProfile,
                SourceTable = operation.SourceKind == SourceKind.Query ? FormatKey.UnnamedQuery : operation.SourceTableName,
                DestTable = operation.DestTableNameOrDefault,
                Success = result.Success, Cancelled = cancelled, TotalRecords = result.SourceTotal,
                DurationSeconds = seconds, Message = result.Message,
                Metrics = result.Success ? $"missing_destination={result.MissingInDestinationCount.ToString(Invariant.N0)}; missing_in_source={result.MissingInSourceCount.ToString(Invariant.N0)}; mismatched={result.MismatchedCount.ToString(Invariant.N0)}" : null
            };
            await _history.AppendAsync(record, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not record the compare run in history");
        }
    }

    // Hash of a row's compared values, in mapping order, each canonicalized in its value space
    // (the same text the mismatch sample shows), so equal values hash equal across engines.
    // A null and an empty text hash differently; the first 128 bits of SHA-256 are kept.
    private static UInt128 ValueHash(IDictionary<string, object?> row, List<ColumnMapping> valueMappings, ValueKind[] valueKinds, bool source)
    {
        // The per-thread hasher is reused across rows, which works because each call ends with
        // GetHashAndReset.
        var sha = t_sha ??= IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (var i = 0; i < valueMappings.Count; i++)
        {
            var column = source ? valueMappings[i].SourceColumn : valueMappings[i].DestColumn;
            var text = NormalizeFor(row.TryGetValue(column, out var v) ? v : null, valueKinds[i]);
            if (text is null)
            {
                sha.AppendData(new byte[] { 0 });
                continue;
            }
            // Text is written as the byte 1, then its UTF-8 byte length as four bytes, then the
            // bytes themselves. The length prefix keeps value boundaries, so the values "ab","c"
            // and "a","bc" hash differently.
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            sha.AppendData(new byte[] { 1 });
            sha.AppendData(BitConverter.GetBytes(bytes.Length));
            sha.AppendData(bytes);
        }
        // GetHashAndReset leaves the per-thread hasher empty for the next row.
        var digest = sha.GetHashAndReset();
        // The first eight digest bytes form the upper half and the next eight form the lower half;
        // bytes 16 to 31 of the 32-byte digest are dropped.
        return new UInt128(BitConverter.ToUInt64(digest, 0), BitConverter.ToUInt64(digest, 8));
    }

    // Batch size for fetching the mismatch value samples by key.
    private const int SampleKeyBatch = 500;

}
