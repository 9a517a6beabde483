namespace DorvaRo.Application.Presets;

/// <summary>Line breaks and separators of the run report's text.</summary>
internal static class Chars
{
    public const string CrLf = "\r\n";
    public const string Lf = "\n";
    /// <summary>Separates a detail line's label from its value ("Label: value").</summary>
    public const string HangingColon = ": ";
}
