using System.Runtime.InteropServices;

namespace App.ColumnMappingUi;

/// <summary>
/// Detekuje, v jakém distribučním kanálu aplikace běží, a nabízí jednu
/// odpověď navrch: „smí si aplikace sama aktualizovat své soubory?"
///
/// <para>Aplikace se může distribuovat i jako balíček <c>.msix</c>. Soubory
/// takové instalace spravuje systém, a proto se aktualizace v tom případě
/// nechávají na distribučním kanálu. Totéž platí pro instalaci přes
/// Chocolatey (viz <see cref="IsChocolatey"/>).</para>
///
/// <para>Detekce používá přímo Windows API <c>GetCurrentPackageFullName</c>
/// a <c>GetCurrentPackageFamilyName</c> (kernel32, Windows 8+).</para>
/// </summary>
internal static class PackageEnvironment
{
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength,
        char[]? packageFullName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFamilyName(ref int packageFamilyNameLength,
        char[]? packageFamilyName);

    /// <summary>
    /// <c>true</c> tehdy, kdy aplikace běží v balíčku (MSIX) nebo byla
    /// nainstalována přes Chocolatey.
    /// </summary>
    public static bool UpdatesManagedExternally => IsPackaged || IsChocolatey;

    /// <summary>
    /// Vrací cestu k souboru (typicky <c>license.json</c>) platnou v daném
    /// kontextu. Mimo balíček je to cesta beze změny; v balíčku se cesta pod
    /// <c>%APPDATA%</c> nebo <c>%LOCALAPPDATA%</c> převede do úložiště balíčku
    /// pod <c>%LOCALAPPDATA%</c>, pokud tam soubor nebo složka existuje.
    /// </summary>
    public static string ResolvePackagedPath(string aa)
    {
        // mimo balíček se cesta nepřesměrovává
        if (!IsPackaged)
        {
            return aa;
        }

        // Only missing-API exceptions are caught; anything else from the path or file checks
        // reaches the caller.
        try
        {
            string ab = Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData); // %APPDATA%
            string ac = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData); // %LOCALAPPDATA%

            string ad;
            string ae;
            if (aa.StartsWith(ab, StringComparison.OrdinalIgnoreCase))
            {
                // roamingová data (%APPDATA%)
                ad = ab;
                ae = Resources.UiStrings.RoamingFolderName();
            }
            else
            {
                // lokální data (%LOCALAPPDATA%)
                ad = ac;
                ae = Resources.UiStrings.LocalFolderName();
            }

            // A path under neither folder is returned unchanged.
            if (!aa.StartsWith(ad, StringComparison.OrdinalIgnoreCase))
            {
                return aa;
            }

            // Two-call pattern. The first call passes no buffer and reports the required length.
            // Any result other than ERROR_INSUFFICIENT_BUFFER, or a non-positive length, means no
            // usable name.
            int ag = 0;

            // Najdi délku názvu rodiny balíčku
            if (GetCurrentPackageFamilyName(ref ag, null) !=
                122 /* ERROR_INSUFFICIENT_BUFFER */ || ag <= 0)
            {
                return aa;
            }

            // Načti název rodiny balíčku do bufferu
            char[] ah = new char[ag];
            if (GetCurrentPackageFamilyName(ref ag, ah) != 0 /* ERROR_SUCCESS */)
            {
                return aa;
            }

            // The returned length counts the terminating null, so it is dropped: a 20-character
            // family name gives ag = 21 and a 20-character string. Math.Max keeps the count from
            // going negative.
            string ai = new string(ah, 0, Math.Max(0, ag - 1));

            // Zbytek cesty pod %APPDATA% nebo %LOCALAPPDATA% se připojí
            // k úložišti balíčku.
            string aj = Path.Combine(ac, Resources.UiStrings.PackagesFolderName(), ai,
                Resources.UiStrings.LocalCacheFolderName(), ae,
                aa.Substring(ad.Length).TrimStart('\\'));

            // Redirect only when the packaged copy already exists; otherwise the caller keeps the
            // original path.
            return Directory.Exists(aj) || File.Exists(aj) ? aj : aa;
        }
        catch (Exception ak) when (ak is DllNotFoundException or EntryPointNotFoundException)
        {
            // Prostředí bez GetCurrentPackageFamilyName API.
            return aa;
        }
    }

    /// <summary>
    /// <c>true</c> právě když proces běží uvnitř package kontextu (typicky
    /// instalace z MSIX nebo sideload). Pak se konfigurace hledají v úložišti
    /// balíčku (<see cref="ResolvePackagedPath"/>) a aktualizace se nechávají
    /// na distribučním kanálu.
    /// </summary>
    public static bool IsPackaged { get; } = DetermineIsPackaged();

    /// <summary>
    /// <c>true</c> v případě běhu v chocolateyové složce.
    /// </summary>
    public static bool IsChocolatey { get; } =
        AppContext.BaseDirectory.Contains(Resources.UiStrings.ChocolateyFolderName(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once, from the static initializer of IsPackaged, so the result is fixed for the process
    /// lifetime.
    /// </summary>
    private static bool DetermineIsPackaged()
    {
        try
        {
            // Any return code other than APPMODEL_ERROR_NO_PACKAGE counts as packaged, including
            // unexpected errors.
            int ad = 0;
            // první volání s length=0 vrací:
            //   ERROR_INSUFFICIENT_BUFFER (122) — process je balíčkovaný
            //   APPMODEL_ERROR_NO_PACKAGE (15700) — nebalíčkovaný proces
            return GetCurrentPackageFullName(ref ad, null) != AppModelErrorNoPackage;
        }
        catch (DllNotFoundException)
        {
            // Prostředí bez kernel32 API: nejsme packaged.
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            // kernel32 loaded but the export is absent, as on systems before Windows 8.
            return false;
        }
    }
}
