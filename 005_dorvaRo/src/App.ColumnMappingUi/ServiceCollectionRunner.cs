using App.Buttons;
using DorvaRo.Application.Cli;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace App.ColumnMappingUi;

/// <summary>
/// <c>-engine</c>: the background engine without a window — the job queues, the repeating jobs and the
/// local API (with its MCP endpoint) — until it is asked to stop (<see cref="EngineTask.RequestStop"/>, the
/// scheduler ending the task, Ctrl+C). One engine runs per computer.
/// </summary>
internal static class ServiceCollectionRunner
{
    /// <summary>The engine's log: when it started and stopped, and what the local API did.</summary>
    public static string LogFile => Path.Combine(WorkDirs.Logs, "engine.log");

    /// <summary>0 after a stop; 3 when another process runs the engine.</summary>
    public static int Run(ServiceCollection services)
    {
        using var provider = services.BuildServiceProvider();
        // As in the tray: the repeats run with the engine service licensed, the API with the API licensed.
        var license = provider.GetRequiredService<DorvaRo.Domain.Interfaces.ILicenseService>();
        try { license.RefreshAsync().Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { } // the cached licence state stands

        using var owner = EngineTask.TryOwnEngine(null);
        if (owner is null)
        {
            Console.Error.WriteLine(L.T("Engine.AlreadyRunning"));
            return 3;
        }

        using var stop = EngineTask.StopSignal(null);
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        var stopWait = ThreadPool.RegisterWaitForSingleObject(stop, (_, _) => cts.Cancel(), null, Timeout.Infinite, true);

        object logGate = new();
        void Log(string line)
        {
            var stamped = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line;
            Console.WriteLine(stamped);
            lock (logGate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                    File.AppendAllText(LogFile, stamped + Environment.NewLine);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // the console still has it
                }
            }
        }

        var settings = AppSettings2.Load();
        using var engine = new JobEngine(() => AppSettings2.Load().ToEngineConfig(), (launch, token) => EngineLauncher.LaunchAsync(launch, token));
        foreach (var repeat in settings.EngineRepeats)
        {
            try
            {
                engine.Repeat(repeat.Job, repeat.File, TimeSpan.FromSeconds(repeat.EverySeconds), repeat.Queue,
                    repeat.Priority, repeat.MaxFailures, repeat.Paused);
            }
            catch (ArgumentException ex)
            {
                Log(repeat.Job + ": " + ex.Message);
            }
        }
        engine.HoldRepeats(settings.SchedulesPaused || !license.Current.Allows(Capability.EngineService));
        engine.RepeatsChanged += () =>
        {
            var s = AppSettings2.Load();
            s.EngineRepeats = engine.Repeats.Select(r => new AppSettings2.ScheduledRepeat(r.Job, r.File,
                (int)r.Every.TotalSeconds, r.Queue, r.Priority, r.MaxFailures, r.Paused)).ToList();
            try { s.Save(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log(ex.Message); }
        };

        var server = new EngineServer(engine, ScheduleHelper.GetJobsFolder(),
            () =>
            {
                var s = AppSettings2.Load();
                return new ApiSettings(s.ApiEnabled && license.Current.Allows(Capability.Api), s.ApiPort, s.EnsureApiToken());
            },
            Log, null, McpHandlerFactory.CreateHandler(provider, engine));

        Log(L.T("Engine.Started", Program.GetAppVersion()));
        server.RunAsync(cts.Token).GetAwaiter().GetResult();
        stopWait.Unregister(null);
        Log(L.T("Engine.Stopped"));
        return 0;
    }
}
