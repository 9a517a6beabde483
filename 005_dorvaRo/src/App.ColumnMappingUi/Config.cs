// Restores a small holder of constants that the program uses but that was lost, from its call sites.

namespace App.ColumnMappingUi;

/// <summary>The reference benchmark's configuration files.</summary>
internal static class Config
{
    /// <summary>Default extension of a configuration file.</summary>
    public const string JsonExt = "json";
}
