using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Application.Services.Postback;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Domain.Observability;
using DorvaRo.Localization;
using Microsoft.Extensions.Logging;
using R = Resources.LocalizedStrings;

namespace DorvaRo.Application.Services;

public sealed partial class SyncService : ISyncService
{
    public async Task<SyncResult> SynchronizeAsync(SyncOperation operation, IProgress<SyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var scope = new KeyFilterState
        {
            progress = progress,
            Owner = this,
            operation = operation,
            cancellationToken = cancellationToken,
        };
        var state = new RunState { Parent = scope };
        state.start = DateTime.UtcNow;
        state.sw = Stopwatch.StartNew();
        var allocationsBefore = GC.GetTotalMemory(false);
        state.readTicks = 0;
        long transformTicks = 0;
        state.writeTicks = 0;
        state.inserted = scope.operation.ResumeInserted;
        state.updated = scope.operation.ResumeUpdated;
        state.processed = scope.operation.ResumeProcessed;
        state.duplicatesSkipped = 0;
        state.rowsInPage = 0;
        state.sourceCount = 0;
        state.srcName = R.gI();
        state.dstName = R.gI();
        state.checkpoints = _checkpoint is not null && !scope.operation.DryRun
            && string.IsNullOrWhiteSpace(scope.operation.TieBreakColumns) && !scope.operation.StreamWithoutOrdering;
        state.signature = scope.operation.CheckpointSignature;
        state.telemetry = DorvaRoTelemetry.Start(R.aHd())
            .Mode(scope.operation.DryRun ? R.aHE() : scope.operation.Mode.ToString())
            .BatchSize(scope.operation.PageSize);
        try
        {
            try
            {
                var run = new SyncRun { RunState = state };
                scope.operation.Validate();
                if (scope.operation.Mode == SyncMode.Postback)
                    ValidatePostback(scope.operation);
                _log.LogInformation(R.aHe(), scope.operation.SourceTableName, scope.operation.DestTableNameOrDefault,
                    scope.operation.Mode, scope.operation.PageSize);

                run.dstProfile = await _repo.GetByIdAsync(scope.operation.TargetProfileId, cancellationToken)
                    ?? throw new InvalidOperationException(Localizer.T(R.aFo()));
                var file = scope.operation.SourceFile;
                run.srcProfile = file is { Kind: IntegrationSourceKind.Sqlite }
                    ? FileSourceProvider.SqliteProfile(file)
                    : file is null
                        ? await _repo.GetByIdAsync(scope.operation.SourceProfileId, cancellationToken)
                            ?? throw new InvalidOperationException(Localizer.T(R.aFO()))
                        : new ConnectionProfile { Name = file.IsDbLink ? $"{file.Kind}{R.gl()}{scope.operation.SourceTableName}" : Path.GetFileName(file.FilePath), Type = DatabaseType.Sqlite };
                state.srcName = run.srcProfile.Name; state.dstName = run.dstProfile.Name;
                state.telemetry.From(run.srcProfile.Type).To(run.dstProfile.Type)
                    .Names(run.srcProfile.Name, run.dstProfile.Name, scope.operation.DestTableNameOrDefault);
                run.srcProvider = file is null || file.Kind == IntegrationSourceKind.Sqlite
                    ? _factory.GetProvider(run.srcProfile.Type)
                    : new FileSourceProvider(file, scope.operation.KeyColumn, file.IsDbLink ? UnprotectSecret(file.Connection) : null);
                run.dstProvider = _factory.GetProvider(run.dstProfile.Type);
                state.ReportProgress(SyncPhase.Connecting, Localizer.T(R.aFP(), run.srcProfile.Name, run.dstProfile.Name),
                    SyncProgressKind.Info);

                run.pageSize = EffectiveBatchSize(scope.operation, run.dstProfile);
                if (run.pageSize != scope.operation.PageSize)
                    state.ReportProgress(SyncPhase.Connecting, Localizer.T(R.aHF(), run.pageSize), SyncProgressKind.Info);

                var srcTestResult = await run.srcProvider.TestConnectionAsync(run.srcProfile, cancellationToken);
                if (!srcTestResult.Success)
                    throw new InvalidOperationException(Localizer.T(R.aFp(), run.srcProfile.Name, srcTestResult.Error));
                var dstTestResult = await run.dstProvider.TestConnectionAsync(run.dstProfile, cancellationToken);
                if (!dstTestResult.Success)
                    throw new InvalidOperationException(Localizer.T(R.aFQ(), run.dstProfile.Name, dstTestResult.Error));

                state.ReportProgress(SyncPhase.PreparingSchema, Localizer.T(R.aFq()), SyncProgressKind.Info);
                var allColumns = await run.srcProvider.GetColumnsAsync(run.srcProfile, scope.operation.SourceOrigin, cancellationToken);
                if (allColumns.Count == 0)
                    throw new InvalidOperationException(Localizer.T(R.aFR(), scope.operation.SourceTableName));

                var keyColumn = allColumns.FirstOrDefault(scope.MatchesKeyColumn)
                    ?? throw new InvalidOperationException(Localizer.T(R.aFr(), scope.operation.KeyColumn));

                ColumnSchema? watermarkColumn = null;
                object? maxObserved = null;
                if (!string.IsNullOrWhiteSpace(scope.operation.WatermarkColumn))
                {
                    if (DatabaseTypeInfo.IsNoSql(run.srcProfile.Type))
                        throw new InvalidOperationException(Localizer.T(R.aHf()));
                    watermarkColumn = allColumns.FirstOrDefault(scope.MatchesWatermarkColumn)
                        ?? throw new InvalidOperationException(Localizer.T(R.aHG(), scope.operation.WatermarkColumn.Trim()));
                    maxObserved = await run.srcProvider.MaxAsync(run.srcProfile, scope.operation.SourceOrigin,
                        watermarkColumn.ColumnName, scope.operation.EffectiveWhere, cancellationToken);
                    if (maxObserved is not null && SyncCheckpoint.Encode(maxObserved) is null or (CheckpointKeyKind.Int64, _))
                        throw new InvalidOperationException(
                            Localizer.T(R.aHg(), watermarkColumn.ColumnName, maxObserved.GetType().Name));

                    var resume = _checkpoint is null ? null
                        : await _checkpoint.LoadAsync(scope.operation.WatermarkKey, cancellationToken);
                    if (resume is null)
                        progress?.Report(new SyncProgress { Phase = SyncPhase.PreparingSchema,
                            Message = Localizer.T(R.aHh(), watermarkColumn.ColumnName), ForCli = true });
                    else
                    {
                        scope.operation = scope.operation with
                        {
                            WatermarkWhere = WatermarkCondition(run.srcProvider.GetDialect(), watermarkColumn, resume.DecodeKey(),
                                scope.operation.WatermarkLookbackMinutes),
                        };
                        progress?.Report(new SyncProgress { Phase = SyncPhase.PreparingSchema,
                            Message = Localizer.T(R.aHH(), watermarkColumn.ColumnName, resume.LastKey), ForCli = true });
                    }
                }

                var missing = CompositeKeyGuard.MissingPkColumns(allColumns, [keyColumn.ColumnName]);
                var marked = CompositeKeyGuard.MarkedKeys(scope.operation.ColumnMappings);
                List<string>? docKey = CompositeKeyGuard.NeedsRowIdentity(scope.operation.Mode)
                    ? marked ?? (missing.Count > 0 ? CompositeKeyGuard.PrimaryKey(allColumns) : null) : null;
                if (docKey is not null && run.dstProvider.IsSchemaless)
                    throw new InvalidOperationException(Localizer.T(R.aFT(),
                        keyColumn.ColumnName, string.Join(R.j(), docKey)));

                var tieColumns = (marked ?? new List<string>()).Where(scope.IsNotEffectiveKey)
                    .Concat(CompositeKeyGuard.MissingPkColumns(allColumns, scope.operation.EffectiveKeyColumns))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (tieColumns.Count > 0 && !scope.operation.StreamWithoutOrdering)
                {
                    if (scope.operation.ResumeFromKey is not null)
                        throw new InvalidOperationException(Localizer.T(R.aHI(), keyColumn.ColumnName));
                    var tie = scope.operation.EffectiveKeyColumns.Skip(1).Concat(tieColumns).ToList();
                    scope.operation = scope.operation with { TieBreakColumns = string.Join(R.j(), tie) };
                    state.checkpoints = false;
                    state.ReportProgress(SyncPhase.PreparingSchema, Localizer.T(R.aHi(),
                        string.Join(R.j(), docKey ?? CompositeKeyGuard.PrimaryKey(allColumns)), string.Join(R.j(), tieColumns)),
                        SyncProgressKind.Warning);
                }
                if (!scope.operation.StreamWithoutOrdering)
                    await KeysetNullGuard.EnsureNoNullKeysAsync(run.srcProvider, run.srcProfile, scope.operation.SourceOrigin,
                        scope.operation.EffectiveWhere, allColumns, scope.operation.EffectiveKeyColumns, cancellationToken);

                run.destTable = scope.operation.DestTableNameOrDefault;
                var destColumns = run.dstProvider.IsSchemaless
                    ? new List<ColumnSchema>()
                    : await run.dstProvider.GetColumnsAsync(run.dstProfile, run.destTable, cancellationToken);

                await RunPipelineAsync(run.dstProvider, run.dstProfile, run.destTable, destColumns, allColumns,
                    docKey is null ? keyColumn.ColumnName : KeyList.Join(docKey), cancellationToken);

                var plan = SyncPlan.Build(scope.operation, allColumns, destColumns, run.dstProvider.SupportedType);
                run.mappings = plan.Mappings;
                var keyMapping = plan.KeyMapping;

                run.destKey = docKey is null ? plan.DestKey : KeyList.Join(docKey.Select(run.ResolveDestColumn));
                if (CompositeKeyGuard.NeedsRowIdentity(scope.operation.Mode)
                    && !CompositeKeyGuard.WritesByRealPrimaryKey(run.dstProfile.Type)
                    && CompositeKeyGuard.MissingPkColumns(destColumns, KeyList.Split(run.destKey)).Count > 0)
                    throw new InvalidOperationException(Localizer.T(R.aFT(),
                        run.destKey, string.Join(R.j(), CompositeKeyGuard.PrimaryKey(destColumns))));
                if (docKey is not null)
                    state.ReportProgress(SyncPhase.PreparingSchema, Localizer.T(R.aFt(), run.destKey), SyncProgressKind.Info);

                run.destCols = plan.DestColumns;
                var obfuscateRules = plan.ObfuscateRules;
                var unmappedSource = plan.UnmappedSource;
                var coerced = plan.CoercedColumns;
                if (coerced.Count > 0)
                {
                    var note = Localizer.T(R.aHJ(), string.Join(R.j(), coerced));
                    _log.LogInformation(R.aHj(), note);
                    state.ReportProgress(SyncPhase.PreparingSchema, note, SyncProgressKind.Warning);
                }

                run.countCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                try
                {
                    if (scope.operation.SkipRowCount)
                    {
                        run.countTask = Task.FromResult(-1L);
                        state.ReportProgress(SyncPhase.Counting, Localizer.T(R.agW()), SyncProgressKind.Info);
                    }
                    else
                    {
                        state.ReportProgress(SyncPhase.Counting, Localizer.T(R.aFU()), SyncProgressKind.Info);
                        run.countTask = run.srcProvider.CountAsync(run.srcProfile, scope.operation.SourceOrigin,
                            scope.operation.EffectiveWhere, run.countCts.Token);
                    }

                    var license = _license;
                    var allowed = license is null || license.IsActivated
                        || await DemoFiles.SyncExemptAsync(scope.operation, run.srcProfile, run.dstProfile, run.srcProvider, run.dstProvider, cancellationToken)
                            ? null : license.MaxRowsPerRun;

                    if (scope.operation.DryRun)
                    {
                        state.sourceCount = await run.countTask;
                        var ownershipNote = Localizer.T(R.aHK(), destColumns.Count);
                        var unmappedNote = unmappedSource.Count == 0
                            ? R.h()
                            : Localizer.T(R.aHk(), string.Join(R.j(), unmappedSource));
                        string message;
                        if (state.sourceCount >= 0)
                        {
                            state.ReportProgress(SyncPhase.Counting,
                                Localizer.T(R.aFu(), state.sourceCount.ToString(R.v())), SyncProgressKind.Info);
                            message = Localizer.T(R.aHL(), state.sourceCount.ToString(R.v()), scope.operation.SourceTableName,
                                run.destTable, scope.operation.Mode, ownershipNote, run.mappings.Count, unmappedNote);
                            if (allowed is { } capDry && state.sourceCount > capDry)
                                message = message + R.Cm() + Localizer.T(R.aHl(), capDry);
                        }
                        else
                            message = Localizer.T(R.aHM(), scope.operation.SourceTableName,
                                run.destTable, scope.operation.Mode, ownershipNote, run.mappings.Count, unmappedNote);
                        _log.LogInformation(R.aHm(), message);
                        state.ReportProgress(SyncPhase.Completed, message, SyncProgressKind.Info);
                        var dryResult = new SyncResult { Success = true, TotalRecords = Math.Max(0L, state.sourceCount),
                            StartTime = state.start, EndTime = DateTime.UtcNow, Message = message };
                        await state.RecordHistoryAsync(dryResult, false);
                        return dryResult;
                    }

                    run.postback = scope.operation.Mode == SyncMode.Postback
                        ? CreateDestination(scope.operation.Postback) : null;
                    try
                    {
                        run.runId = scope.operation.ResumeRunId is { Length: > 0 } resumeRunId ? resumeRunId : Guid.NewGuid().ToString(R.IC());
                        run.skipped = 0;
                        run.postbacks = 0;
                        run.postbackKeys = [run.destKey];
                        var template = scope.operation.Postback?.Template;
                        run.postbackTemplate = template is { Length: > 0 } && !string.IsNullOrWhiteSpace(template)
                            ? template : null;
                        if (run.postback is not null && run.postbackTemplate is not null)
                        {
                            var cross = PostbackTemplate.Validate(run.postbackTemplate, run.destCols);
                            if (cross is not null && cross.Count > 0)
                                throw new InvalidOperationException(string.Join(Environment.NewLine, cross));
                        }
                        if (run.postback is not null
                            && scope.operation.ResumePendingOperation is { Length: > 0 } pending
                            && scope.operation.ResumeFromKey is { } resumeKey)
                        {
                            var textRows = await run.dstProvider.FetchRowsByKeysAsync(
                                run.dstProfile, run.destTable, run.destKey, [resumeKey], run.destCols, cancellationToken).ConfigureAwait(false);
                            var textRow = textRows.FirstOrDefault();
                            textRow ??= new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                            {
                                [run.destKey] = resumeKey,
                            };
                            await run.DeliverAsync(run.BuildPostbackEnvelope(textRow, pending, state.processed), textRow, resumeKey, pending,
                                state.processed).ConfigureAwait(false);
                        }
                        if (scope.operation.Mode == SyncMode.ForceLoad)
                        {
                            state.ReportProgress(SyncPhase.PreparingSchema, Localizer.T(R.aHN(), run.destTable), SyncProgressKind.Info);
                            try { await run.dstProvider.TruncateAsync(run.dstProfile, run.destTable, cancellationToken); }
                            catch (DbException ex) { throw new InvalidOperationException(Localizer.T(R.aHn(), run.destTable, ex.Message), ex); }
                        }
                        run.lastKey = scope.operation.ResumeFromKey;
                        if (run.lastKey is not null)
                            _log.LogInformation(R.aHO(), state.processed, run.lastKey);
                        var fetchRecord = plan.Mappings.ToArray();
                        var rowSchema = new RowSchema(fetchRecord.Select(m => m.DestColumn).ToArray());
                        var obfuscate = plan.Obfuscate;
                        var coerceCategory = plan.CoerceCategory;
                        var pipeDepthValue = Environment.GetEnvironmentVariable(R.aHo());
                        var pipeDepth = Math.Clamp(int.TryParse(pipeDepthValue, out var depth) ? depth : 2, 1, 6);
                        run.channel = Channel.CreateBounded<(int Page,
                            List<IDictionary<string, object?>> Rows)>(
                            new BoundedChannelOptions(pipeDepth) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
                        run.pipeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        try
                        {
                            run.useStaging = scope.operation.UseTempStaging;
                            run.producerError = null;
                            var capped = false;
                            var pageNumber = 0;
                            run.callerCulture = CultureInfo.CurrentCulture;
                            run.callerUiCulture = CultureInfo.CurrentUICulture;
                            var producer = Task.Run(run.ProduceAsync, run.pipeCts.Token);
                            state.sourceCount = -1;
                            run.countSeen = false;

                            int writers = run.dstProfile.Type == DatabaseType.Sqlite
                                ? 1
                                : scope.operation.EffectiveWriters;
                            run.inFlight = new Queue<(int Page,
                                List<IDictionary<string, object?>> Rows,
                                Task<(long Rows, int Fallbacks)> Pending)>();
                            if (writers > 1)
                                state.ReportProgress(SyncPhase.Processing, Localizer.T(R.aHP(), writers), SyncProgressKind.Info);

                            try
                            {
                                await foreach (var (page, rows) in run.channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                                {
                                    pageNumber = page;
                                    run.OnCountCompleted();
                                    if (allowed is { } capRows)
                                    {
                                        var remaining = capRows - (int)Math.Min(state.processed + run.inFlight.Sum(static x => (long)x.Item2.Count), int.MaxValue);
                                        if (remaining <= 0) { capped = true; break; }
                                        if (rows.Count > remaining) { rows.RemoveRange(remaining, rows.Count - remaining); capped = true; }
                                    }

                                    var t = Stopwatch.GetTimestamp();
                                    var records = new List<IDictionary<string, object?>>(rows.Count);
                                    foreach (var values in rows)
                                    {
                                        var record = new object?[fetchRecord.Length];
                                        var sourceKey = values.TryGetValue(keyMapping.SourceColumn, out var keyValue) ? keyValue : null;
                                        for (var i = 0; i < fetchRecord.Length; i++)
                                        {
                                            var mapping = fetchRecord[i];
                                            var value = values.TryGetValue(mapping.SourceColumn, out var sourceValue) ? sourceValue : null;
                                            if (obfuscate[i])
                                                value = ObfuscationMask.Apply(value,
                                                    obfuscateRules.GetValueOrDefault(mapping.DestColumn), sourceKey);
                                            if (!obfuscate[i] && coerceCategory[i] is { } coerceTo)
                                                value = ValueCoercion.ForDestination(value, coerceTo);
                                            record[i] = value;
                                        }
                                        records.Add(new RowDictionary(rowSchema, record));
                                    }
                                    transformTicks += Stopwatch.GetTimestamp() - t;

                                    var writeStart = Stopwatch.GetTimestamp();

                                    if (run.postback is not null)
                                    {
                                        await run.ProcessPageAsync(records, rows, page).ConfigureAwait(false);
                                        state.writeTicks += Stopwatch.GetTimestamp() - writeStart;
                                        state.processed += rows.Count;
                                        state.telemetry.Progress(state.processed - scope.operation.ResumeProcessed);
                                        var lastRec = rows[^1];
                                        run.lastKey = lastRec.TryGetValue(scope.operation.KeyColumn, out var kv1) ? kv1 : null;
                                        var rate = state.sw.Elapsed.TotalMinutes > 0 ? (state.processed - scope.operation.ResumeProcessed) / state.sw.Elapsed.TotalMinutes : 0;
                                        var countText = state.sourceCount >= 0 ? Localizer.T(R.aHQ(), page, state.processed.ToString(R.v()), state.sourceCount.ToString(R.v()))
                                            : Localizer.T(R.aHp(), page, state.processed.ToString(R.v()));
                                        state.ReportProgress(SyncPhase.Processing,
                                              countText + R.aHq() + Localizer.T(R.aHR(), rate.ToString(R.v()), run.postbacks.ToString(R.v())),
                                              SyncProgressKind.Info);
                                        if (capped) break;
                                        continue;
                                    }

                                    run.inFlight.Enqueue((page, rows, run.ApplyPageAsync(page, records)));
                                    if (run.inFlight.Count >= writers)
                                        await run.DrainInFlightAsync().ConfigureAwait(false);
                                    if (capped) break;
                                }
                                while (run.inFlight.Count > 0)
                                    await run.DrainInFlightAsync().ConfigureAwait(false);
                            }
                            finally
                            {
                                long leftover = 0;
                                foreach (var queued in run.inFlight)
                                {
                                    try
                                    {
                                        var written = (await queued.Item3.ConfigureAwait(false)).Item1;
                                        leftover += queued.Item2.Count;
                                        if (scope.operation.Mode == SyncMode.UpdateOnly)
                                            state.updated += written;
                                        else
                                            state.inserted += written;
                                    }
                                    catch { }
                                }
                                if (leftover > 0)
                                {
                                    state.processed += leftover;
                                    state.ReportProgress(SyncPhase.Processing, Localizer.T(R.aHr(), leftover.ToString(R.v())), SyncProgressKind.Warning);
                                }
                                run.pipeCts.Cancel();
                                try { await producer.ConfigureAwait(false); } catch { }
                                run.OnCountCompleted();
                                if (!run.countSeen) run.countCts.Cancel();
                                _ = run.countTask.ContinueWith(static t => t.Exception, TaskScheduler.Default);

                                if (state.processed > 0 && scope.operation.Mode != SyncMode.UpdateOnly)
                                    await CountRowsAsync(run.dstProvider, run.dstProfile, run.destTable, scope.operation, state.ReportProgress).ConfigureAwait(false);
                                if (state.processed > 0)
                                    await VerifyKeyUniquenessAsync(run.dstProvider, run.dstProfile, run.destTable, run.destKey, state.ReportProgress).ConfigureAwait(false);
                            }

                            if (run.producerError is OperationCanceledException && !cancellationToken.IsCancellationRequested)
                                throw new InvalidOperationException(run.producerError.Message, run.producerError);
                            if (run.producerError is not null)
                                throw run.producerError;

                            if (state.checkpoints) await ClearCheckpointAsync(state.signature);
                            if (pageNumber == 0 && scope.operation.ResumeFromKey is null)
                            {
                                var emptyResult = new SyncResult { Success = true, TotalRecords = 0, StartTime = state.start,
                                    EndTime = DateTime.UtcNow, Message = Localizer.T(R.aHS()) };
                                await state.RecordHistoryAsync(emptyResult, false);
                                return emptyResult;
                            }
                            if (watermarkColumn is not null && maxObserved is not null && _checkpoint is not null && !capped
                                && SyncCheckpoint.Encode(maxObserved) is { } encoded)
                            {
                                await _checkpoint.SaveAsync(new SyncCheckpoint {
                                    Signature = scope.operation.WatermarkKey, SourceProfile = state.srcName, TargetProfile = state.dstName,
                                    SourceTable = scope.operation.SourceTableName, DestTable = run.destTable, Mode = CheckpointMode.Batched,
                                    KeyKind = encoded.Item1, LastKey = encoded.Item2 }, CancellationToken.None).ConfigureAwait(false);
                                state.ReportProgress(SyncPhase.Finalizing, Localizer.T(R.aHs(), watermarkColumn.ColumnName, encoded.Item2),
                                    SyncProgressKind.Info);
                            }

                            if (state.sourceCount > 0 && state.processed < state.sourceCount && !capped
                                && !scope.operation.StreamWithoutOrdering && !DatabaseTypeInfo.IsNoSql(run.srcProfile.Type)
                                && !CompositeKeyGuard.CoversPrimaryKey(allColumns, scope.operation.EffectiveKeyColumns))
                                throw new InvalidOperationException(Localizer.T(R.aHT(),
                                    state.processed.ToString(R.v()), state.sourceCount.ToString(R.v()), string.Join(R.j(), scope.operation.EffectiveKeyColumns)));

                            state.sw.Stop();
                            var readSeconds = (double)state.readTicks / Stopwatch.Frequency;
                            var transformSeconds = (double)transformTicks / Stopwatch.Frequency;
                            var writeSeconds = (double)state.writeTicks / Stopwatch.Frequency;
                            var allocated = GC.GetTotalMemory(false) - allocationsBefore;
                            var msg = Localizer.T(R.aHt(), state.processed.ToString(R.v()), state.inserted.ToString(R.v()), state.updated.ToString(R.v()),
                                state.sw.Elapsed.TotalSeconds.ToString(R.BS()))
                                + R.aHU() + readSeconds.ToString(R.BS()) + R.aHu() + transformSeconds.ToString(R.BS())
                                + R.aHV() + writeSeconds.ToString(R.BS()) + R.mA();
                            if (capped && allowed is { } cap)
                            {
                                msg += R.Cm() + Localizer.T(R.aHv(), cap);
                                state.ReportProgress(SyncPhase.Processing, Localizer.T(R.aHv(), cap), SyncProgressKind.Warning);
                            }
                            if (state.duplicatesSkipped > 0)
                                msg += R.Cm() + Localizer.T(R.aHW(), state.duplicatesSkipped.ToString(R.v()));
                            if (run.postback is not null)
                                msg += R.Cm() + Localizer.T(R.aHw(), run.postbacks.ToString(R.v()), run.skipped.ToString(R.v()));
                            _log.LogInformation(R.aHX(), state.processed, state.sw.Elapsed.TotalSeconds, scope.operation.SourceTableName);
                            state.ReportProgress(SyncPhase.Completed, msg, SyncProgressKind.Info);
                            var completed = new SyncResult { Success = true,
                                    TotalRecords = state.sourceCount >= 0 ? state.sourceCount : state.processed,
                                    Inserted = state.inserted, Updated = state.updated,
                                    PostBacks = run.postbacks, Skipped = run.skipped + state.duplicatesSkipped,
                                    StartTime = state.start, EndTime = DateTime.UtcNow, Message = msg,
                                    ReadSeconds = readSeconds, TransformSeconds = transformSeconds, WriteSeconds = writeSeconds,
                                    AllocatedBytes = allocated };
                            state.telemetry.Detail(R.aHx(), readSeconds * 1000).Detail(R.aHY(), transformSeconds * 1000).Detail(R.aHy(), writeSeconds * 1000)
                                .Outcome(R.aHZ(), state.inserted - scope.operation.ResumeInserted).Outcome(R.lQ(), state.updated - scope.operation.ResumeUpdated)
                                .Outcome(R.aHz(), state.duplicatesSkipped).Succeeded(state.processed - scope.operation.ResumeProcessed);
                            await state.RecordHistoryAsync(completed, false);
                            return completed;
                        }
                        finally { run.pipeCts?.Dispose(); }
                    }
                    finally
                    {
                        if (run.postback is not null) await run.postback.DisposeAsync();
                    }
                }
                finally { run.countCts?.Dispose(); }
            }
            catch (OperationCanceledException)
            {
                _log.LogWarning(R.ahA(), state.processed, scope.operation.SourceTableName);
                state.telemetry.WasCancelled(state.processed - scope.operation.ResumeProcessed);
                state.ReportProgress(SyncPhase.Cancelled, Localizer.T(R.aFZ()), SyncProgressKind.Warning);
                var cancelled = new SyncResult { Success = false,
                    TotalRecords = state.sourceCount >= 0 ? state.sourceCount : state.processed,
                    Inserted = state.inserted, Updated = state.updated,
                    StartTime = state.start, EndTime = DateTime.UtcNow, Message = Localizer.T(R.aFZ()) };
                await state.RecordHistoryAsync(cancelled, true);
                return cancelled;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, R.aha(), scope.operation.SourceTableName, scope.operation.DestTableNameOrDefault, state.processed);
                state.telemetry.Failed(state.processed - scope.operation.ResumeProcessed, ex);
                var message = HasTransientMessage(ex)
                    ? Localizer.T(R.ahB(), scope.operation.DestTableNameOrDefault, ex.Message)
                    : ex.Message;
                state.ReportProgress(SyncPhase.Error, Localizer.T(R.afA(), message), SyncProgressKind.Error);
                var failed = new SyncResult { Success = false,
                    TotalRecords = state.sourceCount >= 0 ? state.sourceCount : state.processed,
                    Inserted = state.inserted, Updated = state.updated, Exception = ex,
                    StartTime = state.start, EndTime = DateTime.UtcNow, Message = message };
                await state.RecordHistoryAsync(failed, false);
                return failed;
            }
        }
        finally { (state.telemetry as IDisposable)?.Dispose(); }
    }
}
