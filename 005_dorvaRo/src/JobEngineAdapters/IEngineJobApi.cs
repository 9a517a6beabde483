using App.Buttons;
using App.ColumnMappingUi;

namespace JobEngineAdapters
{
    /// <summary>The job engine as the queues window sees it: one snapshot of its queues, runs and repeats, and
    /// the steering verbs. Served in process by the tray's engine, else by the local API of the engine.</summary>
    internal interface IEngineJobApi
    {
        /// <summary>The engine of this process when it runs one, else the local API when it is turned on; null
        /// when neither is there.</summary>
        static IEngineJobApi? Create()
        {
            if (TrayHost.Current?.Engine is { } engine) return new JobEngineService(engine);
            var settings = AppSettings2.Load();
            return settings.ApiEnabled ? new RemoteJobClient(settings.ApiPort, settings.EnsureApiToken()) : null;
        }

        Task<EngineSnapshot> GetSnapshotAsync(CancellationToken ct);
        Task SetQueuePausedAsync(string name, bool paused, CancellationToken ct);
        Task SetPriorityAsync(Guid id, int priority, CancellationToken ct);
        Task CancelAsync(Guid id, CancellationToken ct);
        Task StopRepeatAsync(string name, CancellationToken ct);
        Task ResumeRepeatAsync(string name, CancellationToken ct);
    }

    /// <summary>The engine's queues, runs (newest first) and repeats at one moment.</summary>
    internal sealed record EngineSnapshot(IReadOnlyList<EngineQueueRow> Queues, IReadOnlyList<EngineRun> Runs, IReadOnlyList<EngineRepeatRow> Repeats);
}

namespace App.ColumnMappingUi
{
    /// <summary>A queue of the engine, with its limits and how many runs it holds.</summary>
    internal sealed record EngineQueueRow(string Name, int Parallel, int Priority, double CpuCores, int MemoryMb, bool Paused, int Running, int Queued);

    /// <summary>A run of the engine; <see cref="Status"/> is one of the engine's run states (queued, running,
    /// succeeded, failed, cancelled).</summary>
    internal sealed record EngineRun(Guid Id, string Job, string Status, string Queue, int Priority, string Origin,
        DateTime QueuedUtc, DateTime? StartedUtc, DateTime? EndedUtc);

    /// <summary>A repeating job of the engine.</summary>
    internal sealed record EngineRepeatRow(string Job, int EverySeconds, string Queue, int? Priority, int MaxFailures,
        int Failures, bool Paused, string? Last, DateTime? NextUtc);
}
