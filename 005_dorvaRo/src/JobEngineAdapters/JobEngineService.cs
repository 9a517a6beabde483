/*
 * Adapts an in-process engine to the job API by reading its queues, runs and repeats into snapshot
 * rows and passing each steering call straight to the engine. The snapshot derives per-queue
 * running and queued counts from the run list, sorts repeats by job name and lists runs
 * newest-queued first. Each mutation finishes synchronously and returns an already-completed task
 * without consulting the cancellation token.
 */
using App.ColumnMappingUi;
using DorvaRo.Application.Cli;

namespace JobEngineAdapters;

/// <summary>
/// Job API against an in-process JobEngine.
/// </summary>
internal sealed class JobEngineService : IEngineJobApi
{
    private readonly JobEngine _engine;

    public JobEngineService(JobEngine engine) => _engine = engine;

    public Task<EngineSnapshot> GetSnapshotAsync(CancellationToken ct)
    {
        // Runs is read once into a local and reused for the per-queue counts and the returned run
        // list.
        var runs = _engine.Runs;
        // Queue names match case-insensitively but status strings must equal "running" or "queued"
        // exactly, so a run in queue "Default" counts toward queue "default".
        var queues = _engine.Queues.Select(q => new EngineQueueRow(
            q.Name, q.Parallel, q.Priority, q.CpuCores, q.MemoryMb, _engine.IsPaused(q.Name),
            runs.Count(r => r.Status == "running" && string.Equals(r.Queue, q.Name, StringComparison.OrdinalIgnoreCase)),
            runs.Count(r => r.Status == "queued" && string.Equals(r.Queue, q.Name, StringComparison.OrdinalIgnoreCase)))).ToList();
        // A null queue falls back to the default queue, and Every is truncated to whole seconds,
        // so 90.7 s becomes 90; the next time is null when the repeat is paused or NextUtc is
        // DateTime.MaxValue.
        var reps = _engine.Repeats.OrderBy(r => r.Job, StringComparer.OrdinalIgnoreCase).Select(r => new EngineRepeatRow(
            r.Job, (int)r.Every.TotalSeconds, r.Queue ?? EngineConfig.DefaultQueue, r.Priority,
            r.MaxFailures, r.Failures, r.Paused, r.Last, r.Paused || r.NextUtc == DateTime.MaxValue ? null : r.NextUtc)).ToList();
        return Task.FromResult(new EngineSnapshot(queues, runs.OrderByDescending(r => r.QueuedUtc).Select(r => new App.ColumnMappingUi.EngineRun(
            r.Id, r.Job, r.Status, r.Queue, r.Priority, r.Origin, r.QueuedUtc, r.StartedUtc, r.EndedUtc)).ToList(), reps));
    }

    public Task SetQueuePausedAsync(string name, bool paused, CancellationToken ct)
    {
        _engine.SetQueuePaused(name, paused);
        return Task.CompletedTask;
    }
    public Task SetPriorityAsync(Guid id, int priority, CancellationToken ct)
    {
        _engine.SetPriority(id, priority);
        return Task.CompletedTask;
    }
    public Task CancelAsync(Guid id, CancellationToken ct)
    {
        _engine.Cancel(id);
        return Task.CompletedTask;
    }

    public Task StopRepeatAsync(string name, CancellationToken ct)
    {
        _engine.StopRepeat(name);
        return Task.CompletedTask;
    }

    public Task ResumeRepeatAsync(string name, CancellationToken ct)
    {
        _engine.ResumeRepeat(name);
        return Task.CompletedTask;
    }
}
