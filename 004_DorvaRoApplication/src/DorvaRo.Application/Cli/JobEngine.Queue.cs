using DorvaRo.Localization;
using DorvaRo.Domain.Observability;

namespace DorvaRo.Application.Cli;

/// <summary>Enqueueing, repeating and running a job to completion.</summary>
public sealed partial class JobEngine
{
    /// <summary>Runs a job to its end, queued and capped like any other; cancelling the wait cancels the run.</summary>
    public async Task<(int ExitCode, string Log)> RunAndWaitAsync(string job, string file, string origin, CancellationToken ct)
    {
        var run = Enqueue(job, file, origin);
        try
        {
            while (!run.Finished)
            {
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            Cancel(run.Id);
            throw;
        }
        return (run.Status == EngineRunStatus.Succeeded ? 0 : 1,
            $"{run.Status} — {run.Summary}\n{run.Log}");
    }

    /// <summary>Fires when a repeat is stopped for repeated failures.</summary>
    public event Action<EngineRepeat>? RepeatPaused;

    /// <summary>Fires when the repeat set changes — added, removed, resumed, or paused for repeated failures. Raised
    /// after the lock is released.</summary>
    public event Action? RepeatsChanged;

    /// <summary>Adds a repeat, or replaces one with the same job name. <paramref name="every"/> is validated — a
    /// repeat with no useful interval would saturate the server, which is exactly what the floor prevents.</summary>
    public EngineRepeat Repeat(string job, string file, TimeSpan every, string? queue = null, int? priority = null, int maxFailures = 5, bool paused = false)
    {
        if (Resolve(queue ?? EngineConfig.DefaultQueue) == null)
        {
            throw new ArgumentException(string.Concat(Msg.K("jobEngine.unknownQueue"), queue), nameof(queue));
        }
        if (every < MinEvery) throw new ArgumentOutOfRangeException(nameof(every));
        if (maxFailures < 1) throw new ArgumentOutOfRangeException(nameof(maxFailures));
        var repeat = new EngineRepeat
        {
            Job = job,
            File = file,
            Every = every,
            Queue = queue,
            Priority = priority is int p ? Math.Clamp(p, 1, 9) : null,
            MaxFailures = maxFailures,
            Paused = paused,
            NextUtc = _clock.GetUtcNow().UtcDateTime,
            // Gives the overdue age a base before the first success.
            CreatedUtc = _clock.GetUtcNow().UtcDateTime,
        };

        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(JobEngine));
            _repeats[job] = repeat;
        }
        RepeatsChanged?.Invoke();
        Dispatch();
        return repeat;
    }

    /// <summary>Removes a repeat. Its completed runs stay in the list until they age out. Not an error to name a repeat that is not there.</summary>
    public bool StopRepeat(string job)
    {
        bool removed;
        lock (_gate)
        {
            removed = _repeats.Remove(job);
        }
        if (removed)
        {
            RepeatsChanged?.Invoke();
        }
        return removed;
    }

    /// <summary>The doubling back-off after <paramref name="failures"/> consecutive failures, never shorter than
    /// <paramref name="every"/> nor longer than <see cref="MaxBackoff"/>.</summary>
    internal static TimeSpan ComputeBackoff(TimeSpan every, int failures)
    {
        var factor = Math.Clamp(failures - 1, 0, 10);
        return TimeSpan.FromTicks(Math.Max(
            every.Ticks,
            Math.Min(MaxBackoff.Ticks, TimeSpan.FromSeconds(30).Ticks << factor)));
    }

    /// <summary>Queues one run — refused if a job of the same name is already going.</summary>
    public EngineRun Enqueue(string job, string file, string origin, string? queue = null, int? priority = null)
    {
        var target = Resolve(queue ?? EngineConfig.DefaultQueue)
            ?? throw new ArgumentException(string.Concat(Msg.K("jobEngine.unknownQueue"), queue), nameof(queue));
        EngineRun run;
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(JobEngine));
            if (_runs.Any(r => !r.Finished && string.Equals(r.Job, job, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(Msg.K("jobEngine.alreadyRunning"));
            }
            run = Create(job, file, origin, target, priority);
        }
        Dispatch();
        return run;
    }

    private EngineRun Create(string job, string file, string origin, EngineQueue queue, int? priority)
    {
        var run = new EngineRun
        {
            Job = job,
            File = file,
            Origin = origin,
            Queue = queue.Name,
            Priority = Math.Clamp(priority ?? queue.Priority, 1, 9),
            QueuedUtc = _clock.GetUtcNow().UtcDateTime,
        };
        // The span starts when the run is created.
        run.Span = DorvaRoTelemetry.StartRun(queue.Name, origin);
        _runs.Add(run);
        // Only the newest MaxFinished finished runs are kept.
        foreach (var old in _runs.Where(r => r.Finished)
            .OrderByDescending(r => r.EndedUtc)
            .Skip(MaxFinished)
            .ToList())
        {
            _ = _runs.Remove(old);
        }
        return run;
    }

    private EngineQueue? Resolve(string name)
        => _config().Queues.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));
}
