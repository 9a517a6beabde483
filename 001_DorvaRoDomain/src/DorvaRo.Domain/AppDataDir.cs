namespace DorvaRo.Domain;

/// <summary>
/// The folder that holds the application's data (profiles, settings, presets, demo files). The
/// DORVARO_DATA_DIR environment variable overrides it, for side-by-side and test runs.
/// </summary>
public static class AppDataDir
{
    private static string? Override => string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("DORVARO_DATA_DIR"))
        ? null : System.Environment.GetEnvironmentVariable("DORVARO_DATA_DIR")!.Trim();

    public static bool IsOverridden => Override != null;

    public static string Root => Override
        ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "DorvaRo");
}
