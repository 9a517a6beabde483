namespace DorvaRo.Domain.Entities;

/// <summary>Hard caps for the trial/non-range license. The range+signature license lifts them.</summary>
public static class TrialLimits
{
    /// <summary>Maximum number of rows processed per run/test/comparison without a range+signature license.</summary>
    public const int MaxRowsPerRun = 100;
}
