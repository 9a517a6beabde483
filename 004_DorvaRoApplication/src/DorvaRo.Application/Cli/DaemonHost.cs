namespace DorvaRo.Application.Cli;

/// <summary>How the daemon names the job files of its jobs folder.</summary>
public static class DaemonHost
{
    /// <summary>Appended to a job's name to find its file (<c>nightly.job</c> → <c>nightly.job.json</c>).</summary>
    public const string JobFile = ".json";
}
