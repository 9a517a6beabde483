namespace DorvaRo.UI;

/// <summary>Names under which the shell keeps its function tabs in the settings (open tabs, selected tab).</summary>
internal static class ShellPanel
{
    /// <summary>The data exchange (sync) tab: the one open on a first start.</summary>
    public static string DataExchange => Resources.UiStrings.Hp();
}
