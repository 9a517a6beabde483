namespace DorvaRo.Localization;

/// <summary>Keys of the job runner's sync and compare log lines and metrics.</summary>
public static partial class Strings
{
    public const string Job_PlanSource = nameof(Job_PlanSource);
    public const string Job_PlanTarget = nameof(Job_PlanTarget);
    public const string Job_LogPlanSource = nameof(Job_LogPlanSource);
    public const string Job_LogPlanDest = nameof(Job_LogPlanDest);
    public const string Job_LogPlanKey = nameof(Job_LogPlanKey);
    public const string Job_LogPlanMode = nameof(Job_LogPlanMode);
    public const string Job_LogUsingPlan = nameof(Job_LogUsingPlan);
    public const string Job_LogComparing = nameof(Job_LogComparing);
    public const string Job_LogOutcome = nameof(Job_LogOutcome);
    public const string Job_OnType = nameof(Job_OnType);
    public const string Job_SlashTable = nameof(Job_SlashTable);
    public const string Job_Arrow = nameof(Job_Arrow);
    public const string Job_ErrNeedDestTable = nameof(Job_ErrNeedDestTable);
    public const string Job_ErrPresetLoad = nameof(Job_ErrPresetLoad);
    public const string Job_MetricInserted = nameof(Job_MetricInserted);
    public const string Job_MetricUpdated = nameof(Job_MetricUpdated);
    public const string Status_Done = nameof(Status_Done);
    public const string Status_Failed = nameof(Status_Failed);
    public const string Field_CustomQuery = nameof(Field_CustomQuery);
}
