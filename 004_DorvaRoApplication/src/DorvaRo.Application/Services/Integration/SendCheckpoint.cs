using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// The persistent record of a send - what the last transmission managed to get through, so that a
/// run interrupted by a restart or a power cut can carry on from there rather than start over.
/// </summary>
public sealed record SendCheckpoint
{
    /// <summary>Identifies the job: source and destination, without schedule and look-back.</summary>
    public string Signature { get; init; } = "";

    /// <summary>Hash of the mapping (see <see cref="SendCheckpoints.MappingHash"/>) at the time
    /// the checkpoint was written.</summary>
    public string MappingHash { get; init; } = "";

    /// <summary>A stamp of the source (file length and changed date, or a hash over a folder's files) -
    /// so a run restart meets new content under a same-looking run id.
    /// Null = not determinable.</summary>
    public string? SourceStamp { get; init; }

    /// <summary>Position of the last confirmed message in the stable order. The reader skips all
    /// records up to and including it.</summary>
    public long Handled { get; init; }

    /// <summary>The key value of the last confirmed message - for a source that resumes by key
    /// rather than by position. Typed via <see cref="LastKeyType"/> so it reads back as the same value.</summary>
    public string? LastKey { get; init; }

    /// <summary>Type marker for <see cref="LastKey"/>: "d" (datetime, round-trip), "n"
    /// (decimal number), "u" (whole number), "t" (GUID), "s" (text).</summary>
    public string? LastKeyType { get; init; }

    /// <summary>In-flight range (inclusive, 1-based stable order): sent messages that are not confirmed
    /// yet. 0 when there is none.</summary>
    public long InFlightFrom { get; init; }

    public long InFlightTo { get; init; }

    /// <summary>The number of confirmed sends so far: 0 = none at all.</summary>
    public long Confirmed { get; init; }

    /// <summary>The run that was last known to be in progress - empty = none.</summary>
    public string RunId { get; init; } = "";

    /// <summary>When this checkpoint was last written (UTC).</summary>
    public DateTime SavedUtc { get; init; }
}

/// <summary>
/// One resume observation: the checkpoint of the last send, what blocks continuing it, and whether
/// the mapping was changed since.
/// </summary>
public sealed record SendResumeInfo(
    SendCheckpoint Checkpoint,
    SendResumeBlock Block,
    bool MappingChanged)
{
    /// <summary>A kept checkpoint may be continued only when nothing blocks it.</summary>
    public bool CanContinue => Block == SendResumeBlock.None;
}

