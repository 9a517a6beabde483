using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Observability;

/// <summary>
/// DorvaRo's own instrumentation. The Domain speaks <see cref="ActivitySource"/> / <see cref="Meter"/>
/// and nothing else — exporters, sample rates and the wire format are the host's business.
/// </summary>
/// <remarks>
/// <para>
/// Spans answer "what happened"; metrics — registered once, here — answer "how often, how fast,
/// and is work piling up", and <c>active</c> is the number that says whether operations are piling up.
/// </para>
/// <para>
/// Anything naming a connection, an object or a job is only recorded while
/// <see cref="IncludeNames"/> is on.
/// </para>
/// </remarks>
public static partial class DorvaRoTelemetry
{
    public const string ActivitySourceName = "dorvaro.operations";
    public const string MeterName = "dorvaro.operations";
    public const string ServiceName = "dorvaro";
    /// <summary>The deployment environment reported when the settings name none.</summary>
    public const string ProductTrack = "production";
    /// <summary>The runtime's own meter, exported when runtime metrics are on.</summary>
    public const string RuntimeMeterName = "System.Runtime";

    public const string OperationExport = "export";
    public const string OperationCopy = "copy";
    public const string OperationCompare = "compare";
    public const string OperationSend = "send";

    public const string ResultSuccess = "success";
    public const string ResultError = "error";
    public const string ResultCancelled = "cancelled";

    /// <summary>
    /// The source and the meter share one name, which is what hosts subscribe to.
    /// </summary>
    private static readonly ActivitySource Source = new(ActivitySourceName);
    private static readonly Meter Meter = new(MeterName);

    private static readonly Histogram<double> Duration =
        Meter.CreateHistogram<double>("dorvaro.operation.duration", unit: "ms",
            description: "Wall-clock time of one export, copy, comparison or send.");

    private static readonly Counter<long> Rows =
        Meter.CreateCounter<long>("dorvaro.operation.rows", unit: "{row}",
            description: "Rows processed (copied, sent or enumerated).");

    private static readonly Counter<long> Errors =
        Meter.CreateCounter<long>("dorvaro.operation.errors", unit: "{operation}",
            description: "Operations that ended in an error, after any retries were exhausted.");

    private static readonly Counter<long> Cancelled =
        Meter.CreateCounter<long>("dorvaro.operation.cancelled", unit: "{operation}",
            description: "Operations that were cancelled before they finished.");

    /// <summary>
    /// Incremented when an OperationScope is built and decremented in its Dispose, both tagged only
    /// by operation, so each pair lands on the same series.
    /// </summary>
    private static readonly UpDownCounter<long> Active =
        Meter.CreateUpDownCounter<long>("dorvaro.operation.active", unit: "{operation}",
            description: "Operations currently running. The one number that says whether exports are piling up.");

    private static readonly Counter<long> Outcomes =
        Meter.CreateCounter<long>("dorvaro.operation.outcomes", unit: "{row}",
            description: "Per-row outcomes of bulk writes — units a batch saved on the fallback path (send), or skipped as already present (copy --upsert).");

    /// <summary>
    /// AsyncLocal, so the job name flows into async work started inside StartJob and reverts when
    /// the JobScope is disposed.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentJob = new();

    private static readonly Histogram<double> QueueWait =
        Meter.CreateHistogram<double>("dorvaro.run.queue.wait", unit: "s",
            description: "Time a run waited in its queue before it started.");

    private static readonly Counter<long> Runs =
        Meter.CreateCounter<long>("dorvaro.runs", unit: "{slot}",
            description: "Runs that finished, by queue, origin and status.");

    private static readonly Histogram<double> RunDuration =
        Meter.CreateHistogram<double>("dorvaro.run.duration", unit: "s",
            description: "Wall-clock time of one run.");

    private static readonly Histogram<double> RunCpu =
        Meter.CreateHistogram<double>("dorvaro.job.cpu.seconds", unit: "s",
            description: "CPU time one run consumed.");

    private static readonly Histogram<long> RunMemoryPeak =
        Meter.CreateHistogram<long>("dorvaro.job.memory.peak.bytes", unit: "By",
            description: "Peak memory of one run.");

    private static readonly Counter<long> LimitHit =
        Meter.CreateCounter<long>("dorvaro.run.limit.hit", unit: "{slot}",
            description: "Runs that hit a resource limit.");

    private static readonly Counter<long> ApiRequests =
        Meter.CreateCounter<long>("dorvaro.api.requests", unit: "{request}",
            description: "API requests handled.");

    private static readonly Histogram<double> ApiDuration =
        Meter.CreateHistogram<double>("dorvaro.api.request.duration", unit: "ms",
            description: "Time taken to handle one API request.");

    /// <summary>
    /// When on, connection, object and job names are added as tags; off unless the host turns it on.
    /// </summary>
    public static bool IncludeNames { get; set; }

