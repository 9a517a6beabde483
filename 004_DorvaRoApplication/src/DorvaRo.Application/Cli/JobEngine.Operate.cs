using DorvaRo.Localization;

namespace DorvaRo.Application.Cli;

/// <summary>Pausing a queue and repeats, setting a run's priority, and cancelling.</summary>
public sealed partial class JobEngine
{
    /// <summary>Whether a queue is paused. A paused queue takes no more jobs; its running ones finish.</summary>
    public bool IsPaused(string queue)
    {
        lock (_gate)
        {
            return _pausedQueues.Contains(queue);
        }
    }

    /// <summary>Pauses or resumes a queue while the engine runs, by name. The queue's definition stays in
    /// <see cref="EngineConfig"/>.</summary>
    public void SetQueuePaused(string queue, bool paused)
    {
        var target = Resolve(queue) ?? throw new ArgumentException(string.Concat(Msg.K("jobEngine.unknownQueue"), queue), nameof(queue));
        lock (_gate)
        {
            if (paused)
            {
                _pausedQueues.Add(target.Name);
            }
            else
            {
                _pausedQueues.Remove(target.Name);
            }
        }
        Dispatch();
    }

    /// <summary>Sets a queued run's priority — a run already running is not touched; priority orders what has not started.</summary>
    public bool SetPriority(Guid id, int priority)
    {
        if (priority < 1) throw new ArgumentOutOfRangeException(nameof(priority));
        if (priority > 9) throw new ArgumentOutOfRangeException(nameof(priority));
        lock (_gate)
        {
            var run = _runs.FirstOrDefault(r => r.Id == id);
            if (run == null || run.Status != EngineRunStatus.Queued)
            {
                return false;
            }
            run.Priority = priority;
        }
        Dispatch();
        return true;
    }

    /// <summary>Resumes a repeat the back-off paused, starting the interval over. Not an error to name a repeat that is
    /// not there.</summary>
    public bool ResumeRepeat(string job)
    {
        lock (_gate)
        {
            if (!_repeats.TryGetValue(job, out var repeat))
            {
                return false;
            }
            repeat.Paused = false;
            repeat.Failures = 0;
            repeat.NextUtc = _clock.GetUtcNow().UtcDateTime;
        }
        RepeatsChanged?.Invoke();
        Dispatch();
        return true;
    }

    /// <summary>Whether repeats are being held back. Held repeats start no new runs; nothing they queued is touched.</summary>
    public bool RepeatsHeld
    {
        get
        {
            lock (_gate)
            {
                return _repeatsHeld;
            }
        }
    }

    /// <summary>Holds repeats back, or lets them run again. Resuming is a wake: a repeat whose interval came due while
    /// it was held starts right away.</summary>
    public void HoldRepeats(bool held)
    {
        lock (_gate)
        {
            _repeatsHeld = held;
        }
        if (!held)
        {
            Dispatch();
        }
    }

    /// <summary>Cancels a run by id. A running one's process is killed; a queued one never starts. <c>false</c> when
    /// the id is unknown (aged out) or the run has already finished.</summary>
    public bool Cancel(Guid id)
    {
        lock (_gate)
        {
            var run = _runs.FirstOrDefault(r => r.Id == id);
            if (run == null || run.Finished)
            {
                return false;
            }
            run.Cancel.Cancel();
            if (run.Status == EngineRunStatus.Queued)
            {
                Finish(run, EngineRunStatus.Cancelled, Msg.K("jobEngine.summary.cancelled"));
            }
        }
        Dispatch();
        return true;
    }
}
