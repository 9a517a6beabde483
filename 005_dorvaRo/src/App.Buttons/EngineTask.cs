using System.Text;
using System.Xml.Linq;
using DorvaRo.Application.Cli;

namespace App.Buttons;

/// <summary>
/// The background engine as a Windows scheduled task (<see cref="SliceHost.EngineName"/>, running
/// <c>dorvaRo.exe -engine</c>), and the named kernel objects by which one engine runs per computer: a mutex its
/// owner holds, and an event that asks it to stop.
/// </summary>
internal static class EngineTask
{
    private const string TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>Installs (or replaces) the engine's task: started when the computer starts, as
    /// <paramref name="user"/> with its <paramref name="password"/>, or when the user logs on. The scheduler's
    /// command line is run through <paramref name="runCommand"/>; null when installed, else the scheduler's error,
    /// without the password.</summary>
    public static string? Install(string executable, EngineTrigger trigger, string user, string? password,
        Func<IReadOnlyList<string>, (int ExitCode, string Error)> runCommand)
    {
        var boot = trigger == EngineTrigger.Boot;
        // Under Mono the program is an assembly that the runtime runs: the task starts the runtime with it.
        var mono = App.Buttons.UiBuilders.IsMono ? EngineLauncher.StartInfo(Resources.UiStrings.LJ()) : null;
        XNamespace ns = TaskNamespace;
        var definition = new XDocument(new XElement(ns + "Task", new XAttribute("version", "1.2"),
            new XElement(ns + "RegistrationInfo", new XElement(ns + "Description", "DorvaRo background engine")),
            new XElement(ns + "Triggers", boot
                ? new XElement(ns + "BootTrigger", new XElement(ns + "Enabled", true))
                : new XElement(ns + "LogonTrigger", new XElement(ns + "Enabled", true), new XElement(ns + "UserId", user))),
            new XElement(ns + "Principals", new XElement(ns + "Principal", new XAttribute("id", "Author"),
                new XElement(ns + "UserId", user),
                new XElement(ns + "LogonType", boot ? "Password" : "InteractiveToken"),
                new XElement(ns + "RunLevel", "LeastPrivilege"))),
            new XElement(ns + "Settings",
                new XElement(ns + "MultipleInstancesPolicy", "IgnoreNew"),
                new XElement(ns + "DisallowStartIfOnBatteries", false),
                new XElement(ns + "StopIfGoingOnBatteries", false),
                // The engine runs until it is stopped: no time limit.
                new XElement(ns + "ExecutionTimeLimit", "PT0S"),
                new XElement(ns + "RestartOnFailure", new XElement(ns + "Interval", "PT1M"), new XElement(ns + "Count", 3)),
                new XElement(ns + "Enabled", true)),
            new XElement(ns + "Actions", new XAttribute("Context", "Author"),
                new XElement(ns + "Exec", new XElement(ns + "Command", mono?.FileName ?? executable),
                    new XElement(ns + "Arguments", mono?.Arguments ?? Resources.UiStrings.LJ())))));

        var file = Path.Combine(Path.GetTempPath(), "dorvaRo-engine-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            File.WriteAllText(file, definition.ToString(), Encoding.Unicode);
            List<string> args = ["/Create", "/TN", SliceHost.Folder + "\\" + SliceHost.EngineName, "/XML", file, "/F"];
            if (boot) args.AddRange(["/RU", user, "/RP", password ?? ""]);
            var (exitCode, error) = runCommand(args);
            return exitCode == 0 ? null
                : TaskSchedulerArgs.Redact(error.Trim().Length > 0 ? error.Trim() : "exit " + exitCode, password);
        }
        finally
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Asks the running engine to stop; false when no engine listens.</summary>
    public static bool RequestStop(string? name)
    {
        if (!EventWaitHandle.TryOpenExisting(StopName(name), out var stop)) return false;
        using (stop) return stop.Set();
    }

    /// <summary>The stop request the engine waits on (see <see cref="RequestStop"/>).</summary>
    public static EventWaitHandle StopSignal(string? name) => new(false, EventResetMode.ManualReset, StopName(name));

    /// <summary>Claims the engine for this process: the claim while it is held, or null when another process
    /// runs the engine.</summary>
    public static IDisposable? TryOwnEngine(string? name) => TryClaim(OwnerName(name));

    /// <summary>Claims the kernel name <paramref name="name"/> for this process: the claim while it is held, or null
    /// when another process holds it. Mono's named mutexes are not seen by other processes: there the claim is a
    /// lock on a file of that name in the temp folder.</summary>
    public static IDisposable? TryClaim(string name)
    {
        if (App.Buttons.UiBuilders.IsMono)
        {
            FileStream? file = null;
            try
            {
                file = new FileStream(Path.Combine(Path.GetTempPath(), name.Replace('\\', '.') + ".lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                file.Lock(0, 0);
                return file;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                file?.Dispose();
                return null;
            }
        }
        var mutex = new Mutex(false, name, out var created);
        if (created) return mutex;
        mutex.Dispose();
        return null;
    }

    private static string OwnerName(string? name) => "Global\\dorvaRo.Engine" + (string.IsNullOrEmpty(name) ? "" : "." + name);

    private static string StopName(string? name) => OwnerName(name) + ".Stop";
}
