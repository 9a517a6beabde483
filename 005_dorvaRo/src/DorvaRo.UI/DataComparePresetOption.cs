// Restores a small holder of constants that the program uses but that was lost, from its call sites.

namespace DorvaRo.UI;

/// <summary>The data compare preset file: its job-file property, default name and extensions.</summary>
internal static class DataComparePresetOption
{
    /// <summary>Property of a job file that holds the preset's path; also the default file name.</summary>
    public const string Name = "compare";

    /// <summary>Appended to the suggested file name.</summary>
    public const string FileExtension = ".compare.json";

    /// <summary>Default extension of the save dialog.</summary>
    public const string Extension = "json";
}
