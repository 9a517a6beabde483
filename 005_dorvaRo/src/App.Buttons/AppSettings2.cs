using System.Text.Json;
using DorvaRo.Application.Cli;
using DorvaRo.Domain;
using DorvaRo.Infrastructure.Services;

namespace App.Buttons;

/// <summary>
/// File-backed settings for the tray, the local API and the job engine.
/// </summary>
internal sealed class AppSettings2
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public bool KeepInTray { get; set; }

    public bool ApiEnabled { get; set; }

    public bool SchedulesPaused { get; set; }

    public int EngineMaxParallel { get; set; }

    public int ApiPort { get; set; } = 8787;

    public string ApiTokenProtected { get; set; } = Resources.UiStrings.af();

    public List<string> PausedTasks { get; set; } = [];

    public List<EngineQueue> EngineQueues { get; set; } = [];

    public List<ScheduledRepeat> EngineRepeats { get; set; } = [];

    private static string FilePath => Path.Combine(AppDataDir.Root, Resources.UiStrings.sX());

    /// <summary>Falls back to the engine defaults where nothing is configured.</summary>
    public EngineConfig ToEngineConfig()
    {
        // A zero or negative EngineMaxParallel means "not configured" and takes the engine
        // default. An empty EngineQueues list takes the default queues rather than running with
        // none.
        int maxParallel = EngineMaxParallel > 0 ? EngineMaxParallel : EngineConfig.Default.MaxParallel;
        IReadOnlyList<EngineQueue> queues = EngineQueues.Count > 0 ? EngineQueues : EngineConfig.Default.Queues;
        return new EngineConfig(maxParallel, queues);
    }

    /// <summary>Reads the settings file; a missing or unreadable file yields defaults.</summary>
    public static AppSettings2 Load()
    {
        try
        {
            // A file whose JSON is the literal null deserializes to null and also yields defaults.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings2>(File.ReadAllText(FilePath)) ?? new AppSettings2()
                : new AppSettings2();
        }
        catch(Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new AppSettings2();
        }
    }

    public void Save()
    {
        // Save does not catch write failures. The directory is created first so a fresh install
        // can write.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Indented));
    }

    /// <summary>Returns the stored API token, creating and saving a new one when none is usable.</summary>
    public string EnsureApiToken()
    {
        // A token that cannot be unprotected, or unprotects to empty, is replaced.
        if(SecretProtector.TryUnprotect(ApiTokenProtected, out string token) && token.Length > 0)
        {
            return token;
        }
        token = LocalJobApi.NewToken();
        ApiTokenProtected = SecretProtector.Protect(token);
        // This saves every current setting, not just the token.
        Save();
        return token;
    }

    public sealed record ScheduledRepeat(string Job, string File, int EverySeconds, string Queue, int? Priority, int MaxFailures, bool Paused);
}
