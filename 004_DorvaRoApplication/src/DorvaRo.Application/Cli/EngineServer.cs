using System.Net;

namespace DorvaRo.Application.Cli;

/// <summary>
/// Hosts the local HTTP API (<see cref="LocalJobApi"/>) until cancelled. The settings are re-read
/// on every poll tick: turning the API on or off starts or stops it, and a port or token change
/// rebinds it. A bind failure is logged, and the same settings are not tried again until they change.
/// </summary>
public sealed class EngineServer(JobEngine engine, string jobsFolder,
    Func<ApiSettings> settings, Action<string> log, TimeSpan? pollEvery = null,
    Func<string, CancellationToken, Task<string>>? mcp = null)
{
    /// <summary>Hosts until <paramref name="ct"/> is cancelled; returns false only when the API
    /// could not be started on the first tick.</summary>
    public async Task<bool> RunAsync(CancellationToken ct)
    {
        LocalJobApi? api = null;
        ApiSettings? current = null;
        ApiSettings? lastFailedPort = null;
        bool startedOnFirstTick = true;
        bool firstTick = true;
        TimeSpan pause = pollEvery ?? TimeSpan.FromSeconds(20);
        try
        {
            while (true)
            {
                var want = settings();
                var target = want.Enabled ? want : null;
                if (target != current)
                {
                    if (target is null || target != lastFailedPort)
                    {
                        api?.Dispose();
                        api = null;
                        current = null;
                        lastFailedPort = null;
                        if (target is not null)
                        {
                            var candidate = new LocalJobApi(jobsFolder, target.Token, engine, mcp);
                            try
                            {
                                candidate.Start(target.Port);
                                current = target;
                                api = candidate;
                                log($"local API ready: http://localhost:{target.Port}");
                            }
                            catch (Exception ex) when (ex is HttpListenerException or InvalidOperationException or System.Net.Sockets.SocketException)
                            {
                                candidate.Dispose();
                                lastFailedPort = target;
                                if (firstTick) startedOnFirstTick = false;
                                log($"local API could not start on port {target.Port}: {ex.Message}");
                            }
                        }
                        else
                        {
                            log("local API: off");
                        }
                    }
                }
                try { await Task.Delay(pause, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                firstTick = false;
            }
        }
        finally
        {
            api?.Dispose();
        }
        return startedOnFirstTick;
    }
}
