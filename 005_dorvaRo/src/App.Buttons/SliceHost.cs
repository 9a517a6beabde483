using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using DorvaRo.Localization;

namespace App.Buttons;

/// <summary>One of DorvaRo's tasks in the Windows Task Scheduler.</summary>
/// <param name="LastRun">When it last started; null when it never ran.</param>
/// <param name="LastResult">The exit code of its last run (267011 while it never ran).</param>
internal sealed record TaskInfo(string Name, bool Enabled, bool Running, DateTime? LastRun, int LastResult, DateTime? NextRun);

/// <summary>
/// DorvaRo's tasks in the Windows Task Scheduler (its <c>\DorvaRo</c> folder: the scheduled jobs, and the
/// background engine's task), read and steered through the scheduler's COM service. Where there is no Task
/// Scheduler (another system, or Mono) every call throws a <see cref="COMException"/>, as a refused call
/// of the service does.
/// </summary>
internal static class SliceHost
{
    /// <summary>The Task Scheduler folder of DorvaRo's tasks.</summary>
    public const string Folder = "\\DorvaRo";

    /// <summary>The background engine's task.</summary>
    public const string EngineName = "DorvaRo Engine";

    private const int StateDisabled = 1, StateRunning = 4;
    private const int EnumHidden = 1;
    private const int ClassNotRegistered = unchecked((int)0x80040154);
    private const int FileNotFound = unchecked((int)0x80070002);

    /// <summary>The scheduled jobs (every task of the folder but the engine's).</summary>
    public static List<TaskInfo> GetInstances()
        => Tasks().Select(Describe).Where(t => !t.Name.Equals(EngineName, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>The engine's task; null when it is not installed.</summary>
    public static TaskInfo? FindCurrent()
        => Tasks().Select(Describe).FirstOrDefault(t => t.Name.Equals(EngineName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Starts the task now.</summary>
    public static void Run(string name) => Call(Task(name), "Run", [null]);

    /// <summary>Ends the task's running instance.</summary>
    public static void Stop(string name) => Call(Task(name), "Stop", [0]);

    /// <summary>Removes the task from the scheduler.</summary>
    public static void Delete(string name) => Call(TaskFolder()!, "DeleteTask", [name, 0]);

    /// <summary>Enables or disables the task.</summary>
    public static void SetEnabled(string name, bool enabled)
    {
        var task = Task(name);
        Invoke(task, "Enabled", BindingFlags.SetProperty, [enabled]);
    }

    /// <summary>The task's state and last result, as one line.</summary>
    public static string DescribeStatus(TaskInfo task)
        => task.Running ? L.T("Tasks.State.Running")
            : task.LastRun is not { } last ? L.T("Tasks.NeverRun")
            : L.T("Tasks.LastRun", last.ToString("g"), task.LastResult == 0 ? L.T("Tasks.Result.Ok") : "0x" + task.LastResult.ToString("X8"));

    private static TaskInfo Describe(object task)
    {
        var state = Convert.ToInt32(Get(task, "State"));
        return new TaskInfo(
            (string)Get(task, "Name")!,
            (bool)Get(task, "Enabled")! && state != StateDisabled,
            state == StateRunning,
            Time(Get(task, "LastRunTime")),
            Convert.ToInt32(Get(task, "LastTaskResult")),
            Time(Get(task, "NextRunTime")));
    }

    /// <summary>The scheduler's "never" is the zero date (1899-12-30).</summary>
    private static DateTime? Time(object? value) => value is DateTime d && d.Year > 1900 ? d : null;

    private static IEnumerable<object> Tasks()
    {
        var folder = TaskFolder();
        if (folder is null) return [];
        var tasks = Call(folder, "GetTasks", [EnumHidden])!;
        var count = Convert.ToInt32(Get(tasks, "Count"));
        var list = new List<object>(count);
        for (var i = 1; i <= count; i++)
            list.Add(tasks.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, tasks, [i])!);
        return list;
    }

    private static object Task(string name) => Call(TaskFolder() ?? throw new COMException(name, FileNotFound), "GetTask", [name])!;

    /// <summary>DorvaRo's folder; null before a task was ever created.</summary>
    private static object? TaskFolder()
    {
        Type? type;
        try { type = Type.GetTypeFromProgID("Schedule.Service"); }
        catch (Exception ex) when (ex is not COMException) { type = null; }
        // Mono has no Task Scheduler: there its stand-in (stubs/TaskScheduler) takes the service's place.
        if (type is null && UiBuilders.IsMono) type = typeof(global::DorvaRo.Stubs.TaskScheduler.TaskService);
        if (type is null) throw new COMException(L.T("Tasks.NoScheduler"), ClassNotRegistered);
        var service = Activator.CreateInstance(type)!;
        Call(service, "Connect", []);
        try { return Call(service, "GetFolder", [Folder]); }
        catch (COMException ex) when (ex.ErrorCode == FileNotFound) { return null; }
    }

    private static object? Get(object target, string name) => Invoke(target, name, BindingFlags.GetProperty, null);

    private static object? Call(object target, string name, object?[] args) => Invoke(target, name, BindingFlags.InvokeMethod, args);

    /// <summary>A late-bound call of the service; its own error comes out as thrown, not wrapped.</summary>
    private static object? Invoke(object target, string name, BindingFlags kind, object?[]? args)
    {
        try { return target.GetType().InvokeMember(name, kind, null, target, args); }
        catch (TargetInvocationException ex) when (ex.InnerException is { } inner)
        {
            ExceptionDispatchInfo.Capture(inner).Throw();
            throw;
        }
    }
}