    /// <summary>
    /// Always returns a scope. The activity is null when nothing listens, and metrics are still
    /// recorded.
    /// </summary>
    public static OperationScope Start(string operation)
    {
        var activity = Source.StartActivity("dorvaro." + operation, ActivityKind.Internal);
        return new OperationScope(operation, activity);
    }

    /// <summary>
    /// Names a background job — an export or a comparison the caller only gets back as a
    /// handle to poll. Operations started while it runs carry its name. Without a current
    /// activity, the parent is taken from the <see cref="TraceParentVariable"/> environment variable.
    /// </summary>
    public static IDisposable StartJob(string name, string type)
    {
        // A parent from the environment is used only when there is no in-process current activity.
        var parent = Activity.Current is null ? ParentFromEnvironment() : default;

        // default means the variable was missing or did not parse, so the activity starts
        // normally.
        var activity = parent == default
            ? Source.StartActivity("job.name", ActivityKind.Internal)
            : Source.StartActivity("job.name", ActivityKind.Internal, parent);
        // Lowercased, so "Export" and "export" give one tag value.
        activity?.SetTag("job.type", type.ToLowerInvariant());
        // An empty name is never tagged.
        if (IncludeNames && name.Length > 0)
        {
            activity?.SetTag("job.name", name);
        }

        // Keeping the outer name lets nested jobs restore it when they are disposed.
        var previous = CurrentJob.Value;
        CurrentJob.Value = name;
        return new JobScope(activity, previous);
    }

    private static ActivityContext ParentFromEnvironment()
    {
        var raw = Environment.GetEnvironmentVariable(TraceParentVariable);
        // A missing or malformed value yields default, meaning no parent.
        return ActivityContext.TryParse(raw, traceState: null, out var context) ? context : default;
    }

    /// <summary>
    /// Enum values without a case map to "unknown" instead of throwing.
    /// </summary>
    public static string DatabaseName(DatabaseType type) => type switch
    {
        DatabaseType.SqlServer => "sqlserver",
        DatabaseType.PostgreSql => "postgresql",
        DatabaseType.TimescaleDb => "timescaledb",
        DatabaseType.MySql => "mysql",
        DatabaseType.MariaDb => "mariadb",
        DatabaseType.OracleDatabase => "oracle",
        DatabaseType.Firebird => "firebird",
        DatabaseType.Sqlite => "sqlite",
        DatabaseType.Iris => "iris",
        DatabaseType.Cache => "cache",
        _ => "unknown"
    };

    /// <summary>
    /// Tracks one operation from the first row to the last. Built through
    /// <see cref="DorvaRoTelemetry.Start"/>; safe to dispose with nothing recorded.
    /// </summary>
    public sealed class OperationScope : IDisposable
    {
        private readonly string _operation;
        private readonly Activity? _activity;
        /// <summary>
        /// Tags copied onto every metric this scope records. BatchSize and Detail go to the span
        /// only.
        /// </summary>
        private readonly List<KeyValuePair<string, object?>> _tags = [];
        private readonly long _started = Stopwatch.GetTimestamp();

        /// <summary>
        /// Starts as an error, so a scope disposed without Succeeded, WasCancelled or Failed counts
        /// as one.
        /// </summary>
        private string _result = ResultError;
        private string? _errorType;
        private long _rows;
        private long _reported;
        private bool _closed;

        internal OperationScope(string operation, Activity? activity)
        {
            _operation = operation;
            _activity = activity;
            Tag("operation", operation);

            // The job name is captured once, at construction.
            if (IncludeNames && CurrentJob.Value is { Length: > 0 } job)
            {
                Tag("job.name", job);
            }

            Active.Add(1, new KeyValuePair<string, object?>("operation", operation));
        }

        public OperationScope From(DatabaseType type) => From(DorvaRoTelemetry.DatabaseName(type));
        public OperationScope To(DatabaseType type) => To(DorvaRoTelemetry.DatabaseName(type));
        public OperationScope From(string kind) => Tag("source.kind", kind);
        public OperationScope To(string kind) => Tag("destination.kind", kind);
        /// <summary>
        /// Lowercased so case variants share one tag value.
        /// </summary>
        public OperationScope Mode(string mode) => Tag("dorvaro.mode", mode.ToLowerInvariant());

        /// <summary>
        /// Which connection and which object took part. No credentials by construction, and a
        /// no-op while <see cref="IncludeNames"/> is off.
        /// </summary>
        public OperationScope Names(string? sourceConnection, string? destinationConnection, string? objectName)
        {
            if (!IncludeNames)
            {
                return this;
            }

            if (!string.IsNullOrWhiteSpace(sourceConnection))
            {
                Tag("source.name", sourceConnection);
            }

            if (!string.IsNullOrWhiteSpace(destinationConnection))
            {
                Tag("destination.name", destinationConnection);
            }

            if (!string.IsNullOrWhiteSpace(objectName))
            {
                Tag("dorvaro.object.name", objectName);
            }

            return this;
        }

