namespace DorvaRo.Domain;

/// <summary>
/// Where the application keeps its files: a work folder (with the logs below it) and a
/// handoff (temp) folder. Each can be chosen by the user; environment variables win
/// over both.
/// </summary>
public static class WorkDirs
{
    private static string? _work;
    private static string? _temp;

    /// <summary>
    /// Seeds the chosen folders. Blank means the default. Re-configuring overwrites.
    /// </summary>
    public static void Configure(string work, string temp)
    {
        // Blank or whitespace-only input becomes null, which falls through to the default.
        _work = Normalize(work);
        _temp = Normalize(temp);
    }

    /// <summary>
    /// With an overridden data root the work folder follows it; otherwise it sits under the user's
    /// local application data.
    /// </summary>
    public static string DefaultWork => AppDataDir.IsOverridden
        ? Path.Combine(AppDataDir.Root, "work")
        : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DorvaRo");

    /// <summary>Default handoff folder: the OS temp location.</summary>
    public static string DefaultTemp => Path.GetTempPath();

    /// <summary>
    /// Resolved on each call: the environment override first, then the chosen folder,
    /// then the default.
    /// </summary>
    public static string Work => Environment("DORVARO_WORK_DIR") ?? _work ?? DefaultWork;

    public static string Logs => Path.Combine(Work, "logs");

    /// <summary>Per-run logs live here.</summary>
    public static string RunLogs => Path.Combine(Work, "logs", "runs");

    public static string Temp
    {
        get
        {
            // The OS temp location is returned as is and is never created here.
            var temp = Environment("DORVARO_TEMP_DIR") ?? _temp;
            if (temp == null)
                return DefaultTemp;

            // The chosen folder is created here so every consumer shares one contract;
            // if it cannot be created the default location is used instead.
            try
            {
                // Runs on every read of Temp; it does nothing when the folder already exists.
                System.IO.Directory.CreateDirectory(temp);
                return temp;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
                return DefaultTemp;
            }
        }
    }

    /// <summary>True when the work folder comes from the environment rather than the
    /// chosen folder.</summary>
    public static bool WorkFromEnvironment => Environment("DORVARO_WORK_DIR") != null;

    public static bool TempFromEnvironment => Environment("DORVARO_TEMP_DIR") != null;

    /// <summary>
    /// Probes that a folder actually accepts a write rather than merely existing, and
    /// removes its probe file. Returns null on success, otherwise the error message.
    /// </summary>
    public static string? CheckWritable(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // A fresh GUID per probe keeps concurrent checks on the same folder from colliding.
            var probe = Path.Combine(folder, $".dorvaro-probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "probe");
            // A failed delete reports the error even though the write succeeded.
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Removes run log files older than <paramref name="days"/> (0 or less = keep forever)
    /// and returns how many were removed. Defaults to the <see cref="RunLogs"/> folder.
    /// </summary>
    public static int CleanRunLogs(int days, string? folder = null)
    {
        // Returns before touching the file system, so no folder is needed.
        if (days <= 0)
            return 0;
        folder ??= RunLogs;
        if (!System.IO.Directory.Exists(folder))
            return 0;

        // Compared in UTC, against each file's last write time.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        var removed = 0;
        // Only files with these name endings are removed; anything else in the folder is left
        // alone.
        foreach (var pattern in new[] { "*_export", "*_sync", "*_constraints", "*_demo" })
            foreach (var dir in System.IO.Directory.EnumerateFiles(folder, pattern))
            {
                try
                {
                    // Strictly older than the cutoff: with days = 7, a file written exactly seven
                    // days ago is kept.
                    if (System.IO.File.GetLastWriteTimeUtc(dir) >= cutoff)
                        continue;
                    System.IO.File.Delete(dir);
                    removed++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file still in use is collected by the next pass.
                }
            }
        return removed;
    }

    /// <summary>
    /// A variable that is set but blank counts as unset, so it cannot override with an empty path.
    /// </summary>
    private static string? Environment(string name) => Normalize(System.Environment.GetEnvironmentVariable(name));

    private static string? Normalize(string? path)
        => string.IsNullOrWhiteSpace(path) ? null : path.Trim();
}
