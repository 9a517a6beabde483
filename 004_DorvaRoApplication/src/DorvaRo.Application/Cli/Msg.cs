using DorvaRo.Localization;

namespace DorvaRo.Application.Cli;

/// <summary>The engine's messages, by key.</summary>
internal static class Msg
{
    public static string K(string key) => Localizer.T(key);
}
