using App.ColumnMappingUi;
using Microsoft.Win32;

namespace App.Buttons;

/// <summary>
/// "Run dorvaRo when Windows starts" for the unpackaged client, through the
/// classic per-user autostart entry (HKCU Run). The value points at this very
/// executable: moving or renaming the program is handled by toggling it off and
/// on again.
/// </summary>
internal static class StartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Renaming this leaves earlier entries behind under the old name.
    /// </summary>
    const string ValueName = "dorvaRo Agent";

    /// <summary>
    /// Not available when running as a package: the executable path of a
    /// packaged app is not a stable place to point the autostart entry at.
    /// </summary>
    public static bool Supported => !PackageEnvironment.IsPackaged;

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only checks that a string value exists, not that it names this executable, so a
            // stale path left by a moved program still reads as enabled.
            return key?.GetValue(ValueName) is string;
        }
    }

    /// <summary>
    /// Adds or removes the autostart entry. Always rewrites the path on enable,
    /// so a moved executable updates its Run entry on the next toggle.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        // CreateSubKey opens the key writable and creates Run if it is absent.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            // quoted path: Run values go through a command-line split
            key.SetValue(ValueName, "\"" + Environment.ProcessPath + "\" start-normal");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
