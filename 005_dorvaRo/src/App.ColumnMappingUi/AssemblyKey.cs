// Restores a small holder of constants that the program uses but that was lost, from its call sites.
// The images themselves are not in the repository; the logo holders show nothing when a stream is missing.

namespace App.ColumnMappingUi;

/// <summary>Manifest resource names of the embedded images.</summary>
internal static class AssemblyKey
{
    public const string Value = "DorvaRo.Resources.banner.png";
    public const string LogoSmall = "DorvaRo.Resources.logo-small.png";
    public const string LogoFooterDark = "DorvaRo.Resources.logo-footer-dark.png";
    public const string LogoFooterLight = "DorvaRo.Resources.logo-footer-light.png";
}
