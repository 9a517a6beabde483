namespace App.ColumnMappingUi;

/// <summary>What the window start needs before the first form exists (the command-line personalities skip it).</summary>
internal static class StartupTasks
{
    /// <summary>Visual styles on, and GDI+ text off by default for new controls.</summary>
    public static void Run()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
