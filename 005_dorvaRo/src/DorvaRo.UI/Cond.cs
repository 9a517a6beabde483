// Restores a small holder of constants that the program uses but that was lost, from its call sites.

namespace DorvaRo.UI;

/// <summary>Font and number formats of the data generation panel.</summary>
internal static class Cond
{
    /// <summary>Monospace font of the model box.</summary>
    public const string GridFont = "Consolas";

    /// <summary>Row counts: grouped, no decimals.</summary>
    public const string KeyColumn = "N0";

    /// <summary>Elapsed seconds: one decimal.</summary>
    public const string ElapsedFormat = "0.0";
}
