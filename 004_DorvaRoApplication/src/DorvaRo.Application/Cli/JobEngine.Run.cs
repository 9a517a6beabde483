using System.Threading.Channels;
using DorvaRo.Localization;
using DorvaRo.Domain.Observability;

namespace DorvaRo.Application.Cli;

/// <summary>Starts queued jobs up to each queue's <c>parallel</c> and the overall cap, and records an exit as a
/// result.</summary>
public sealed partial class JobEngine
{
    // ---- Scheduling ----------------------------------------------------------------------

    /// <summary>A run's effective priority now — its own value, raised one step per <see cref="AgingStep"/> waited,
    /// capped at 9.</summary>
    internal int GetEffectivePriority(EngineRun run)
        => Math.Min(9, run.Priority + (int)((_clock.GetUtcNow().UtcDateTime - run.QueuedUtc).Ticks / AgingStep.Ticks));

    /// <summary>The timer's tick — due repeats and aging are picked up here.</summary>
    private void Drive(object? state) => Dispatch();

    /// <summary>Queues due repeats and starts whatever the queues and parallelism allow — called on every state change
    /// (enqueue, finish, pause) and on every tick.</summary>
    internal void Dispatch()
    {
        List<(EngineRun Run, EngineLimits Limits)> starting = new();
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            var config = _config();

            // Each due repeat queues one run; its next time is set when that run ends.
            var now = _clock.GetUtcNow().UtcDateTime;
            foreach (var rep in _repeats.Values.Where(r => !_repeatsHeld && !r.Paused && r.NextUtc <= now))
            {
                // A repeat whose previous run is still going is skipped.
                if (_runs.Any(r => !r.Finished && string.Equals(r.Job, rep.Job, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // A repeat naming a queue that is not configured runs on a stand-in of that name.
                var queue = config.Queues.FirstOrDefault(q => string.Equals(q.Name, rep.Queue ?? EngineConfig.DefaultQueue, StringComparison.OrdinalIgnoreCase))
                    ?? new EngineQueue(rep.Queue ?? EngineConfig.DefaultQueue, 1, 5, 0, 0);
                Create(rep.Job, rep.File, RepeatOrigin, queue, rep.Priority);
                rep.NextUtc = DateTime.MaxValue; // one in flight — the next interval is set when this one ends
            }

            var pairs = _runs
                .Where(r => r.Status == EngineRunStatus.Queued)
                .Select(r => (run: r, queue: config.Queues.FirstOrDefault(q => string.Equals(q.Name, r.Queue, StringComparison.OrdinalIgnoreCase))))
                .Select(x => (x.run, queue: x.queue ?? (config.Queues.Count > 0 ? config.Queues[0] : new EngineQueue(EngineConfig.DefaultQueue, 1, 5, 0, 0))));
            while (_runs.Count(r => r.Status == EngineRunStatus.Running) < Math.Max(1, config.MaxParallel))
            {
                var candidate = pairs
                    .Where(x => !_pausedQueues.Contains(x.run.Queue)) // a paused queue takes no more jobs.
                    .Where(x => _runs.Count(r => r.Status == EngineRunStatus.Running
                        && string.Equals(r.Queue, x.run.Queue, StringComparison.OrdinalIgnoreCase)) < Math.Max(1, x.queue.Parallel))
                    .OrderByDescending(x => GetEffectivePriority(x.run))
                    .ThenBy(x => x.run.QueuedUtc) // same effective priority: the longer-waiting run goes first.
                    .FirstOrDefault();
                if (candidate.run == null)
                {
                    break;
                }
                candidate.run.Status = EngineRunStatus.Running;
                candidate.run.StartedUtc = _clock.GetUtcNow().UtcDateTime;
                DorvaRoTelemetry.RunStarted(candidate.run.Queue, candidate.run.Wait ?? TimeSpan.Zero);
                starting.Add((candidate.run, new EngineLimits(candidate.queue.CpuCores, candidate.queue.MemoryMb)));
            }
        }
        foreach (var (run, limits) in starting)
        {
            _ = Task.Run(() => ProcessRun(run, limits));
        }
    }

    private async Task ProcessRun(EngineRun run, EngineLimits limits)
    {
        string status;
        string summary;
        try
        {
            var result = await _launch(new EngineLaunch(run.File, limits, run.Queue, run.Origin, run.Span?.Id), run.Cancel.Token).ConfigureAwait(false);
            run.Log = result.Log;
            run.Usage = result.Usage;
            status = result.ExitCode == 0 ? EngineRunStatus.Succeeded : EngineRunStatus.Failed;
            summary = $"exit {result.ExitCode}";
        }
        catch (OperationCanceledException)
        {
            status = EngineRunStatus.Cancelled;
            summary = Msg.K("jobEngine.summary.cancelled");
        }
        catch (Exception e)
        {
            summary = e.Message;
            status = EngineRunStatus.Failed;
        }
        EngineRepeat? paused;
        lock (_gate)
        {
            paused = Finish(run, status, summary);
        }
        if (paused is not null)
        {
            RepeatPaused?.Invoke(paused);
            // The repeat was paused for repeated failures.
            RepeatsChanged?.Invoke();
        }
        Dispatch();
    }

    /// <summary>Records the outcome, and tells the repeat about it — a success resets the count and the back-off; a
    /// failure backs off and, at the threshold, pauses the repeat, which is then returned.</summary>
    private EngineRepeat? Finish(EngineRun run, string status, string summary)
    {
        if (run.Finished)
        {
            return null; // cancelled a second time, or already counted.
        }
        var now = _clock.GetUtcNow().UtcDateTime;
        run.Status = status;
        run.Summary = summary;
        run.EndedUtc = now;
        DorvaRoTelemetry.RunFinished(run.Queue, run.Origin, status, now - (run.StartedUtc ?? run.QueuedUtc), run.Usage, run.Span);
        if (run.Origin != RepeatOrigin || !_repeats.TryGetValue(run.Job, out var repeat))
        {
            return null;
        }
        repeat.Last = $"{status}: {summary}";
        repeat.LastEndedUtc = now;
        if (status == EngineRunStatus.Succeeded)
        {
            repeat.Failures = 0;
            repeat.LastSuccessUtc = now;
            repeat.NextUtc = now + repeat!.Every;
            return null;
        }
        // Cancelled is not the step's fault — it waits the normal interval rather than counting as a failure.
        if (status != EngineRunStatus.Failed)
        {
            repeat.NextUtc = now + repeat!.Every;
            return null;
        }
        repeat.Failures++;
        if (repeat.Failures >= repeat.MaxFailures)
        {
            repeat.Paused = true; // not retried until it is resumed.
            return repeat;
        }
        repeat.NextUtc = now + ComputeBackoff(repeat.Every, repeat.Failures);
        return null;
    }
}
