namespace App.Buttons;

/// <summary>The command lines of the Windows Task Scheduler (<c>schtasks.exe</c>) for DorvaRo's scheduled jobs.</summary>
internal static class TaskSchedulerArgs
{
    /// <summary>The scheduler's program; under Mono, which has none, its stand-in beside DorvaRo (stubs/TaskScheduler).</summary>
    public static string Program => UiBuilders.IsMono
        ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Resources.UiStrings.Bj()) : Resources.UiStrings.Bj();

    /// <summary>One argument for <see cref="Program"/>: Mono parts a command line by the shell's rules, where a
    /// backslash escapes the next character, so there each backslash is doubled.</summary>
    public static string Argument(string value) => UiBuilders.IsMono ? value.Replace("\\", "\\\\") : value;

    /// <summary>Creates (or replaces) the task <paramref name="name"/> in DorvaRo's folder running
    /// <paramref name="command"/> on <paramref name="schedule"/> (DAILY, WEEKLY, MONTHLY) at <paramref name="time"/>;
    /// with a user and password it runs whether the user is logged on or not.</summary>
    public static string[] Create(string name, string command, string schedule, TimeSpan time, string? runAsUser = null, string? password = null)
    {
        List<string> args = ["/Create", "/TN", SliceHost.Folder + "\\" + name, "/TR", command, "/SC", schedule,
            "/ST", time.ToString("hh\\:mm"), "/F"];
        if (runAsUser is not null) args.AddRange(["/RU", runAsUser, "/RP", password ?? ""]);
        return [.. args];
    }

    /// <summary>The text with the password masked, for messages shown and logged.</summary>
    public static string Redact(string text, string? password)
        => string.IsNullOrEmpty(password) ? text : text.Replace(password, "********");
}
