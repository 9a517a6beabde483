using System.Globalization;
using System.Text;
using System.Text.Json;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// The on-disk run log: a plain-text activity log, the OK manifest, the failure
/// log, and the status file another session polls.
///
/// Created once per run, so the logs hold one run and never grow without bound.
/// </summary>
public sealed class SendRunLog : IDisposable
{
    /// <summary>
    /// The free space a run's result files need. A log written to a disk with no room
    /// left is truncated, and a manifest cut short makes the next resume expensive.
    /// </summary>
    public const long MinFreeBytes = 512L * 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly StreamWriter _log;
    private readonly StreamWriter _ok;
    private readonly StreamWriter _err;

    public string BasePath { get; }
    public string LogPath => BasePath + ".log";
    public string OkPath => BasePath + ".ok";
    public string ErrorPath => BasePath + ".error";
    public string StatusPath => BasePath + ".status.json";

    /// <summary>Errors written so far, so the status file can carry the count.</summary>
    public long Errors { get; private set; }

    public SendRunLog(string logsFolder, string definitionName, string runId)
    {
        Directory.CreateDirectory(logsFolder);
        BasePath = Path.Combine(logsFolder, SafeName(definitionName) + ".send." + runId);

        _log = Open(LogPath);
        _ok = Open(OkPath);
        _err = Open(ErrorPath);

        _ok.WriteLine("Record;Key");
        _err.WriteLine("0001\tRecord;Key;Status;Detail");
    }

    /// <summary>One timestamped line in the activity log.</summary>
    public void Line(string text) => _log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text);

    public void Ok(long record, string key) => _ok.WriteLine($"{record};{Csv(key)}");

    public void Error(long record, string key, string status, string detail)
    {
        Errors++;
        _err.WriteLine($"{record};{Csv(key)};{status};{Csv(detail)}");
    }

    /// <summary>Flush every stream, then write the status file another session reads.</summary>
    public void Update(SendRunStatus status)
    {
        _log.Flush();
        _ok.Flush();
        _err.Flush();
        WriteStatus(StatusPath, status);
    }

    public void Dispose()
    {
        _log.Dispose();
        _ok.Dispose();
        _err.Dispose();
    }

    /// <summary>
    /// Close out any run left in the <c>running</c> state. A <c>running</c> file with
    /// no process behind it means the process was killed.
    /// </summary>
    public static void MarkInterrupted(string logsFolder, string runId)
    {
        try
        {
            var folder = logsFolder;
            if (!Directory.Exists(folder)) return;

            foreach (var f in Directory.EnumerateFiles(folder, "*.send." + runId + ".status.json"))
            {
                var s = JsonSerializer.Deserialize<SendRunStatus>(File.ReadAllText(f));
                if (s?.State != SendRunStatus.Running) continue;

                var path = f;
                WriteStatus(path, s with
                {
                    State = SendRunStatus.Interrupted,
                    Message = Localizer.T("This run no longer had a sender behind it. The log and the manifest hold what finished.", s.UpdatedUtc.ToLocalTime())
                });
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Say, before anything is opened, whether the result files for this run will fit.
    /// </summary>
    public static string? DiskProblem(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root)) return null;

            var drive = new DriveInfo(root);
            return drive.AvailableFreeSpace >= MinFreeBytes
                ? null
                : Localizer.T("{0} MB free on {1}. A send run writes three result files there, and a full disk corrupts the manifest the next resume depends on.",
                    drive.AvailableFreeSpace / 1048576, drive.Name);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void WriteStatus(string path, SendRunStatus status)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(status, Json));
        File.Move(tmp, path, overwrite: true);
    }

    private static StreamWriter Open(string path) => new(path, append: false, new UTF8Encoding(false));

    private static string SafeName(string name)
    {
        var clean = new string((string.IsNullOrWhiteSpace(name) ? "definition" : name.Trim())
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        return clean.Length <= 60 ? clean : clean[..60];
    }

    private static string Csv(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return value.IndexOfAny([';', '"', '\n', '\r']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
