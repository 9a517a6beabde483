/*
 * Publishes engine queue and lag figures as observable gauges: on each collection, every callback
 * in Engines is invoked and its EngineSnapshot is folded into measurements. Queued and running
 * counts are summed per queue name across engines, and lag is reported per job or as one maximum.
 * Each gauge calls the callbacks separately, so one collection can run a callback up to three
 * times.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Metrics;

namespace DorvaRo.Domain.Observability;

public static partial class DorvaRoTelemetry
{
    /// <summary>
    /// Static field initializers, Meter included, run before this body, so the gauges attach to an
    /// existing meter.
    /// </summary>
    static DorvaRoTelemetry()
    {
        Meter.CreateObservableGauge("dorvaro.engine.queued", () =>
        {
            // Example: engine A reports queue "q" with 2 queued and engine B reports "q" with 3,
            // giving one measurement of 5 tagged queue=q.
            return Engines.Values
                .Select(snapshot => snapshot())
                .SelectMany(snapshot => snapshot.Queues)
                .GroupBy(item => item.Queue)
                .Select(group => new Measurement<long>(group.Sum(item => item.Queued),
                    new KeyValuePair<string, object?>("queue", group.Key)));
        }, "{slot}", "Jobs waiting for an engine by its per-queue job-level pool setting.");
        Meter.CreateObservableGauge("dorvaro.engine.running", () =>
        {
            return Engines.Values
                .Select(snapshot => snapshot())
                .SelectMany(snapshot => snapshot.Queues)
                .GroupBy(item => item.Queue)
                .Select(group => new Measurement<long>(group.Sum(item => item.Running),
                    new KeyValuePair<string, object?>("queue", group.Key)));
        }, "{slot}", "Jobs running by their native per-queue job-level pool setting.");
        Meter.CreateObservableGauge<double>("dorvaro.engine.lag", () =>
        {
            var lags = Snapshots().SelectMany(snapshot => snapshot.ContinuousLagSeconds).ToList();
            // With no lags reported, the gauge emits nothing rather than a zero.
            if (lags.Count == 0)
            {
                return Array.Empty<Measurement<double>>();
            }

            // With names off, only the largest lag is reported, untagged, so no job name leaves
            // the process.
            if (!IncludeNames)
            {
                return new[] { new Measurement<double>(lags.Max(lag => lag.Value)) };
            }

            return lags.Select(lag => new Measurement<double>(lag.Value,
                new KeyValuePair<string, object?>("job.name", lag.Key)));
        }, "s", "Replication lag of continuous sources, in seconds.");
    }

    private static IEnumerable<EngineSnapshot> Snapshots() =>
        Engines.Values.Select(snapshot => snapshot());

    /// <param name="Queue">Where the jobs wait.</param>
    /// <param name="Queued">Jobs waiting in this queue.</param>
    /// <param name="Running">Jobs running from this queue.</param>
    public sealed record EngineQueueCount(string Queue, int Queued, int Running);

    /// <param name="Queues">Counts per queue.</param>
    /// <param name="ContinuousLagSeconds">
    /// Replication lag in seconds, keyed by name; empty when nothing reports one.
    /// </param>
    public sealed record EngineSnapshot(
        IReadOnlyList<EngineQueueCount> Queues,
        IReadOnlyList<KeyValuePair<string, double>> ContinuousLagSeconds);
}
