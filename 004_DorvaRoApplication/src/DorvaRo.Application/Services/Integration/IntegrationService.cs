using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ApiCompatibility;
using DorvaRo.Application.Services.Health;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// The integration engine behind the Integration panel, the job runner and the CLI verbs: reads a
/// definition's source (a file, a folder of files, a database profile, an ODBC/OLE DB link, or health
/// messages), shapes each record through the mapping (source field → target, transforms, type,
/// required), and hands the shaped records to the destination in batches of its preferred size,
/// tallying each record's outcome. A run writes its log, manifest and failure list, and a checkpoint
/// after each batch so an interrupted run can carry on.
/// </summary>
public sealed class IntegrationService : IIntegrationService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly JsonWriterOptions PayloadOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonWriterOptions PreviewOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Indented = true };

    /// <summary>What a hidden identifying value shows in a preview.</summary>
    private const string Hidden = "***";

    private readonly IProfileRepository _profiles;
    private readonly IProviderFactory _providers;
    private readonly IIntegrationDestinationFactory _destinations;
    private readonly IIntegrationSecrets? _secrets;
    private readonly ILicenseGate? _license;
    private readonly string _dataFolder;
    private readonly string _logsFolder;

    /// <param name="dataFolder">Where checkpoints (<c>_sendchk</c>) and run logs (<c>logs/runs</c>) go; the
    /// work folder when null.</param>
    public IntegrationService(
        IProfileRepository profiles,
        IProviderFactory providers,
        IIntegrationDestinationFactory destinations,
        IIntegrationSecrets? secrets = null,
        ILicenseGate? license = null,
        string? dataFolder = null)
    {
        _profiles = profiles;
        _providers = providers;
        _destinations = destinations;
        _secrets = secrets;
        _license = license;
        _dataFolder = dataFolder ?? WorkDirs.Work;
        _logsFolder = dataFolder is null ? WorkDirs.RunLogs : Path.Combine(dataFolder, "logs", "runs");
    }

    // ------------------------------------------------------------------ discovery --

    public async Task<IReadOnlyList<IntegrationSourceField>> DiscoverAsync(IntegrationSource source, int sampleSize = 100, CancellationToken ct = default)
    {
        var order = new List<string>();
        var samples = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var read = 0;
        await foreach (var record in ReadSourceAsync(source, ct).ConfigureAwait(false))
        {
            foreach (var pair in record)
            {
                if (!samples.TryGetValue(pair.Key, out var seen))
                {
                    order.Add(pair.Key);
                    samples[pair.Key] = pair.Value;
                }
                else if (seen is null || seen is string { Length: 0 })
                    samples[pair.Key] = pair.Value;
            }
            if (++read >= Math.Max(1, sampleSize)) break;
        }
        return order.Select(name => new IntegrationSourceField(name, Suggest(samples[name]), TextOf(samples[name]) ?? "")).ToList();
    }

    /// <summary>The field type a sample value suggests: native types by type, text by its content.</summary>
    private static IntegrationFieldType Suggest(object? value) => value switch
    {
        bool => IntegrationFieldType.Boolean,
        sbyte or byte or short or ushort or int or uint or long or ulong => IntegrationFieldType.Integer,
        decimal or double or float => IntegrationFieldType.Decimal,
        DateTime or DateTimeOffset => IntegrationFieldType.DateTime,
        string s when long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, Inv, out _) && !(s.Trim().Length > 1 && s.Trim()[0] == '0') => IntegrationFieldType.Integer,
        string s when s.Contains('.') && decimal.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out _) => IntegrationFieldType.Decimal,
        string s when s.Trim().Length >= 10 && s.Trim()[4] == '-' && s.Trim()[7] == '-'
                      && DateTime.TryParse(s.Trim(), Inv, DateTimeStyles.RoundtripKind, out _) => IntegrationFieldType.DateTime,
        _ => IntegrationFieldType.String
    };

    public Task<IReadOnlyList<Hl7Message>> SampleMessagesAsync(IntegrationSource source, int max = 20, CancellationToken ct = default)
        => SampleAsync(source, max, text => Hl7Message.ParseAll(text), ct);

    public Task<IReadOnlyList<FhirResource>> SampleResourcesAsync(IntegrationSource source, int max = 20, CancellationToken ct = default)
        => SampleAsync(source, max, text => FhirResource.ParseAll(text, NullIfEmpty(source.FormatVersion)), ct);

    public Task<IReadOnlyList<TissGuide>> SampleGuidesAsync(IntegrationSource source, int max = 20, CancellationToken ct = default)
        => SampleAsync(source, max, text => TissGuide.ParseAll(text), ct);

    private async Task<IReadOnlyList<T>> SampleAsync<T>(IntegrationSource source, int max, Func<string, IEnumerable<T>> parse, CancellationToken ct)
    {
        var items = new List<T>();
        await foreach (var text in ReadHealthTextsAsync(source, ct).ConfigureAwait(false))
        {
            foreach (var item in parse(text))
            {
                items.Add(item);
                if (items.Count >= Math.Max(1, max)) return items;
            }
        }
        if (items.Count == 0)
            throw new InvalidDataException(Localizer.T("Integration.Health.NoMessages", source.FilePath.Length > 0 ? source.FilePath : source.ProfileName));
        return items;
    }

    // ------------------------------------------------------------------ validation --

    public IReadOnlyList<string> Validate(IntegrationDefinition definition)
    {
        var problems = new List<string>();
        var source = definition.Source;

        if (source.IsHealth && source.MessageInput == HealthMessageInput.DatabaseColumn)
        {
            if (source.ProfileName.Trim().Length == 0) problems.Add(Localizer.T("Integration.Validate.SourceProfile"));
            if (source.MessageColumn.Trim().Length == 0) problems.Add(Localizer.T("Integration.Validate.MessageColumn"));
            ValidateObject(source, problems);
        }
        else if (source.IsHealth)
        {
            if (source.FilePath.Trim().Length == 0) problems.Add(Localizer.T("Integration.Validate.FilePath"));
            else if (source.MessageInput == HealthMessageInput.Folder ? !Directory.Exists(source.FilePath) : !File.Exists(source.FilePath))
                problems.Add(Localizer.T("Integration.Validate.FileMissing", source.FilePath));
        }
        else
        {
            switch (source.Kind)
            {
                case IntegrationSourceKind.Database:
                    if (source.ProfileName.Trim().Length == 0) problems.Add(Localizer.T("Integration.Validate.SourceProfile"));
                    ValidateObject(source, problems);
                    break;
                case IntegrationSourceKind.Odbc or IntegrationSourceKind.OleDb:
                    if (source.Connection.Trim().Length == 0) problems.Add(Localizer.T("Integration.Validate.Connection"));
                    ValidateObject(source, problems);
                    break;
                case IntegrationSourceKind.Sqlite:
                    if (!File.Exists(source.FilePath)) problems.Add(Localizer.T("Integration.Validate.FileMissing", source.FilePath));
                    ValidateObject(source, problems);
                    break;
                default:
                    if (source.FilePath.Trim().Length == 0) problems.Add(Localizer.T("Integration.Validate.FilePath"));
                    else if (!File.Exists(source.FilePath) && !Directory.Exists(source.FilePath))
                        problems.Add(Localizer.T("Integration.Validate.FileMissing", source.FilePath));
                    if (source.Kind == IntegrationSourceKind.Csv && string.IsNullOrEmpty(source.CsvDelimiter))
                        problems.Add(Localizer.T("Csv.Delimiter.Required"));
                    break;
            }
        }

        var included = definition.Mapping.Where(m => m.Include).ToList();
        if (included.Count == 0)
            problems.Add(Localizer.T("Integration.Validate.NoMapping"));
        foreach (var map in included)
        {
            if (map.Target.Trim().Length == 0)
                problems.Add(Localizer.T("Integration.Validate.NoTarget", map.Source));
            else if (map.Source.Trim().Length == 0 && map.Transforms.Trim().Length == 0)
                problems.Add(Localizer.T("Integration.Validate.NoSource", map.Target));
            try { IntegrationTransforms.Compile(map.Transforms); }
            catch (IntegrationConfigException ex) { problems.Add(map.Target + ": " + ex.Message); }
        }
        foreach (var twice in included.Where(m => m.Target.Trim().Length > 0)
                     .GroupBy(m => m.Target.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            problems.Add(Localizer.T("Integration.Validate.DuplicateTarget", twice.Key));

        try { problems.AddRange(_destinations.Validate(definition.Destination.Effective())); }
        catch (IntegrationConfigException ex) { problems.Add(ex.Message); }
        return problems;
    }

    private static void ValidateObject(IntegrationSource source, List<string> problems)
    {
        if (source.ObjectKind == SourceKind.Query ? source.Query.Trim().Length == 0 : source.ObjectName.Trim().Length == 0)
            problems.Add(Localizer.T(source.ObjectKind == SourceKind.Query ? "Integration.Validate.NoQuery" : "Integration.Validate.NoObject"));
    }

    // ------------------------------------------------------------------ preview --

    public async Task<IReadOnlyList<IntegrationPreviewItem>> PreviewAsync(IntegrationDefinition definition, int count = 5, bool hideIdentifying = false, CancellationToken ct = default)
    {
        var shaper = new Shaper(definition, hideIdentifying);
        var items = new List<IntegrationPreviewItem>();
        long number = 0;
        await foreach (var record in ReadSourceAsync(definition.Source, ct).ConfigureAwait(false))
        {
            number++;
            var (values, errors) = shaper.Shape(record, new TransformContext(number, "preview"));
            items.Add(new IntegrationPreviewItem(number, Encoding.UTF8.GetString(Serialize(values, PreviewOptions)), errors));
            if (items.Count >= Math.Max(1, count)) break;
        }
        return items;
    }

    // ------------------------------------------------------------------ destination test --

    public async Task<string> TestDestinationAsync(IntegrationDefinition definition, CancellationToken ct = default)
    {
        var destination = CreateDestination(definition);
        try
        {
            await destination.TestAsync(ct).ConfigureAwait(false);
            return destination.Describe();
        }
        finally
        {
            await destination.DisposeAsync().ConfigureAwait(false);
        }
    }

    private IIntegrationDestination CreateDestination(IntegrationDefinition definition)
    {
        var effective = definition.Destination.Effective();
        var secrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, stored) in effective.Secrets)
        {
            if (string.IsNullOrEmpty(stored)) continue;
            if (_secrets is null)
                throw new IntegrationConfigException(Localizer.T("Integration.SecretStoreMissing", key));
            try { secrets[key] = _secrets.Unprotect(stored); }
            catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
            {
                throw new IntegrationConfigException(Localizer.T("Integration.SecretUnreadable", key, ex.Message));
            }
        }
        return _destinations.Create(effective, secrets);
    }

    // ------------------------------------------------------------------ resume --

    private SendCheckpoints Checkpoints => new(_dataFolder);

    public SendResumeInfo? PendingResume(IntegrationDefinition definition)
    {
        var checkpoint = Checkpoints.Load(SendCheckpoints.Signature(definition));
        if (checkpoint is null) return null;
        var mappingChanged = checkpoint.MappingHash != SendCheckpoints.MappingHash(definition);
        var stamp = SendCheckpoints.SourceStamp(definition.Source);
        var block = checkpoint.SourceStamp is not null && stamp is not null && stamp != checkpoint.SourceStamp
            ? SendResumeBlock.SourceChanged
            : SendCheckpoints.ResumesByKey(definition.Source) && checkpoint.LastKey is null && checkpoint.Handled > 0
                ? SendResumeBlock.NoKey
                : SendResumeBlock.None;
        return new SendResumeInfo(checkpoint, block, mappingChanged);
    }

    // ------------------------------------------------------------------ run --

    public async Task<IntegrationRunResult> RunAsync(IntegrationDefinition definition, int maxRecords = 0, IProgress<IntegrationProgress>? progress = null,
        IntegrationResumeMode? resume = null, bool useCheckpoint = true, SendRetryList? retry = null, CancellationToken ct = default)
    {
        var clock = Stopwatch.StartNew();
        var runId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", Inv) + "-" + Guid.NewGuid().ToString("N")[..6];
        var problems = Validate(definition);
        if (problems.Count > 0)
            return new IntegrationRunResult { RunId = runId, Success = false, Message = string.Join(Environment.NewLine, problems), Duration = clock.Elapsed };

        var run = new Run(this, definition, runId, progress);
        var limit = new[] { maxRecords, definition.Execution.MaxRecords, _license?.MaxRowsPerRun ?? 0 }.Where(n => n > 0).DefaultIfEmpty(0).Min();

        // The checkpoint: written after each batch of a full run, read back by a later one.
        var mode = resume ?? (definition.Execution.Resume == IntegrationResumeMode.Stop ? IntegrationResumeMode.Stop : (IntegrationResumeMode?)null);
        var checkpointing = useCheckpoint && retry is null && maxRecords == 0 && mode != IntegrationResumeMode.Stop
                            && SendCheckpoints.Resumable(definition.Source);
        var signature = SendCheckpoints.Signature(definition);
        long skip = 0;
        if (checkpointing)
        {
            var prior = PendingResume(definition);
            if (prior is not null)
            {
                var carryOn = mode == IntegrationResumeMode.Continue ? prior.CanContinue : prior.CanContinue && !prior.MappingChanged;
                if (carryOn)
                {
                    skip = prior.Checkpoint.Handled;
                    run.Resumed = (prior.Checkpoint.RunId, skip);
                }
                else
                {
                    Checkpoints.Delete(signature);
                    run.Note(Localizer.T("Integration.Run.CheckpointDiscarded", prior.Checkpoint.Handled), true);
                }
            }
        }

        IIntegrationDestination? destination = null;
        string? fatal = null;
        var cancelled = false;
        var reachedEnd = false;
        var limited = false;
        try
        {
            run.Open(_logsFolder);
            destination = CreateDestination(definition);
            run.Note(Localizer.T("Integration.Run.Started", destination.Describe()), false);
            if (_license?.MaxRowsPerRun is int cap && (maxRecords == 0 || maxRecords > cap))
                run.Note(Localizer.T("Integration.Run.RowCap", cap), false);
            if (skip > 0) run.Note(Localizer.T("Integration.Run.Resuming", skip), false);

            var batchSize = Math.Max(1, destination.PreferredBatchSize);
            var shaper = new Shaper(definition, hideIdentifying: false);
            var keyColumn = definition.Source.KeyColumn.Trim();
            retry?.UseKeys(keyColumn.Length > 0);
            var pending = new List<(DeliveryEnvelope Envelope, string Key)>(batchSize);
            long position = 0;

            await foreach (var record in ReadSourceAsync(definition.Source, ct).ConfigureAwait(false))
            {
                position++;
                if (position <= skip) continue;
                var key = keyColumn.Length > 0 ? FileSourceProvider.KeyText(Lookup(record, keyColumn)) ?? "" : "";
                if (retry is not null)
                {
                    if (retry.Remaining == 0) break;
                    if (!retry.Take(position, key.Length > 0 ? key : null)) continue;
                }
                if (limit > 0 && run.Read >= limit) { limited = _license?.MaxRowsPerRun is null; break; }   // under a licence's row cap a run ends at its limit, as a sync does
                run.Read++;

                var (values, errors) = shaper.Shape(record, new TransformContext(position, runId));
                if (errors.Count > 0)
                {
                    run.Invalid++;
                    run.Log?.Error(position, key, "invalid", string.Join(" | ", errors));
                    if (definition.Execution.LogDetails) run.Note(Localizer.T("Integration.Run.RecordInvalid", position, string.Join(" | ", errors)), true);
                    if (run.ShouldStop(definition.Execution)) { fatal = run.StopMessage(definition.Execution); break; }
                    continue;
                }
                pending.Add((new DeliveryEnvelope($"{runId}-{position}", position, Serialize(values, PayloadOptions), ModelValues(values)), key));
                if (pending.Count >= batchSize)
                {
                    await run.SendAsync(destination, pending, ct).ConfigureAwait(false);
                    if (checkpointing) SaveCheckpoint(definition, signature, runId, pending[^1].Envelope.RecordNumber, pending[^1].Key, run);
                    pending.Clear();
                    if (run.ShouldStop(definition.Execution)) { fatal = run.StopMessage(definition.Execution); break; }
                }
                run.Report(false);
            }
            if (fatal is null && pending.Count > 0)
            {
                await run.SendAsync(destination, pending, ct).ConfigureAwait(false);
                if (checkpointing && limited) SaveCheckpoint(definition, signature, runId, pending[^1].Envelope.RecordNumber, pending[^1].Key, run);
                if (run.ShouldStop(definition.Execution)) fatal = run.StopMessage(definition.Execution);
            }
            reachedEnd = fatal is null && !limited;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            cancelled = true;
        }
        catch (Exception ex) when (ex is IntegrationConfigException or InvalidDataException or InvalidOperationException or IOException
                                       or UnauthorizedAccessException or FormatException or NotSupportedException or JsonException
                                       or System.Data.Common.DbException or ProfileLookupException or ArgumentException
                                       or TimeoutException or HttpRequestException or PlatformNotSupportedException)
        {
            fatal = ex.Message;
        }
        finally
        {
            if (destination is not null)
            {
                try { await destination.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or InvalidOperationException) { fatal ??= ex.Message; }
            }
        }

        if (checkpointing && reachedEnd) Checkpoints.Delete(signature);

        var failed = run.Invalid + run.Rejected + run.Unknown + run.NotSent;
        var success = fatal is null && !cancelled && failed == 0;
        var summary = Localizer.T("Integration.Run.Summary", run.Read, run.Confirmed, run.Invalid, run.Rejected, run.Unknown, run.NotSent);
        var message = cancelled ? Localizer.T("Integration.Run.Cancelled") + " " + summary
            : fatal is not null ? fatal + " " + summary
            : summary;
        run.Note(message, !success);
        run.Close(cancelled ? SendRunStatus.CancelledByUser
            : fatal is not null ? (run.Read == 0 ? SendRunStatus.Failed : SendRunStatus.Stopped)
            : run.Read == 0 ? SendRunStatus.NotStarted
            : failed > 0 ? SendRunStatus.DoneWithErrors : SendRunStatus.Done, message, clock.Elapsed, retry);
        run.Report(true);

        return new IntegrationRunResult
        {
            RunId = runId,
            Success = success,
            Cancelled = cancelled,
            Read = run.Read,
            Invalid = run.Invalid,
            Confirmed = run.Confirmed,
            Rejected = run.Rejected,
            Unknown = run.Unknown,
            NotSent = run.NotSent,
            Duration = clock.Elapsed,
            Message = message,
            ErrorLogPath = run.Log is { Errors: > 0 } ? run.Log.ErrorPath : null,
            LogPath = run.Log?.LogPath,
        };
    }

    private void SaveCheckpoint(IntegrationDefinition definition, string signature, string runId, long handled, string key, Run run)
    {
        var (text, type) = key.Length > 0 ? (key, "s") : ((string?)null, (string?)null);
        try
        {
            Checkpoints.Save(new SendCheckpoint
            {
                Signature = signature,
                MappingHash = SendCheckpoints.MappingHash(definition),
                SourceStamp = SendCheckpoints.SourceStamp(definition.Source),
                Handled = handled,
                LastKey = text,
                LastKeyType = type,
                Confirmed = run.Confirmed,
                RunId = runId,
                SavedUtc = DateTime.UtcNow,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            run.Note(Localizer.T("Integration.Run.CheckpointFailed", ex.Message), true);
        }
    }

    /// <summary>The bookkeeping of one run: counters, the on-disk log, progress.</summary>
    private sealed class Run
    {
        private readonly IntegrationService _owner;
        private readonly IntegrationDefinition _definition;
        private readonly string _runId;
        private readonly IProgress<IntegrationProgress>? _progress;
        private readonly DateTime _started = DateTime.UtcNow;

        public SendRunLog? Log;
        public (string RunId, long After)? Resumed;
        public long Read, Invalid, Confirmed, Rejected, Unknown, NotSent;

        public Run(IntegrationService owner, IntegrationDefinition definition, string runId, IProgress<IntegrationProgress>? progress)
        {
            _owner = owner;
            _definition = definition;
            _runId = runId;
            _progress = progress;
        }

        public void Open(string folder)
        {
            if (SendRunLog.DiskProblem(folder) is { } problem) Note(problem, true);
            try
            {
                Log = new SendRunLog(folder, _definition.Name, _runId);
                SendRunLog.MarkInterrupted(folder, _runId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Note(Localizer.T("Integration.Run.LogUnavailable", ex.Message), true);
            }
        }

        public void Note(string text, bool isError)
        {
            Log?.Line(text);
            _progress?.Report(Counters(text, isError));
        }

        public void Report(bool final)
        {
            if (final || Read % 100 == 0) _progress?.Report(Counters(null, false));
        }

        private IntegrationProgress Counters(string? message, bool isError) =>
            new(Read, Invalid, Confirmed, Rejected, Unknown, NotSent, message, isError);

        public async Task SendAsync(IIntegrationDestination destination, List<(DeliveryEnvelope Envelope, string Key)> batch, CancellationToken ct)
        {
            IReadOnlyList<DeliveryResult> results;
            try
            {
                results = await destination.SendAsync(batch.Select(b => b.Envelope).ToList(), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The destination failed as a whole: whether anything landed is not known.
                results = batch.Select(_ => DeliveryResult.Unknown(ex.Message)).ToList();
            }
            for (var i = 0; i < batch.Count; i++)
            {
                var result = i < results.Count && results[i] is { } r ? r : DeliveryResult.Unknown(Localizer.T("Integration.Run.NoResult"));
                var (envelope, key) = batch[i];
                switch (result.Status)
                {
                    case DeliveryStatus.Confirmed:
                        Confirmed++;
                        Log?.Ok(envelope.RecordNumber, key);
                        continue;
                    case DeliveryStatus.Rejected: Rejected++; break;
                    case DeliveryStatus.Unknown: Unknown++; break;
                    default: NotSent++; break;
                }
                Log?.Error(envelope.RecordNumber, key, result.Status.ToString(), result.Error ?? "");
                if (_definition.Execution.LogDetails)
                    Note(Localizer.T("Integration.Run.RecordFailed", envelope.RecordNumber, result.Status, result.Error ?? ""), true);
            }
            Log?.Update(Status(SendRunStatus.Running, null, DateTime.UtcNow - _started, batch[^1].Envelope.RecordNumber, batch[^1].Key, null));
        }

        public bool ShouldStop(IntegrationExecution execution)
        {
            var failures = Invalid + Rejected + Unknown + NotSent;
            return failures > 0 && (execution.OnRecordError == IntegrationErrorPolicy.Stop
                                    || (execution.MaxErrors > 0 && failures > execution.MaxErrors));
        }

        public string StopMessage(IntegrationExecution execution) =>
            execution.OnRecordError == IntegrationErrorPolicy.Stop
                ? Localizer.T("Integration.Run.StoppedOnError")
                : Localizer.T("Integration.Run.TooManyErrors", execution.MaxErrors);

        public void Close(string state, string message, TimeSpan elapsed, SendRetryList? retry)
        {
            if (Log is null) return;
            try
            {
                Log.Update(Status(state, message, elapsed, 0, null, retry));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            Log.Dispose();
        }

        private SendRunStatus Status(string state, string? message, TimeSpan elapsed, long last, string? key, SendRetryList? retry) => new()
        {
            RunId = _runId,
            Definition = _definition.Name,
            State = state,
            Message = message,
            StartedUtc = _started,
            UpdatedUtc = DateTime.UtcNow,
            FinishedUtc = state == SendRunStatus.Running ? null : DateTime.UtcNow,
            ElapsedSeconds = elapsed.TotalSeconds,
            Read = Read,
            Confirmed = Confirmed,
            Invalid = Invalid,
            Rejected = Rejected,
            Unknown = Unknown,
            NotSent = NotSent,
            LastRecord = last,
            LastKey = key,
            ResumedFromRun = Resumed?.RunId,
            ResumedAfterRecord = Resumed?.After ?? 0,
            RetryOf = retry?.FilePath,
        };
    }

    // ------------------------------------------------------------------ shaping --

    /// <summary>The mapping compiled once: each included row's transforms, type and required flag.</summary>
    internal sealed class Shaper
    {
        private readonly List<(IntegrationFieldMap Map, IReadOnlyList<IntegrationTransforms.Step> Steps, bool Hide)> _maps = [];
        private readonly bool _passThrough;

        public Shaper(IntegrationDefinition definition, bool hideIdentifying)
        {
            foreach (var map in definition.Mapping.Where(m => m.Include && m.Target.Trim().Length > 0))
            {
                var hide = hideIdentifying && definition.Source.IsHealth
                           && Hl7Fields.IsIdentifying(map.Source.Trim()) && !IntegrationTransforms.Deidentifies(map.Transforms);
                _maps.Add((map, IntegrationTransforms.Compile(map.Transforms), hide));
            }
            _passThrough = _maps.Count == 0;
        }

        /// <summary>One record shaped: the values by target, in mapping order, and what is wrong with it.</summary>
        public (Dictionary<string, object?> Values, List<string> Errors) Shape(IDictionary<string, object?> record, TransformContext context)
        {
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var errors = new List<string>();
            if (_passThrough)
            {
                foreach (var pair in record) values[pair.Key] = pair.Value;
                return (values, errors);
            }
            foreach (var (map, steps, hide) in _maps)
            {
                var target = map.Target.Trim();
                try
                {
                    var value = map.Source.Trim().Length > 0 ? Lookup(record, map.Source.Trim()) : null;
                    foreach (var step in steps) value = step(value, context);
                    value = ConvertTo(value, map.Type);
                    if (map.Required && (value is null || value is string { Length: 0 }))
                        errors.Add(Localizer.T("Integration.Map.Required", target, map.Source));
                    values[target] = hide && value is not null ? Hidden : value;
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or IntegrationConfigException)
                {
                    errors.Add(target + ": " + ex.Message);
                    values[target] = null;
                }
            }
            return (values, errors);
        }
    }

    /// <summary>A record's field, matched exactly first and then case-insensitively (a provider's rows may be
    /// case-sensitive).</summary>
    private static object? Lookup(IDictionary<string, object?> record, string name)
    {
        if (record.TryGetValue(name, out var value)) return value is DBNull ? null : value;
        foreach (var pair in record)
            if (pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
                return pair.Value is DBNull ? null : pair.Value;
        return null;
    }

    /// <summary>A shaped value as the mapping's declared type. Empty text is null for every non-text type.</summary>
    private static object? ConvertTo(object? value, IntegrationFieldType type)
    {
        if (value is null or DBNull) return null;
        if (type == IntegrationFieldType.String)
            return value is string or RawJson ? value : TextOf(value);
        if (value is string text)
        {
            text = text.Trim();
            if (text.Length == 0) return null;
            return type switch
            {
                IntegrationFieldType.Integer => long.TryParse(text, NumberStyles.AllowLeadingSign, Inv, out var l) ? l
                    : decimal.TryParse(text, NumberStyles.Number, Inv, out var d) && d == decimal.Truncate(d) ? (long)d
                    : throw new FormatException(Localizer.T("Integration.Map.NotInteger", IntegrationTransforms.Truncate(text))),
                IntegrationFieldType.Decimal => decimal.TryParse(text, NumberStyles.Number | NumberStyles.AllowExponent, Inv, out var m) ? m
                    : throw new FormatException(Localizer.T("Integration.Map.NotDecimal", IntegrationTransforms.Truncate(text))),
                IntegrationFieldType.Boolean => IntegrationTransforms.ToBool(text, true),
                IntegrationFieldType.DateTime => DateTime.TryParse(text, Inv, DateTimeStyles.RoundtripKind, out var dt) ? dt
                    : throw new FormatException(Localizer.T("Integration.Map.NotDateTime", IntegrationTransforms.Truncate(text))),
                _ => text
            };
        }
        return type switch
        {
            IntegrationFieldType.Integer => value is bool b ? (b ? 1L : 0L) : Convert.ToInt64(IntegrationTransforms.ToDecimal(value) is var n && n == decimal.Truncate(n)
                ? n : throw new FormatException(Localizer.T("Integration.Map.NotInteger", TextOf(value) ?? "")), Inv),
            IntegrationFieldType.Decimal => value is bool b2 ? (b2 ? 1m : 0m) : IntegrationTransforms.ToDecimal(value),
            IntegrationFieldType.Boolean => IntegrationTransforms.ToBool(value, true),
            IntegrationFieldType.DateTime => value switch
            {
                DateTime or DateTimeOffset => value,
                DateOnly d => d.ToDateTime(default),
                _ => throw new FormatException(Localizer.T("Integration.Map.NotDateTime", TextOf(value) ?? ""))
            },
            _ => value
        };
    }

    /// <summary>A value as invariant text: what templates substitute and what a text field carries.</summary>
    private static string? TextOf(object? value) => value switch
    {
        null or DBNull => null,
        string s => s,
        bool b => b ? "true" : "false",
        DateTime dt => dt.TimeOfDay == TimeSpan.Zero && dt.Kind != DateTimeKind.Utc
            ? dt.ToString("yyyy-MM-dd", Inv)
            : dt.ToString(dt.Kind == DateTimeKind.Utc ? "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ" : "yyyy-MM-ddTHH:mm:ss.FFFFFFF", Inv),
        DateTimeOffset dto => dto.ToString("O", Inv),
        double d => d.ToString("R", Inv),
        float f => f.ToString("R", Inv),
        RawJson raw => raw.Text,
        _ => ValueFormatter.ToInvariantString(value)
    };

    private static IReadOnlyDictionary<string, string> ModelValues(Dictionary<string, object?> values)
    {
        var model = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values) model[pair.Key] = TextOf(pair.Value)!;
        return model;
    }

    /// <summary>The shaped record as a UTF-8 JSON object, each value in its JSON type.</summary>
    private static byte[] Serialize(Dictionary<string, object?> values, JsonWriterOptions options)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, options))
        {
            writer.WriteStartObject();
            foreach (var pair in values)
            {
                writer.WritePropertyName(pair.Key);
                switch (pair.Value)
                {
                    case null or DBNull: writer.WriteNullValue(); break;
                    case bool b: writer.WriteBooleanValue(b); break;
                    case sbyte or byte or short or ushort or int or uint or long:
                        writer.WriteNumberValue(Convert.ToInt64(pair.Value, Inv)); break;
                    case ulong u: writer.WriteNumberValue(u); break;
                    case decimal m: writer.WriteNumberValue(m); break;
                    case double d when !double.IsNaN(d) && !double.IsInfinity(d): writer.WriteNumberValue(d); break;
                    case float f when !float.IsNaN(f) && !float.IsInfinity(f): writer.WriteNumberValue(f); break;
                    case RawJson raw: writer.WriteRawValue(raw.Text); break;
                    default: writer.WriteStringValue(TextOf(pair.Value)); break;
                }
            }
            writer.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    // ------------------------------------------------------------------ reading --

    /// <summary>The source's records in their stable order.</summary>
    private async IAsyncEnumerable<IDictionary<string, object?>> ReadSourceAsync(IntegrationSource source, [EnumeratorCancellation] CancellationToken ct)
    {
        if (source.IsHealth)
        {
            await foreach (var text in ReadHealthTextsAsync(source, ct).ConfigureAwait(false))
                foreach (var row in HealthRows(source, text))
                {
                    ct.ThrowIfCancellationRequested();
                    yield return row;
                }
            yield break;
        }

        switch (source.Kind)
        {
            case IntegrationSourceKind.Database:
            {
                var profile = await ResolveProfileAsync(source, ct).ConfigureAwait(false);
                await foreach (var row in ReadDatabaseAsync(_providers.GetProviderFor(profile), profile, source, ct).ConfigureAwait(false))
                    yield return row;
                break;
            }
            case IntegrationSourceKind.Sqlite:
            {
                var profile = FileSourceProvider.SqliteProfile(source);
                await foreach (var row in ReadDatabaseAsync(_providers.GetProvider(DatabaseType.Sqlite), profile, source, ct).ConfigureAwait(false))
                    yield return row;
                break;
            }
            case IntegrationSourceKind.Odbc or IntegrationSourceKind.OleDb:
                await foreach (var row in FileSourceProvider.ReadRecordsAsync(source, source.Connection, ct).ConfigureAwait(false))
                    yield return row;
                break;
            default:
                foreach (var file in SourceFiles(source))
                {
                    var one = file == source.FilePath ? source : WithFile(source, file);
                    await foreach (var row in FileSourceProvider.ReadRecordsAsync(one, null, ct).ConfigureAwait(false))
                        yield return row;
                }
                break;
        }
    }

    private async Task<ConnectionProfile> ResolveProfileAsync(IntegrationSource source, CancellationToken ct) =>
        ProfileLookup.Resolve(await _profiles.GetAllAsync(ct).ConfigureAwait(false), source.ProfileEnvironment, source.ProfileName,
            Localizer.T("Integration.Role.Source"));

    private static async IAsyncEnumerable<IDictionary<string, object?>> ReadDatabaseAsync(IDatabaseProvider provider, ConnectionProfile profile,
        IntegrationSource source, [EnumeratorCancellation] CancellationToken ct)
    {
        var origin = source.ObjectKind == SourceKind.Query ? DataOrigin.Query(source.Query) : DataOrigin.Table(source.ObjectName.Trim());
        var where = source.ApplyWhere == false ? "" : source.Where.Trim();
        await foreach (var page in provider.StreamPagesAsync(profile, origin, Math.Max(1, source.PageSize), where, null, ct).ConfigureAwait(false))
            foreach (var row in page)
                yield return row;
    }

    /// <summary>The files of a file source: the file itself, or the folder's files matching the pattern in
    /// name order.</summary>
    private static IEnumerable<string> SourceFiles(IntegrationSource source)
    {
        if (!Directory.Exists(source.FilePath)) return [source.FilePath];
        var pattern = string.IsNullOrWhiteSpace(source.FolderPattern) ? "*" : source.FolderPattern.Trim();
        return Directory.EnumerateFiles(source.FilePath, pattern,
                source.FolderRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
    }

    private static IntegrationSource WithFile(IntegrationSource source, string file)
    {
        var copy = JsonSerializer.Deserialize<IntegrationSource>(JsonSerializer.Serialize(source))!;
        copy.FilePath = file;
        return copy;
    }

    /// <summary>The texts of a health source: a file, each file of a folder, or a text column of a profile's
    /// table or query.</summary>
    private async IAsyncEnumerable<string> ReadHealthTextsAsync(IntegrationSource source, [EnumeratorCancellation] CancellationToken ct)
    {
        if (source.MessageInput == HealthMessageInput.DatabaseColumn)
        {
            var profile = await ResolveProfileAsync(source, ct).ConfigureAwait(false);
            var column = source.MessageColumn.Trim();
            await foreach (var row in ReadDatabaseAsync(_providers.GetProviderFor(profile), profile, source, ct).ConfigureAwait(false))
                if (TextOf(Lookup(row, column)) is { Length: > 0 } text)
                    yield return text;
            yield break;
        }

        var encoding = EncodingResolver.ResolveEncoding(source.Encoding);
        IEnumerable<string> files = source.MessageInput == HealthMessageInput.Folder || Directory.Exists(source.FilePath)
            ? SourceFiles(source)
            : [source.FilePath];
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            yield return await Task.Run(() => File.ReadAllText(file, encoding), ct).ConfigureAwait(false);
        }
    }

    /// <summary>The rows of one health text: one per HL7 message (fields keyed <c>SEG-n</c>, a repeated segment
    /// <c>SEG(k)-n</c>), or the FHIR / TISS readers' own rows.</summary>
    private static IEnumerable<IDictionary<string, object?>> HealthRows(IntegrationSource source, string text)
    {
        switch (source.MessageFormat)
        {
            case HealthMessageFormat.Fhir:
                foreach (var row in FhirResource.Rows(text, source.RowPer, false, NullIfEmpty(source.FormatVersion)))
                    yield return row!;
                break;
            case HealthMessageFormat.Tiss:
                foreach (var row in TissGuide.Rows(text, source.RowPer))
                    yield return row!;
                break;
            default:
                foreach (var message in Hl7Message.ParseAll(text))
                {
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    var seen = new Dictionary<string, int>(StringComparer.Ordinal);
                    foreach (var segment in message.Segments)
                    {
                        var occurrence = seen[segment.Name] = seen.TryGetValue(segment.Name, out var n) ? n + 1 : 1;
                        var prefix = occurrence == 1 ? segment.Name : $"{segment.Name}({occurrence})";
                        for (var i = 1; i < segment.Fields.Length; i++)
                            if (segment.Fields[i].Length > 0)
                                row[$"{prefix}-{i}"] = segment.Name == "MSH" && i <= 2 ? segment.Fields[i] : message.Unescape(segment.Fields[i]);
                    }
                    if (message.Problems.Count > 0) row["_problems"] = string.Join("; ", message.Problems);
                    yield return row;
                }
                break;
        }
    }

    private static string? NullIfEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
