using ApiCompatibility;
using DorvaRo.Localization;
using DorvaRo.Domain.Observability;

namespace DorvaRo.Application.Cli;

/// <summary>The CLI's job runtime: queues, priorities, parallelism and repeats, settable from the command line.</summary>
public sealed partial class JobEngine : IDisposable
{
    /// <summary>How long a queued run waits before its effective priority rises by one step.</summary>
    public static readonly TimeSpan AgingStep = TimeSpan.FromMinutes(2);

    /// <summary>A repeat tighter than this is rejected.</summary>
    public static readonly TimeSpan MinEvery = TimeSpan.FromSeconds(5);

    /// <summary>The ceiling of the failure back-off: the wait doubles with each failure up to this and never past it.</summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(15);

    /// <summary>The origin a repeat's runs carry.</summary>
    public const string RepeatOrigin = "repeat";

    private const int MaxFinished = 200;

    private readonly Func<EngineConfig> _config;
    private readonly Func<EngineLaunch, CancellationToken, Task<EngineResult>> _launch;
    private readonly IDisposable _probe;
    private readonly TimeProvider _clock;
    private readonly ITimer _timer;
    private readonly List<EngineRun> _runs = new();
    private readonly Dictionary<string, EngineRepeat> _repeats = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pausedQueues = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private bool _disposed;
    private bool _repeatsHeld;

    /// <param name="config">The queue definitions, read fresh on every tick.</param>
    /// <param name="launch">How a job actually runs. It is cancelled through the token it is handed.</param>
    /// <param name="clock">Defaults to the system clock.</param>
    public JobEngine(
        Func<EngineConfig> config,
        Func<EngineLaunch, CancellationToken, Task<EngineResult>> launch,
        TimeProvider? clock = null)
    {
        _config = config;
        _launch = launch;
        _clock = clock ?? TimeProvider.System;
        _probe = DorvaRoTelemetry.RegisterEngine(Sample);
        _timer = _clock.CreateTimer(Drive, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>Stops the runtime: the timer dies, and every run still going is cancelled so its process is killed
    /// rather than orphaned.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            foreach (var run in _runs.Where(r => !r.Finished))
            {
                run.Cancel.Cancel();
            }
        }
        _timer.Dispose();
        _probe.Dispose();
    }

    /// <summary>Reads the engine's queue depths and how long each repeat has gone without a success, for telemetry,
    /// under the gate the scheduler's own ticks take.</summary>
    private DorvaRoTelemetry.EngineSnapshot Sample()
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        lock (_gate)
        {
            var queues = new List<DorvaRoTelemetry.EngineQueueCount>();
            queues.AddRange(_runs
                .Where(r => !r.Finished)
                .GroupBy(r => r.Queue, StringComparer.OrdinalIgnoreCase)
                .Select(g => new DorvaRoTelemetry.EngineQueueCount(
                    g.Key, g.Count(r => r.Status == EngineRunStatus.Queued), g.Count(r => r.Status == EngineRunStatus.Running))));
            var queueView = new ReadOnlyListView<DorvaRoTelemetry.EngineQueueCount>(queues);
            var overdue = new List<KeyValuePair<string, double>>();
            overdue.AddRange(_repeats.Values.Select(r => new KeyValuePair<string, double>(r.Job, (now - (r.LastSuccessUtc ?? r.CreatedUtc)).TotalSeconds)));
            return new DorvaRoTelemetry.EngineSnapshot(queueView, new ReadOnlyListView<KeyValuePair<string, double>>(overdue));
        }
    }

    /// <summary>The engine's own health: how many runs are going, how many wait, and when a run last failed.</summary>
    public (int Running, int Queued, DateTime? LastFailureUtc) Health()
    {
        lock (_gate)
        {
            return (
                _runs.Count(r => r.Status == EngineRunStatus.Running),
                _runs.Count(r => r.Status == EngineRunStatus.Queued),
                _runs.Where(r => r.Status == EngineRunStatus.Failed).Select(r => r.EndedUtc).Max());
        }
    }

    /// <summary>Every run this process has seen — queued, running and recently finished, capped at
    /// <see cref="MaxFinished"/> finished runs.</summary>
    public IReadOnlyList<EngineRun> Runs
    {
        get
        {
            lock (_gate)
            {
                return new ReadOnlyArray<EngineRun>(_runs.ToArray());
            }
        }
    }

    /// <summary>The run with this id, or <c>null</c> once it has aged out of <see cref="Runs"/>.</summary>
    public EngineRun? Get(Guid id)
    {
        lock (_gate)
        {
            return _runs.FirstOrDefault(r => r.Id == id);
        }
    }

    /// <summary>The priority queues, in the order their jobs are taken.</summary>
    public IReadOnlyList<EngineQueue> Queues => _config().Queues;

    /// <summary>Every repeat, paused or not.</summary>
    public IReadOnlyList<EngineRepeat> Repeats
    {
        get
        {
            lock (_gate)
            {
                return new ReadOnlyArray<EngineRepeat>(_repeats.Values.ToArray());
            }
        }
    }
}
