using System.Collections.Concurrent;

namespace DorvaRo.Domain.Observability;

public static partial class DorvaRoTelemetry
{
    /// <summary>
    /// Each registration gets a fresh object key. The same delegate can be registered twice, and
    /// each disposal removes only its own entry.
    /// </summary>
    private static readonly ConcurrentDictionary<object, Func<EngineSnapshot>> Engines = new();

    /// <summary>
    /// Registers a callback that reports an engine's queue counts and lag to the engine gauges;
    /// disposing the result removes it again.
    /// </summary>
    public static IDisposable RegisterEngine(Func<EngineSnapshot> snapshot)
    {
        var key = new object();
        Engines[key] = snapshot;
        return new Subscription(key);
    }

    private sealed class Subscription(object key) : IDisposable
    {
        /// <summary>
        /// TryRemove makes a second Dispose a no-op.
        /// </summary>
        public void Dispose() => Engines.TryRemove(key, out _);
    }
}
