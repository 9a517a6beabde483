namespace DorvaRo.Application.Presets;

/// <summary>Resource keys of the run report (<see cref="RunReport"/>) and its evidence page (<see cref="EvidenceHtml"/>).</summary>
internal static class LKey
{
    public const string RptVerdictNoResult = "RunReport.VerdictNoResult";
    public const string RptVerdictCompleted = "RunReport.VerdictCompleted";
    public const string RptVerdictFailed = "RunReport.VerdictFailed";
    public const string RptSectionRun = "RunReport.SectionRun";
    public const string RptRunNone = "RunReport.RunNone";
    public const string RptSectionLog = "RunReport.SectionLog";
    public const string RptLogEmpty = "RunReport.LogEmpty";
    public const string RptRunVersion = "RunReport.Version";
    public const string RptRunStarted = "RunReport.Started";
    public const string RptRunFinished = "RunReport.Finished";
    public const string RptRunDuration = "RunReport.Duration";
    public const string RptRunUser = "RunReport.User";
    public const string RptRunMachine = "RunReport.Machine";
    public const string RptCopy = "RunReport.Copy";
    public const string RptFooter = "RunReport.Footer";
}
