// Restores a small holder of constants that the program uses but that was lost, from its call sites.
// Its namespace is the one the clone table window imports for it.

namespace DorvaRo.UI.Styles;

/// <summary>Shared style values.</summary>
internal static class Tokens
{
    /// <summary>Monospace font of script and log boxes.</summary>
    public const string FontMono = "Consolas";
}
