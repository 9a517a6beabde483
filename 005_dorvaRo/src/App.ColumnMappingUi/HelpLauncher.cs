using System.ComponentModel;
using System.Diagnostics;
using DorvaRo.Localization;

namespace App.ColumnMappingUi;

/// <summary>Opens the online help (F1 and Help ▸ Help) at the page of the window it is asked from.</summary>
internal static class HelpLauncher
{
    private const string HelpUrl = "https://dorvaro.example/help/";

    public static void Show(Control? owner)
    {
        string? topic = owner?.FindForm()?.GetType().Name;
        string url = HelpUrl + (topic is null ? string.Empty : topic.ToLowerInvariant());
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // No browser to hand the address to: say where the help is.
            MessageBox.Show(owner, L.T("Help.NoBrowser", url), L.T("Main.Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
