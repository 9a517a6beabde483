namespace DorvaRo.Application.Cli;

/// <summary>Keys of the clone-table, export and compare-preset job messages.</summary>
internal static class Str
{
    public const string Job_ClonePresetUnreadable = nameof(Job_ClonePresetUnreadable);
    public const string Job_ClonePresetLoaded = nameof(Job_ClonePresetLoaded);
    public const string Job_CompareSource = nameof(Job_CompareSource);
    public const string Job_CompareTarget = nameof(Job_CompareTarget);
    public const string Job_PlanExistingError = nameof(Job_PlanExistingError);
    public const string Job_CloneSourceNotFound = nameof(Job_CloneSourceNotFound);
    public const string Job_CloneCannotCreate = nameof(Job_CloneCannotCreate);
    public const string Job_CloneFailed = nameof(Job_CloneFailed);
    public const string Job_CloneOrphansHeader = nameof(Job_CloneOrphansHeader);
    public const string Job_CloneDone = nameof(Job_CloneDone);
    public const string Job_CloneCreated = nameof(Job_CloneCreated);
    public const string Job_Proceeding = nameof(Job_Proceeding);
    public const string Job_ExportRunning = nameof(Job_ExportRunning);
    public const string Job_Done = nameof(Job_Done);
    public const string Job_Error = nameof(Job_Error);
    public const string Job_FileSizeKb = nameof(Job_FileSizeKb);
    public const string Job_ComparePresetUnreadable = nameof(Job_ComparePresetUnreadable);
    public const string Job_CompareKeyPrefix = nameof(Job_CompareKeyPrefix);
}