/// <summary>
/// The checkpoint store: per integration job one small JSON file under DataFolder/_sendchk.
/// Written atomically (temp file + move), read exception-tolerantly - a lost checkpoint is
/// not a fatal error, the job is started afresh.
/// </summary>
public sealed class SendCheckpoints
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _dir;

    public SendCheckpoints(string dataFolder)
    {
        _dir = Path.Combine(dataFolder, "_sendchk");
    }

    private string FileFor(string signature) => Path.Combine(_dir, signature + ".json");

    /// <summary>The checkpoint of the job, or null (no file / file unreadable).</summary>
    public SendCheckpoint? Load(string signature)
    {
        try
        {
            var file = FileFor(signature);
            return File.Exists(file)
                ? JsonSerializer.Deserialize<SendCheckpoint>(File.ReadAllText(file))
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(SendCheckpoint checkpoint)
    {
        Directory.CreateDirectory(_dir);
        var file = FileFor(checkpoint.Signature);
        var temp = file + ".new";
        File.WriteAllText(temp, JsonSerializer.Serialize(checkpoint, Json));
        File.Move(temp, file, overwrite: true);
    }

    public void Delete(string signature)
    {
        try
        {
            File.Delete(FileFor(signature));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Orphaned bookkeeping does no harm - the job identification decides the job.
        }
    }

    /// <summary>
    /// Job identification - what integration, source and destination stand for. Not the
    /// schedule and not the look-back window: re-scheduling must keep the job and its resume
    /// possibility.
    /// </summary>
    public static string Signature(IntegrationDefinition d)
    {
        var basis = JsonSerializer.Serialize(d.Source)
              + "|" + JsonSerializer.Serialize(d.Destination);
        return Hash(basis);
    }

    /// <summary>
    /// Mapping hash - the whole definition except the schedule and timing settings.
    /// </summary>
    public static string MappingHash(IntegrationDefinition d)
    {
        // Schedule, timing mode, source directory and message text are left out - changing
        // them must not kill a pending resume.
        var json = JsonSerializer.SerializeToNode(d)!.AsObject();
        foreach (var key in new[] { "Schedule", "TimingMode", "SourceDirectory", "MessageText" })
            json.Remove(key);
        return Hash(json.ToJsonString());
    }

    /// <summary>
    /// Whether the source resumes by its key value instead of by position - a databank source
    /// (not a health source) with a key column.
    /// </summary>
    public static bool ResumesByKey(IntegrationSource s) =>
        s.Kind == IntegrationSourceKind.Database && !s.IsHealth && !string.IsNullOrWhiteSpace(s.KeyColumn);

    /// <summary>Whether the source can be resumed at all - countable or by the key counter.</summary>
    public static bool Resumable(IntegrationSource s) =>
        s.IsHealth
            ? s.MessageInput != HealthMessageInput.DatabaseColumn
              || !string.IsNullOrWhiteSpace(s.KeyColumn)
            : s.Kind != IntegrationSourceKind.Database || !string.IsNullOrWhiteSpace(s.KeyColumn);

    /// <summary>The source's (union) content stamp - see SendCheckpoint.SourceStamp.</summary>
    public static string? SourceStamp(IntegrationSource s)
    {
        var databank = s.IsHealth ? s.MessageInput == HealthMessageInput.DatabaseColumn : s.Kind == IntegrationSourceKind.Database;
        var path = s.FilePath;
        if (databank || string.IsNullOrWhiteSpace(path))
            return null;   // databank source or no path - no file stamp
        try
        {
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                return $"{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            }
            if (Directory.Exists(path))
            {
                var union = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                    .Select(f => new FileInfo(f))
                    .OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                    .Select(f => $"{f.FullName}|{f.Length}|{f.LastWriteTimeUtc.Ticks}");
                return Hash(string.Join("\n", union));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>Key cell to storage form - round-trip-safe per type.</summary>
    public static (string? Text, string? Type) KeyText(object? key)
    {
        if (key is null or DBNull)
            return (null, null);
        switch (key)
        {
            case sbyte or byte or short or ushort or int or uint or long:
                return (Convert.ToInt64(key, System.Globalization.CultureInfo.InvariantCulture)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture), "u");
            case ulong u:
                return (u.ToString(System.Globalization.CultureInfo.InvariantCulture), "n");
            case decimal or double or float:
                return (Convert.ToDecimal(key, System.Globalization.CultureInfo.InvariantCulture)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture), "n");
            case Guid g:
                return (g.ToString(), "t");
            case DateTime dt:
                return (dt.ToString("O", System.Globalization.CultureInfo.InvariantCulture), "d");
            default:
                return (Convert.ToString(key, System.Globalization.CultureInfo.InvariantCulture), "s");
        }
    }

    /// <summary>Storage form back to ado value - the type decides the driver typing.</summary>
    public static object? KeyValue(string? text, string? type)
    {
        if (text is null)
            return null;
        return type switch
        {
            "u" => long.Parse(text, System.Globalization.CultureInfo.InvariantCulture),
            "n" => decimal.Parse(text, System.Globalization.CultureInfo.InvariantCulture),
            "t" => Guid.Parse(text),
            "d" => DateTime.Parse(
                text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind),
            _ => text
        };
    }

    private static string Hash(string s)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(s));
        return Convert.ToHexString(bytes)[..32].ToLowerInvariant();
    }
}
