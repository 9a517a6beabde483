namespace DorvaRo.Application.Presets;

/// <summary>Resource keys of the automation report (<see cref="AssistantReport"/>) and the clone
/// script (<see cref="ClonePlan"/>); <see cref="AsstErrPresetRead"/> is a message prefix itself.</summary>
internal static class LocText
{
    public const string ReportTitle = "Assistant.Report.Title";
    public const string ReportGoal = "Assistant.Report.Goal";
    public const string ReportBackup = "Assistant.Report.Setup";
    public const string ReportTables = "Assistant.Report.Tables";
    public const string ReportCounts = "Assistant.Report.Counts";
    public const string RcSource = "Assistant.Report.Source";
    public const string RcTarget = "Assistant.Report.Target";
    public const string AsstColResult = "Assistant.Report.Result";
    public const string AsstReportLog = "Assistant.Report.LogFile";
    public const string AsstReportCli = "Assistant.Report.CommandLine";
    public const string AsstReportRun = "Assistant.Report.Run";
    public const string AsstReportEvents = "Assistant.Report.Events";
    public const string AsstErrPresetRead = "Could not read the preset file: ";

    public const string ClCloneHeader = "Clone.Script.Header";
    public const string ClScriptNote = "Clone.Script.Note";
    public const string ClClonedrop = "Clone.Script.Drop";
    public const string ClCloneTable = "Clone.Script.Table";
    public const string ClCloneThen = "Clone.Script.ThenCopy";
    public const string ClClonedless = "Clone.Script.NoData";
    public const string ClCloneKeys = "Clone.Script.ForeignKeys";
    public const string ClCloneKeynote = "Clone.Script.ForeignKeySkipped";
}
