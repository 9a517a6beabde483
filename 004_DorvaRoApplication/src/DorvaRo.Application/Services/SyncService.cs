/*
 * Copies a source table into a destination and provides the helpers that the page writers rely on.
 * The service keeps its injected repository and provider factory plus optional collaborators, and
 * each optional one is null-checked or guarded before use. Run state is nested: SyncRun holds the
 * destination and pipeline fields and reaches its counters through RunState. RunState's Parent, a
 * KeyFilterState, carries the operation, the progress sink, the cancellation token and the owning
 * service. Static helpers build normalized row keys, the watermark predicate and batch sizes,
 * while RunWithRetryAsync uses IsTransientException to retry transient faults. Postback runs are
 * validated first and then get a destination built with decrypted secrets.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Application.Services.Postback;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Domain.Observability;
using DorvaRo.Domain.Services;
using DorvaRo.Localization;
using Microsoft.Extensions.Logging;
using Resources;
using ConfigException = DorvaRo.Application.Services.Integration.IntegrationConfigException;

namespace DorvaRo.Application.Services;

/// <summary>
/// Synchronises a source table into a destination, for both the CLI and the GUI.
/// </summary>
public sealed partial class SyncService : ISyncService
{
    private readonly IProfileRepository _repo;
    private readonly IProviderFactory _factory;
    private readonly ILogger<SyncService> _log;
    /// <summary>
    /// The optional collaborators may stay null: history recording is then skipped, postback
    /// validation fails without destinations and secrets, and failure logging is skipped.
    /// </summary>
    private readonly ISyncHistory? _history;
    private readonly ISyncCheckpoint? _checkpoint;
    private readonly ILicenseGate? _license;
    private readonly IIntegrationDestinationFactory? _destinations;
    private readonly IIntegrationSecrets? _secrets;
    private readonly IPostbackFailureLog? _postbackFailures;

    /// <summary>
    /// Used by EffectiveBatchSize as the floor for large SQLite pages.
    /// </summary>
    internal const int SqliteMinBatch = 50_000;
    /// <summary>
    /// Total attempts made by RunWithRetryAsync, counting the first one.
    /// </summary>
    private const int MaxTransientAttempts = 3;

    public SyncService(
        IProfileRepository repo,
        IProviderFactory factory,
        ILogger<SyncService>? logger = null,
        ISyncHistory? history = null,
        ISyncCheckpoint? checkpoint = null,
        ILicenseGate? license = null,
        IIntegrationDestinationFactory? destinations = null,
        IIntegrationSecrets? secrets = null,
        IPostbackFailureLog? postbackFailures = null)
    {
        _repo = repo;
        _factory = factory;
        // Falling back to a null logger lets every logging call skip a null check.
        _log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<SyncService>.Instance;
        _history = history;
        _checkpoint = checkpoint;
        _license = license;
        _destinations = destinations;
        _secrets = secrets;
        _postbackFailures = postbackFailures;
    }

    /// <summary>
    /// On SQLite, outside changed-rows mode, a page of 10,000 rows or more is
    /// raised to at least the SQLite minimum batch; smaller pages stay as set.
    /// </summary>
    internal static int EffectiveBatchSize(SyncOperation l, ConnectionProfile m)
    {
        // Example: on SQLite a PageSize of 20,000 becomes 50,000, while 5,000 stays 5,000 and
        // 60,000 stays 60,000. Other databases and Postback mode keep PageSize unchanged.
        if (m.Type != DatabaseType.Sqlite || l.Mode == SyncMode.Postback || l.PageSize < 10_000)
        {
            return l.PageSize;
        }

        return Math.Max(l.PageSize, SqliteMinBatch);
    }

    /// <summary>
    /// Tells whether an exception, or any of its inner exceptions, carries a
    /// message that marks a transient fault.
    /// </summary>
    internal static bool HasTransientMessage(Exception l)
    {
        // Walks the exception and its whole inner chain, so a transient fault wrapped by a driver
        // or a caller is still found.
        for (Exception? m = l; m != null; m = m.InnerException)
        {
            string n = m.Message;
            // The first three markers match regardless of case; the last one must match exactly.
            if (n.Contains(LocalizedStrings.Ei(), StringComparison.OrdinalIgnoreCase)
                || n.Contains(LocalizedStrings.EJ(), StringComparison.OrdinalIgnoreCase)
                || n.Contains(LocalizedStrings.Ej(), StringComparison.OrdinalIgnoreCase)
                || n.Contains(LocalizedStrings.EK(), StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks a postback operation can run at all before any destination work
    /// starts, including that its destination passes validation.
    /// </summary>
    private void ValidatePostback(SyncOperation l)
    {
        // The checks run in order and the first one that fails throws, so one problem is reported
        // per call; only destination flaws are reported together.
        PostbackOptions m = l.Postback ?? throw new InvalidOperationException(Localizer.T(LocalizedStrings.El()));

        // A postback with neither inserts nor updates enabled would deliver nothing.
        if (m.OnInsert == false && m.OnUpdate == false)
        {
            throw new InvalidOperationException(Localizer.T(LocalizedStrings.EM()));
        }

        // The timeout must lie between 1 and 600 seconds inclusive.
        if (m.TimeoutSeconds < 1 || m.TimeoutSeconds > 600)
        {
            throw new InvalidOperationException(Localizer.T(LocalizedStrings.Em()));
        }

        if (!string.IsNullOrWhiteSpace(l.TieBreakColumns))
        {
            throw new InvalidOperationException(Localizer.T(LocalizedStrings.EN()));
        }

        // Postback runs reject tie-break columns, temp staging, duplicate-key skipping and
        // unordered streaming. ProcessPageAsync writes one row at a time with duplicate skipping
        // off.
        if (l.UseTempStaging || l.SkipDuplicateKeyErrors || l.StreamWithoutOrdering)
        {
            throw new InvalidOperationException(Localizer.T(LocalizedStrings.En()));
        }

        // CreateDestination and UnprotectPairValue use both collaborators without null checks, so
        // a missing one is caught here first.
        if (_destinations == null || _secrets == null)
        {
            throw new InvalidOperationException(Localizer.T(LocalizedStrings.EO()));
        }

        IReadOnlyList<string> flaws = _destinations.Validate(m.Destination);

        if (flaws.Count > 0)
        {
            // All destination flaws are reported together, one per line.
            throw new InvalidOperationException(string.Join(Environment.NewLine, flaws));
        }
    }

    /// <summary>
    /// Builds the destination, decrypting each of its stored credentials first.
    /// </summary>
    private IIntegrationDestination CreateDestination(PostbackOptions l)
    {
        Dictionary<string, string> m;
        try
        {
            // Names are compared regardless of case, so two secrets whose names differ only in
            // case make ToDictionary throw, and that failure is wrapped like a decryption failure.
            m = l.Destination.Secrets.ToDictionary(j => j.Key, UnprotectPairValue, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception j) when (j is not OperationCanceledException)
        {
            // Cancellation passes through unwrapped; every other failure becomes an
            // InvalidOperationException that keeps the original as its inner exception.
            throw new InvalidOperationException(
                Localizer.T(LocalizedStrings.Eo(), j.Message), j);
        }

        return _destinations!.Create(l.Destination, m);
    }

    /// <summary>
    /// Decrypts a stored credential. A missing secret store or a value that
    /// cannot be decrypted fails with a localised message.
    /// </summary>
    private string UnprotectSecret(string l)
    {
        if (_secrets == null)
        {
            throw new InvalidOperationException(Localizer.T(LocalizedStrings.Ek(), new object[1] { LocalizedStrings.EL() }));
        }

        try
        {
            return _secrets.Unprotect(l);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Only format and cryptographic failures are wrapped here; any other exception from
            // the secret store propagates unchanged.
            throw new InvalidOperationException(Localizer.T(LocalizedStrings.Ek(), new object[1] { ex.Message }), ex);
        }
    }

    /// <summary>
    /// Operation-wide context reached through RunState.Parent: the operation, its progress sink and
    /// token, and the owning service. The column matches below ignore case.
    /// </summary>
    private sealed class KeyFilterState
    {
        public IProgress<SyncProgress>? progress;
        public SyncService Owner;
        public SyncOperation operation;
        public CancellationToken cancellationToken;

        internal bool MatchesKeyColumn(ColumnSchema l) => l.ColumnName.Equals(operation.KeyColumn, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The configured watermark name is trimmed before comparing and must not be null.
        /// </summary>
        internal bool MatchesWatermarkColumn(ColumnSchema l) => l.ColumnName.Equals(operation.WatermarkColumn!.Trim(), StringComparison.OrdinalIgnoreCase);
        internal bool IsNotEffectiveKey(string l) => !operation.EffectiveKeyColumns.Contains(l, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counters and timing for one run, reported through ReportProgress and written to history by
    /// RecordHistoryAsync.
    /// </summary>
    private sealed class RunState
    {
        public long sourceCount;
        public long processed;
        public long rowsInPage;
        public long inserted;
        public long updated;
        public Stopwatch sw;
        public DateTime start;
        public string srcName;
        public string dstName;
        public long duplicatesSkipped;
        public bool checkpoints;
        public string signature;
        public long readTicks;
        public long writeTicks;

        public DorvaRoTelemetry.OperationScope? telemetry;

        public KeyFilterState Parent;

        internal void ReportProgress(SyncPhase l, string m, SyncProgressKind n = default)
        {
            IProgress<SyncProgress>? p = Parent.progress;
            if (p == null)
            {
                // Without a progress sink, reporting does nothing.
                return;
            }

            // Processed includes the rows of the page in progress, while RowsPerSecond uses only
            // finished pages. Example: 3,000 processed after 10 seconds gives 300; before any time
            // has elapsed the rate is 0.
            p.Report(new SyncProgress
            {
                Phase = l,
                Kind = n,
                Message = m,
                Total = sourceCount,
                Processed = processed + rowsInPage,
                Inserted = inserted,
                Updated = updated,
                RowsPerSecond = (sw.Elapsed.TotalSeconds > 0) ? (processed / sw.Elapsed.TotalSeconds) : 0
            });
        }

        /// <summary>
        /// Appends the run to the history store when there is one; a failure
        /// there is logged rather than thrown.
        /// </summary>
        internal async Task RecordHistoryAsync(SyncResult l, bool m)
        {
            if (Parent.Owner._history == null)
            {
                return;
            }

            try
            {
                // CancellationToken.None lets a cancelled run still be recorded; Cancelled comes
                // from the caller's flag.
                await Parent.Owner._history.AppendAsync(new SyncRunRecord
                {
                    Kind = (Parent.operation.FromCli ? RunKind.CliJob : RunKind.Sync),
                    TimestampUtc = start,
                    SourceProfile = srcName,
                    TargetProfile = dstName,
                    SourceTable = Parent.operation.SourceTableName,
                    DestTable = Parent.operation.DestTableNameOrDefault,
                    Mode = Parent.operation.Mode,
                    DryRun = Parent.operation.DryRun,
                    Success = l.Success,
                    Cancelled = m,
                    TotalRecords = l.TotalRecords,
                    Inserted = l.Inserted,
                    Updated = l.Updated,
                    DurationSeconds = sw.Elapsed.TotalSeconds,
                    Message = l.Message
                }, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                // A history failure is only logged, so it cannot change the run's outcome.
                Parent.Owner._log.LogWarning(ex, LocalizedStrings.GetStringEntry4420());
            }
        }
    }

    /// <summary>
    /// Reads a row's key: the value itself for a single-column key, or the array
    /// of its components for a composite one, null when any component is missing.
    /// </summary>
    internal static object? GetKeyValue(IDictionary<string, object> row, string l)
    {
        IReadOnlyList<string> list = KeyList.Split(l);

        if (list.Count <= 1)
        {
            // A single-column key is looked up by the whole key string, and its value is returned
            // as it is, including DBNull.
            return row.TryGetValue(l, out var value) ? value : null;
        }

        object?[] components = new object?[list.Count];

        for (int i = 0; i < list.Count; i++)
        {
            // Example: with key columns Id and Region, a row whose Region is DBNull yields null
            // for the whole key.
            if (!row.TryGetValue(list[i], out components[i]) || components[i] == null || components[i] is DBNull)
            {
                return null;
            }
        }

        return components;
    }

    internal static string? GetNormalizedKey(IDictionary<string, object> row, string l)
    {
        object? obj = GetKeyValue(row, l);

        // Composite components are normalized one by one and joined with the unit separator
        // (U+001F), so two keys match only when every component matches in order.
        return (obj is not object[] components)
            ? CompareService.NormalizeValue(obj)
            : string.Join('\u001F', components.Select(CompareService.NormalizeValue));
    }

    /// <summary>
    /// Builds the predicate that reads rows past a saved watermark, moved back by
    /// the lookback minutes when those are given.
    /// </summary>
    public static string WatermarkCondition(ISqlDialect dialect, ColumnSchema column, object? saved, int lookbackMinutes)
    {
        // Only date values are shifted. Example: a saved DateTime of 10:30 with 15 lookback
        // minutes becomes 10:15, so rows changed in that window are read again. Other types, and a
        // lookback of zero or less, leave the value unchanged.
        if (lookbackMinutes > 0)
        {
            saved = saved switch
            {
                DateTime d => d.AddMinutes(-lookbackMinutes),
                DateTimeOffset o => o.AddMinutes(-lookbackMinutes),
                _ => saved,
            };
        }

        // The dialect quotes the column and formats the value for its own SQL; saved is passed on
        // even when it is null.
        return dialect.QuoteIdentifier(column.ColumnName) + LocalizedStrings.EP() + dialect.FormatWatermark(saved!, column);
    }

    private static bool IsTransientException(Exception l)
    {
        // Checked first so a staging refusal is never retried, even when its inner exception is a
        // timeout; ApplyPageAsync handles it instead.
        if (l is TempStagingDeniedException)
        {
            return false;
        }

        if (l is TimeoutException or System.Net.Sockets.SocketException or System.IO.IOException)
        {
            return true;
        }

        // Prefer the provider's own claim over message strings, which differ
        // across drivers and locales.
        if (l is DbException db)
        {
            // IsTransient is read by reflection; when a provider exception lacks the property,
            // only its direct inner exception is checked.
            return db.GetType().GetProperty("IsTransient")?.GetValue(db) is true || db.InnerException is TimeoutException or System.Net.Sockets.SocketException or System.IO.IOException;
        }

        // Other exception types are judged by their inner chain, one level at a time through
        // recursion.
        return l.InnerException is { } inner && IsTransientException(inner);
    }

    /// <summary>
    /// Runs one read or write of a page, running it again after a short pause when it fails
    /// with a transient fault, up to <see cref="MaxTransientAttempts"/> attempts in all.
    /// </summary>
    private async Task<T> RunWithRetryAsync<T>(Func<CancellationToken, Task<T>> action, int page, string what, CancellationToken ct)
    {
        // Non-transient faults, cancellation and the fault of the last attempt all propagate,
        // because the catch filter no longer matches.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await action(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < MaxTransientAttempts && !ct.IsCancellationRequested && IsTransientException(ex))
            {
                _log.LogWarning(ex, "Transient failure while {Operation} page {Page} (attempt {Attempt} of {Max}); trying again",
                    what, page, attempt, MaxTransientAttempts);
                // The pause grows with each attempt: 1 second after the first failure and 2
                // seconds after the second. Cancellation during the pause throws
                // OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(attempt), ct).ConfigureAwait(false);
            }
        }
    }

    private string UnprotectPairValue(KeyValuePair<string, string> l)
    {
        // Used by CreateDestination as the ToDictionary value selector; any failure here is
        // wrapped there.
        return _secrets!.Unprotect(l.Value);
    }

    /// <summary>
    /// Predicate for rows still to insert; a row without a usable key counts as new.
    /// </summary>
    private sealed class NewRowFilter
    {
        public HashSet<string> found;

        public SyncRun.WriteRetryHost Owner;

        internal bool IsNewRow(IDictionary<string, object> l)
        {
            string? text = GetNormalizedKey(l, Owner.Owner.destKey);
            return text == null || !found.Contains(text);
        }
    }

    /// <summary>
    /// Predicate for rows already in the destination; a row without a usable key never counts as
    /// existing, which mirrors NewRowFilter.
    /// </summary>
    private sealed class ExistingLookup
    {
        public HashSet<string> found;
        public SyncRun.WriteRetryHost Owner;

        internal bool IsExistingRow(IDictionary<string, object> l)
        {
            string? text = GetNormalizedKey(l, Owner.Owner.destKey);
            return text != null && found.Contains(text);
        }
    }

    private sealed partial class SyncRun
    {
        public IReadOnlyList<ColumnMapping>? mappings;
        public string? destKey;
        public string? destTable;
        public string? runId;
        public IReadOnlyList<string>? postbackKeys;
        public string? postbackTemplate;
        public IIntegrationDestination? postback;
        /// <summary>
        /// Count shown in the once-a-second progress message of ProcessPageAsync.
        /// </summary>
        public long postbacks;
        public IDatabaseProvider? dstProvider;
        public ConnectionProfile? dstProfile;
        public IReadOnlyList<string>? destCols;
        /// <summary>
        /// Rows a postback run left unwritten because their insert or update case was switched off.
        /// </summary>
        public long skipped;
        public CultureInfo callerCulture;
        public CultureInfo callerUiCulture;
        public IDatabaseProvider srcProvider;
        public ConnectionProfile srcProfile;
        public int pageSize;
        public CancellationTokenSource pipeCts;
        public Channel<ValueTuple<int, List<IDictionary<string, object>>>> channel;
        public Exception producerError;
        public bool countSeen;
        public Task<long>? countTask;
        public CancellationTokenSource countCts;
        /// <summary>
        /// Read by each write that can stage; ApplyPageAsync clears it once the destination denies
        /// temp staging, and it stays off for the rest of the run.
        /// </summary>
        public bool useStaging;
        /// <summary>
        /// Writes in flight, each with its page number and rows; each task's result has the shape
        /// ApplyPageAsync returns, written rows and existing rows.
        /// </summary>
        public Queue<ValueTuple<int, List<IDictionary<string, object>>, Task<ValueTuple<long, int>>>> inFlight;
        public object? lastKey;
        public RunState RunState;

        /// <summary>
        /// Throws when a source column has no mapping; the match ignores case.
        /// </summary>
        internal string ResolveDestColumn(string l) => mappings!.FirstOrDefault((ColumnMapping m) => m.SourceColumn.Equals(l, StringComparison.OrdinalIgnoreCase))?.DestColumn ?? throw new InvalidOperationException(Localizer.T(LocalizedStrings.Ec(), new object[2] { l, l }));

        internal void RecordDuplicateSkip(IDictionary<string, object> row, string l)
        {
            // Passed to the bulk inserts as their duplicate callback. Each call adds to the count
            // and reports a warning naming the key, with the components of a composite key joined
            // and a placeholder when the key is missing.
            RunState.duplicatesSkipped++;
            object? value = GetKeyValue(row, destKey!);
            string key = value is object[] array
                ? string.Join(LocalizedStrings.j(), array)
                : value?.ToString() ?? LocalizedStrings.h();
            RunState.ReportProgress(SyncPhase.Processing, Localizer.T(LocalizedStrings.agU(), new object[2] { key, l }), SyncProgressKind.Warning);
        }

        internal void RecordPostbackFailure(IDictionary<string, object> row, string l, string m, string n, string o)
        {
            // The key is read with destKey as a single column name, not split as GetKeyValue does;
            // a missing or null value gives the placeholder.
            string a = row.TryGetValue(destKey!, out object? value)
                ? value?.ToString() ?? LocalizedStrings.h()
                : LocalizedStrings.h();
            // The failure is appended only when a failure log exists, and the method then throws
            // in every case, so callers never carry on after it. The message names the log's
            // location when there is one.
            RunState.Parent.Owner._postbackFailures?.Append(
                new PostbackFailure(DateTimeOffset.UtcNow, RunState.Parent.operation.JobName ?? destTable!, destTable, destKey, a, l, m, n));
            throw new InvalidOperationException(Localizer.T(
                LocalizedStrings.agu(),
                a,
                o,
                n) + (RunState.Parent.Owner._postbackFailures == null
                    ? LocalizedStrings.h()
                    : LocalizedStrings.Cm() + Localizer.T(LocalizedStrings.agV(), RunState.Parent.Owner._postbackFailures.Location)));
        }

        /// <summary>
        /// Builds a job's envelope and, when it carries a template, renders its
        /// payload. A template that cannot render records a failure and fails the run.
        /// </summary>
        internal DeliveryEnvelope BuildPostbackEnvelope(IDictionary<string, object> row, string l, long m)
        {
            PostbackOptions postback = RunState.Parent.operation.Postback!;
            // One timestamp feeds both the envelope and the template bindings, so the two agree.
            DateTimeOffset deliveredAt = DateTimeOffset.UtcNow;

            DeliveryEnvelope delivery = global::DorvaRo.Application.Services.Postback.PostbackMessage.Build(
                runId!,
                m,
                RunState.Parent.operation.JobName ?? destTable!,
                destTable!,
                postbackKeys!,
                row,
                l,
                postback.IncludeRow,
                deliveredAt);

            // Without a template, the envelope is returned just as PostbackMessage.Build made it.
            if (postbackTemplate is null)
            {
                return delivery;
            }

            // Bindings resolve regardless of case. seq is the row's sequence number m and next is
            // m + 1, for example 2,004 and 2,005. The date bindings use local time, while the
            // formatted one uses UTC and the invariant culture.
            var bindings = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                [LocalizedStrings.Fn()] = delivery.DeliveryId,
                [LocalizedStrings.Fp()] = l,
                [LocalizedStrings.FQ()] = LocalizedStrings.Fq(),
                [LocalizedStrings.FP()] = destKey,
                [LocalizedStrings.ed()] = row.TryGetValue(destKey!, out object? keyValue) ? keyValue : null,
                [LocalizedStrings.FO()] = RunState.Parent.operation.JobName ?? destTable,
                [LocalizedStrings.Fo()] = destTable,
                [LocalizedStrings.FR()] = deliveredAt.UtcDateTime.ToString(LocalizedStrings.Fr(), CultureInfo.InvariantCulture),
                [LocalizedStrings.fJ()] = runId,
                ["uuid"] = delivery.DeliveryId,
                ["date"] = deliveredAt.LocalDateTime.Date,
                ["seq"] = m,
                ["now"] = deliveredAt.LocalDateTime,
                ["next"] = m + 1,
            };

            try
            {
                // with copies the envelope and replaces only Payload.
                return delivery with
                {
                    Payload = PostbackTemplate.Render(postbackTemplate, bindings, row,
                        new TransformContext(m, runId!)),
                };
            }
            catch (Exception f) when (f is FormatException or ConfigException or JsonException
                                         or InvalidCastException or OverflowException)
            {
                // Only the listed render errors are recorded. RecordPostbackFailure then throws
                // its own exception, and that is the one the caller sees.
                RecordPostbackFailure(row, l, delivery.DeliveryId, LocalizedStrings.df(), LocalizedStrings.df());
                throw;
            }
        }
    }
}
