using System.Text.Json;
using DorvaRo.Application.Presets;
using DorvaRo.Infrastructure.Services;

namespace DorvaRo.UI.Controls;

/// <summary>Last run's file-picking options per operation -- chat export, findings
/// export, workspace compare -- saved into AppSettings as JSON text (the same
/// convention the console guard memory uses). Every reader validates its input
/// against the existing file, so a moved or deleted file just means asking again.</summary>
public static class LastRunMemory
{
    /// <summary>Persists <paramref name="value"/> under <paramref name="key"/>; failures are
    /// swallowed -- memory is best-effort (read-only home, locked settings file).</summary>
    public static void Save<T>(IAppSettings settings, string key, T value)
    {
        try
        {
            // Serializing before the assignment means a value that cannot be serialized leaves the
            // stored entry untouched and skips the write.
            settings.Current.LastRuns[key] = JsonSerializer.Serialize(value, SyncPreset.Options);
            // If the write fails, the new entry stays in memory for this session but is not on
            // disk.
            settings.Save();
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException
            or IOException or UnauthorizedAccessException) { /* best effort */ }
    }

    /// <summary>The remembered value, or null when absent or unreadable.</summary>
    public static T? Recall<T>(IAppSettings settings, string key) where T : class
    {
        if (!settings.Current.LastRuns.TryGetValue(key, out string? json)) return null;
        // Uses the same options as Save so the stored shape reads back.
        try { return JsonSerializer.Deserialize<T>(json, SyncPreset.Options); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { return null; }
    }
}