        public OperationScope BatchSize(int size)
        {
            _activity?.SetTag("dorvaro.batch.size", size);
            return this;
        }

        /// <summary>
        /// A named figure for the span only, rounded to one decimal; no metric is recorded.
        /// </summary>
        public OperationScope Detail(string name, double value)
        {
            _activity?.SetTag("dorvaro." + name, Math.Round(value, 1));
            return this;
        }

        /// <summary>
        /// Records rows as they land rather than only at the end: an export is minutes of work
        /// and the last thing it does is write, so a tally taken once at the end would measure
        /// every slow export as unfinished.
        /// </summary>
        public void Progress(long totalSoFar)
        {
            // Only the increase is counted: Progress(100) then Progress(250) adds 150. An equal or
            // lower total adds nothing, and nothing is added after close.
            var delta = totalSoFar - _reported;
            if (delta <= 0 || _closed)
            {
                return;
            }

            _reported = totalSoFar;
            Rows.Add(delta, RowTags());
        }

        /// <summary>
        /// Classifies rows by what happened to them — an outcome label the operation's own vocabulary
        /// supplies — so a dashboard can tell work that wrote a row from work that found one already
        /// present. Also lands on the span.
        /// </summary>
        public OperationScope Outcome(string outcome, long rows)
        {
            // Zero or negative rows record nothing.
            if (rows > 0)
            {
                // The outcome goes on this copy only, so it never leaks into later row or duration
                // tags.
                var tags = RowTags();
                tags.Add("outcome", outcome);
                Outcomes.Add(rows, tags);
                // A repeated outcome label overwrites the span tag, while the metric keeps
                // accumulating.
                _activity?.SetTag("dorvaro.outcome." + outcome, rows);
            }

            return this;
        }

        public void Succeeded(long rows) => Finish(ResultSuccess, rows, errorType: null);
        public void WasCancelled(long rows) => Finish(ResultCancelled, rows, errorType: null);

        /// <summary>
        /// The short exception type name becomes error.type; no exception gives "Error".
        /// </summary>
        public void Failed(long rows, Exception? error = null) =>
            Finish(ResultError, rows, error?.GetType().Name ?? "Error");

        private OperationScope Tag(string name, string value)
        {
            // Last write wins: calling From twice leaves one source.kind tag, not two.
            _tags.RemoveAll(t => t.Key == name);
            _tags.Add(new KeyValuePair<string, object?>(name, value));
            _activity?.SetTag(name, value);
            return this;
        }

        /// <summary>
        /// Builds a fresh TagList on every call, so callers can add tags without touching _tags.
        /// </summary>
        private TagList RowTags(bool withResult = false)
        {
            var tags = new TagList();
            foreach (var tag in _tags)
            {
                tags.Add(tag);
            }

            if (withResult)
            {
                tags.Add("operation.result", _result);
            }

            return tags;
        }

        /// <summary>
        /// Only the first Finish counts; later calls, and calls after Dispose, are ignored.
        /// </summary>
        private void Finish(string result, long rows, string? errorType)
        {
            if (_closed)
            {
                return;
            }

            // Whatever was recorded incrementally is already counted; only the remainder goes in,
            // so the documented semantics survive failure and cancellation too.
            Progress(rows);

            _result = result;
            // Clamped for the span: Failed(-5) reports 0 rows.
            _rows = Math.Max(0, rows);
            _errorType = errorType;
            // The result is set before Dispose so its metrics and span carry it.
            Dispose();
        }

        public void Dispose()
        {
            if (_closed)
            {
                return;
            }

            // Set first, so a second Dispose returns at once and later Progress calls are ignored.
            _closed = true;
            Active.Add(-1, new KeyValuePair<string, object?>("operation", _operation));

            // The tags include the result, so durations split by success, error and cancelled.
            var tags = RowTags(withResult: true);
            Duration.Record(Stopwatch.GetElapsedTime(_started).TotalMilliseconds, tags);

            // A success increments neither counter; successes show only in the duration count.
            if (_result == ResultError)
            {
                Errors.Add(1, tags);
            }
            else if (_result == ResultCancelled)
            {
                Cancelled.Add(1, tags);
            }

            if (_activity is null)
            {
                return;
            }

            _activity.SetTag("operation.result", _result);
            _activity.SetTag("dorvaro.rows", _rows);
            if (_result == ResultError)
            {
                _activity.SetTag("error.type", _errorType ?? "Error");
                _activity.SetStatus(ActivityStatusCode.Error);
            }
            else if (_result == ResultSuccess)
            {
                _activity.SetStatus(ActivityStatusCode.Ok);
            }

            _activity.Dispose();
        }
    }

    private sealed class JobScope(Activity? activity, string? previous) : IDisposable
    {
        public void Dispose()
        {
            // Restores the outer job name, or null when there was none.
            CurrentJob.Value = previous;
            activity?.Dispose();
        }
    }
}
