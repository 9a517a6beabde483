namespace DorvaRo.Application.Cli;

/// <summary>The states of an engine run, as <see cref="EngineRun.Status"/> holds them and the local API
/// returns them.</summary>
public static class EngineRunStatus
{
    public const string Queued = "queued";
    public const string Running = "running";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
}
