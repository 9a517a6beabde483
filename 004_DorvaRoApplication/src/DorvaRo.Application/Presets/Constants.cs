namespace DorvaRo.Application.Presets;

/// <summary>Fixed names of the data-compare presets.</summary>
internal static class Constants
{
    /// <summary>The table name a side read through a query is recorded and reported under.</summary>
    public const string ViewBuilderName = "(query)";
}
