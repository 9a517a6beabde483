using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace DorvaRo.Domain.Observability;

/// <summary>
/// What one run costs: how long it waited in its queue, how long it took, the CPU and peak
/// memory it used and whether it hit its memory limit.
/// </summary>
/// <remarks>
/// <c>origin</c> is a tag, never a separate instrument, so every backend charts it.
/// </remarks>
public static partial class DorvaRoTelemetry
{
    public const string TraceParentVariable = "TRACEPARENT";
    public const string RunOriginVariable = "DORVARO_RUN_ORIGIN";
    public const string RunQueueVariable = "DORVARO_RUN_QUEUE";

    /// <summary>
    /// Starts the activity for one run without making it the current activity;
    /// <see cref="RunFinished"/> ends it.
    /// </summary>
    public static Activity? StartRun(string queue, string origin)
    {
        // StartActivity makes the new activity current. Restoring the previous one leaves the
        // caller's context as it was, so later spans are not parented under this run.
        var previous = Activity.Current;
        var activity = Source.StartActivity("run", ActivityKind.Internal);
        Activity.Current = previous;
        activity?.SetTag("queue", queue);
        activity?.SetTag("origin", origin);
        return activity;
    }

    /// <summary>
    /// Recorded in seconds: a 1500 ms wait is recorded as 1.5.
    /// </summary>
    public static void RunStarted(string queue, TimeSpan waited) =>
        QueueWait.Record(waited.TotalSeconds, new KeyValuePair<string, object?>("queue", queue));

    /// <summary>
    /// Records the finished run and ends its activity.
    /// </summary>
    public static void RunFinished(string queue, string origin, string status, TimeSpan duration,
        RunUsage? usage, Activity? activity)
    {
        // The counter and the histogram share one tag set, so both break down the same way.
        var tags = new TagList { { "queue", queue }, { "origin", origin }, { "operation.result", status } };
        Runs.Add(1, in tags);
        RunDuration.Record(duration.TotalSeconds, in tags);
        if (usage is not null)
        {
            // Usage histograms are tagged by queue only, without origin or status.
            var queueTag = new KeyValuePair<string, object?>("queue", queue);
            RunCpu.Record(usage.CpuSeconds, queueTag);
            RunMemoryPeak.Record(usage.PeakMemoryBytes, queueTag);
            if (usage.MemoryLimitHit)
            {
                LimitHit.Add(1, queueTag, new KeyValuePair<string, object?>("limit", "memory"));
            }
        }

        // Metrics are recorded even when no listener created an activity.
        if (activity is null)
        {
            return;
        }

        activity.SetTag("operation.result", status);
        if (usage is not null)
        {
            // Rounded to two decimals: 12.3456 becomes 12.35.
            activity.SetTag("dorvaro.job.cpu.seconds", Math.Round(usage.CpuSeconds, 2));
            activity.SetTag("dorvaro.job.memory.peak.bytes", usage.PeakMemoryBytes);
        }
        // Only these two status strings set a span status; any other value leaves it unset.
        if (status == "failed")
        {
            activity.SetStatus(ActivityStatusCode.Error);
        }
        else if (status == "succeeded")
        {
            activity.SetStatus(ActivityStatusCode.Ok);
        }
        // Ends the run's activity; the caller must not use it afterwards.
        activity.Dispose();
    }

    /// <summary>
    /// Counts one API request and records how long it took, tagged by method, route and status.
    /// </summary>
    public static void ApiRequest(string method, string route, int status, TimeSpan elapsed)
    {
        var tags = new TagList
        {
            { "http.request.method", method },
            { "http.route", route },
            { "http.response.status_code", status }
        };
        ApiRequests.Add(1, in tags);
        // Milliseconds here, while run durations are in seconds.
        ApiDuration.Record(elapsed.TotalMilliseconds, in tags);
    }

    public static Activity? StartApiRequest(string method, string route)
    {
        var activity = Source.StartActivity($"http {method} {route}", ActivityKind.Server);
        activity?.SetTag("http.route", route);
        return activity;
    }

    /// <summary>
    /// What one run consumed: CPU seconds, peak memory in bytes, and whether the memory limit was hit.
    /// </summary>
    public sealed record RunUsage(double CpuSeconds, long PeakMemoryBytes, bool MemoryLimitHit);
}
