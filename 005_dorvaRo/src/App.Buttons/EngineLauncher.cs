using System.Diagnostics;
using System.Reflection;
using System.Text;
using App.ColumnMappingUi;
using DorvaRo.Application.Cli;
using DorvaRo.Domain.Observability;

namespace App.Buttons;

/// <summary>How the engine runs a job: the job file in a child dorvaRo process (the command line's job run), its
/// console output kept as the run's log, within the limits of its queue: the CPU cores it may use and the memory
/// it may take (the process is ended when it takes more).</summary>
internal static class EngineLauncher
{
    /// <summary>The engine's launch of one run.</summary>
    public static async Task<EngineResult> LaunchAsync(EngineLaunch launch, CancellationToken ct)
    {
        var (code, log, usage) = await RunAsync(launch.File, launch.Limits, launch.TraceParent, ct).ConfigureAwait(false);
        return new EngineResult(code, log, usage);
    }

    /// <summary>One job file run to its end: the exit code and the log.</summary>
    public static async Task<(int Code, string Message)> LaunchAsync(string file, EngineLimits limits, CancellationToken ct)
    {
        var (code, log, _) = await RunAsync(file, limits, null, ct).ConfigureAwait(false);
        return (code, log);
    }

    private static async Task<(int Code, string Log, DorvaRoTelemetry.RunUsage? Usage)> RunAsync(
        string file, EngineLimits limits, string? traceParent, CancellationToken ct)
    {
        var psi = StartInfo(file);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = psi.StandardErrorEncoding = new UTF8Encoding(false);
        psi.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(file))!;
        if (!string.IsNullOrEmpty(traceParent)) psi.EnvironmentVariables[DorvaRoTelemetry.TraceParentVariable] = traceParent;

        var log = new StringBuilder();
        void Append(string? line)
        {
            if (line is null) return;
            lock (log) log.AppendLine(line);
        }

        using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.OutputDataReceived += (_, e) => Append(e.Data);
        process.ErrorDataReceived += (_, e) => Append(e.Data);
        process.Exited += (_, _) => exited.TrySetResult(true);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        LimitCores(process, limits.CpuCores);

        long peak = 0;
        double cpu = 0;
        bool memoryHit = false;
        long limitBytes = limits.MemoryMb > 0 ? limits.MemoryMb * 1048576L : 0;
        using (ct.Register(() => Kill(process)))
        {
            while (!exited.Task.IsCompleted)
            {
                try
                {
                    process.Refresh();
                    peak = Math.Max(peak, process.WorkingSet64);
                    cpu = process.TotalProcessorTime.TotalSeconds;
                }
                catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
                {
                    // exited between the check and the read
                }
                if (limitBytes > 0 && peak > limitBytes && !memoryHit)
                {
                    memoryHit = true;
                    Append(DorvaRo.Localization.L.T("Engine.MemoryLimit", limits.MemoryMb));
                    Kill(process);
                }
                await Task.WhenAny(exited.Task, Task.Delay(500)).ConfigureAwait(false);
            }
        }
        process.WaitForExit(); // the output is read to its end
        ct.ThrowIfCancellationRequested();
        try { cpu = Math.Max(cpu, process.TotalProcessorTime.TotalSeconds); }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception) { }
        string text;
        lock (log) text = log.ToString();
        return (process.ExitCode, text, new DorvaRoTelemetry.RunUsage(cpu, peak, memoryHit));
    }

    /// <summary>What starts this DorvaRo: the program, then the arguments before DorvaRo's own.</summary>
    internal static string[] Command()
    {
        var exe = Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry ? entry : ScheduleHelper.Executable;
        // Under Mono the program is an assembly that the runtime runs.
        return App.Buttons.UiBuilders.IsMono ? [MonoRuntime(), exe] : [exe];
    }

    /// <summary>A start of this DorvaRo with <paramref name="args"/> (see <see cref="Command"/>).</summary>
    internal static ProcessStartInfo StartInfo(params string[] args)
    {
        var command = Command();
        return new ProcessStartInfo(command[0], string.Join(" ", command.Skip(1).Concat(args).Select(Quote)));
    }

    /// <summary>Keeps the process on the first cores when its queue allows fewer than the computer has.</summary>
    private static void LimitCores(Process process, double cores)
    {
        var count = (int)Math.Ceiling(cores);
        if (cores <= 0 || count >= Environment.ProcessorCount) return;
        try { process.ProcessorAffinity = (IntPtr)((1L << count) - 1); }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            // the platform does not let the affinity be set: the run goes on without the limit
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // already gone
        }
    }

    private static string MonoRuntime()
    {
        try { return Process.GetCurrentProcess().MainModule?.FileName ?? "mono"; }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { return "mono"; }
    }

    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
