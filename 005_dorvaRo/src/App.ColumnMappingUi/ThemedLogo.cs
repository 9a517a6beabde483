/*
 * Loads the footer logo matching the dark or light theme on first access. The theme is checked
 * only then, so a later switch keeps the cached image.
 */
using App.Buttons;

namespace App.ColumnMappingUi;

internal static class ThemedLogo
{
    /// <summary>Linked URL for the footer logo.</summary>
    public const string Url = "https://www.vendor.example";

    public static Image? Value => Lazy.Value;
    private static readonly System.Lazy<Image?> Lazy = new System.Lazy<Image?>(() =>
    {
        using Stream? stream = typeof(ThemedLogo).Assembly.GetManifestResourceStream(
            DarkModeTheme.IsDark ? AssemblyKey.LogoFooterDark : AssemblyKey.LogoFooterLight);
        if (stream == null) return null;
        using Image img = Image.FromStream(stream);
        return new Bitmap(img);
    });
}
