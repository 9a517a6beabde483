using DorvaRo.Domain;

namespace DorvaRo.Application.Presets;

/// <summary>Where the automation's files live.</summary>
internal static class FilePaths
{
    /// <summary>The automation's running log, in the logs folder of the work folder.</summary>
    public static string AutomationLog() => Path.Combine(WorkDirs.Logs, "automation.log");
}
