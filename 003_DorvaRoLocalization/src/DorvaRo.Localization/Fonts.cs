// Restores a holder of font names that the program (DorvaRo) names in full, from its call site.

namespace DorvaRo.Localization;

/// <summary>Font families of the user interface, beside <see cref="Localizer.UiFont"/>.</summary>
public static class Fonts
{
    /// <summary>Monospace font of logs and code.</summary>
    public const string Mono = "Consolas";
}
