// Restores a small holder of constants that the program uses but that was lost, from its call sites.

namespace DorvaRo.UI.Controls;

/// <summary>Style values of the log and command boxes.</summary>
internal static class LogViewer
{
    /// <summary>Monospace font.</summary>
    public const string Mono = "Consolas";
}
