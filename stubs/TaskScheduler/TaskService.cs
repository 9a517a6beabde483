// Stand-in for the Windows Task Scheduler's COM service ("Schedule.Service"), which Mono has not: only the members
// DorvaRo's SliceHost calls late-bound, over the task files the schtasks.exe stand-in (Schtasks.cs) writes into
// DorvaRo's data folder. Run starts a task's command as a process and records its start and, when it ends, its
// exit code; nothing starts a task by itself.

using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using DorvaRo.Domain;

namespace DorvaRo.Stubs.TaskScheduler;

/// <summary>The scheduler service: connect, then open a folder of tasks.</summary>
public sealed class TaskService
{
    public void Connect() { }

    /// <summary>The folder at <paramref name="path"/>; "file not found" before a task was created in it.</summary>
    public TaskFolder GetFolder(string path)
        => Directory.Exists(TaskFolder.Directory(path)) ? new TaskFolder(TaskFolder.Directory(path)) : throw TaskFolder.NotFound(path);
}

/// <summary>A folder of tasks: a folder of task files.</summary>
public sealed class TaskFolder(string directory)
{
    /// <summary>The task files of the scheduler folder <paramref name="path"/> (<c>\DorvaRo</c>), in DorvaRo's data folder.</summary>
    internal static string Directory(string path)
        => Path.Combine(AppDataDir.Root, "TaskScheduler", path.Trim('\\').Replace('\\', Path.DirectorySeparatorChar));

    internal static COMException NotFound(string name)
        => new("The system cannot find the file specified: " + name, unchecked((int)0x80070002));

    public RegisteredTaskCollection GetTasks(int flags)
        => new([.. System.IO.Directory.GetFiles(directory, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Select(f => new RegisteredTask(f))]);

    public RegisteredTask GetTask(string name) => File.Exists(FileOf(name)) ? new RegisteredTask(FileOf(name)) : throw NotFound(name);

    public void DeleteTask(string name, int flags) => File.Delete(GetTask(name).File);

    private string FileOf(string name) => Path.Combine(directory, name + ".json");
}

public sealed class RegisteredTaskCollection(List<RegisteredTask> tasks)
{
    public int Count => tasks.Count;

    /// <summary>The task at <paramref name="index"/>, counted from 1.</summary>
    public RegisteredTask this[int index] => tasks[index - 1];
}

/// <summary>One task, as its file holds it.</summary>
public sealed class RegisteredTask(string file)
{
    private const int StateDisabled = 1, StateReady = 3, StateRunning = 4;
    /// <summary>The scheduler's results "is running" and "has not run".</summary>
    internal const int ResultRunning = 0x41301, ResultNeverRun = 0x41303;
    private static readonly DateTime Never = new(1899, 12, 30);
    private readonly TaskDefinition _task = TaskDefinition.Load(file);

    internal string File => file;

    public string Name => Path.GetFileNameWithoutExtension(file);

    public bool Enabled
    {
        get => _task.Enabled;
        set { _task.Enabled = value; _task.Save(file); }
    }

    public int State => Running ? StateRunning : _task.Enabled ? StateReady : StateDisabled;

    public DateTime LastRunTime => _task.LastRunTime ?? Never;

    public int LastTaskResult => _task.LastTaskResult;

    public DateTime NextRunTime => (_task.Enabled ? _task.NextRun(DateTime.Now) : null) ?? Never;

    /// <summary>Starts the task's command, unless it runs already. A command that is not there fails the run
    /// with "file not found", as the scheduler's does.</summary>
    public object? Run(object? parameters)
    {
        if (Running) return null;
        Process? process = null;
        try { process = Process.Start(new ProcessStartInfo(_task.Command, _task.Arguments) { UseShellExecute = false }); }
        catch (Win32Exception) { }
        _task.LastRunTime = DateTime.Now;
        _task.LastTaskResult = process is null ? unchecked((int)0x80070002) : ResultRunning;
        _task.ProcessId = process?.Id ?? 0;
        _task.Save(file);
        if (process is not null)
        {
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => TaskDefinition.Update(file, task => { task.LastTaskResult = process.ExitCode; task.ProcessId = 0; });
        }
        return null;
    }

    /// <summary>Ends the task's running process, and returns once it has ended.</summary>
    public void Stop(int flags)
    {
        if (!Running) return;
        using var process = Process.GetProcessById(_task.ProcessId);
        process.Kill();
        // Mono's WaitForExit returns at once for a process another process started; such a process is gone
        // only once it is reaped.
        while (Running) Thread.Sleep(50);
    }

    private bool Running
    {
        get
        {
            try { return _task.ProcessId != 0 && !Process.GetProcessById(_task.ProcessId).HasExited; }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
        }
    }
}

/// <summary>A task file: what the task runs and when, and how its last run went.</summary>
internal sealed class TaskDefinition
{
    public string Command { get; set; } = "";
    public string Arguments { get; set; } = "";
    /// <summary>DAILY, WEEKLY (on Mondays), MONTHLY (on the 1st) at <see cref="StartTime"/>; ONSTART and ONLOGON
    /// (the engine's task) have no next run here.</summary>
    public string Schedule { get; set; } = "";
    public TimeSpan StartTime { get; set; }
    public bool Enabled { get; set; } = true;
    public DateTime? LastRunTime { get; set; }
    public int LastTaskResult { get; set; } = RegisteredTask.ResultNeverRun;
    /// <summary>The process of the running task; 0 when none runs.</summary>
    public int ProcessId { get; set; }

    public static TaskDefinition Load(string file) => JsonSerializer.Deserialize<TaskDefinition>(File.ReadAllText(file))!;

    /// <summary>Writes the task file whole, so that a reader never finds it half written.</summary>
    public void Save(string file)
    {
        var temp = Path.ChangeExtension(file, ".tmp");
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        if (File.Exists(file)) File.Replace(temp, file, null);
        else File.Move(temp, file);
    }

    /// <summary>Changes the task file, unless the task was deleted since.</summary>
    public static void Update(string file, Action<TaskDefinition> change)
    {
        if (!File.Exists(file)) return;
        var task = Load(file);
        change(task);
        task.Save(file);
    }

    public DateTime? NextRun(DateTime now)
    {
        var at = now.Date + StartTime;
        switch (Schedule)
        {
            case "DAILY":
                return at > now ? at : at.AddDays(1);
            case "WEEKLY":
                while (at <= now || at.DayOfWeek != DayOfWeek.Monday) at = at.AddDays(1);
                return at;
            case "MONTHLY":
                at = at.AddDays(1 - at.Day);
                return at > now ? at : at.AddMonths(1);
            default:
                return null;
        }
    }
}
