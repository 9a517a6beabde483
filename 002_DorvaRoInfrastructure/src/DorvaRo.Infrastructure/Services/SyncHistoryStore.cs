/*
 * Keeps a newest-first log of sync runs in one JSON file, capped at 500 entries. An append takes
 * an in-process lock and an exclusive handle on a side lock file, so writers in other processes
 * wait for each other. It then reads the whole list, inserts the new record at the front, trims
 * the list and writes it back through a uniquely named temp file and a replace. Reads take only
 * the in-process lock. A missing or malformed history file reads as an empty list.
 */
using System.Text.Json;
using BrokerDestinations;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Sql;

namespace DorvaRo.Infrastructure.Services;

public sealed class SyncHistoryStore : ISyncHistory
{
    private const int MaxEntries = 500;
    private readonly string _path;
    private readonly Lock _gate = new();

    public SyncHistoryStore(string? customPath = null)
    {
        if (!string.IsNullOrWhiteSpace(customPath))
        {
            _path = Path.GetFullPath(customPath);
            // Only the parent directory is created here; the history file itself first appears on
            // the first append.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            return;
        }

        string root = AppDataDir.Root;
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, StringTable.Text85());
    }

    public Task AppendAsync(SyncRunRecord record, CancellationToken ct = default)
    {
        lock (_gate)
        {
            using FileStream? fs = OpenExclusive();

            // The handle from OpenExclusive stays open through load, trim and write; when it is
            // null the update still goes ahead without holding the lock file.
            var list = LoadUnlocked();
            // Index 0 is the newest record; with 500 already stored, the insert makes 501, and
            // RemoveRange(500, 1) drops the oldest.
            list.Insert(0, record);
            if (list.Count > MaxEntries)
                list.RemoveRange(MaxEntries, list.Count - MaxEntries);

            // PID- and Guid-unique so two concurrent writers can never clobber
            // each other's temp file before the atomic Replace.
            string tmp = _path + StringTable.Text86() + Environment.ProcessId + StringTable.Text86()
                         + Guid.NewGuid().ToString(StringTable.Text87())
                         + StringTable.Text73();
            File.WriteAllText(tmp,
                JsonSerializer.Serialize(list, JsonOptions.Indented));
            // File.Replace needs an existing destination, so the first append moves the temp file
            // into place.
            if (File.Exists(_path))
                File.Replace(tmp, _path, null, true);
            else
                File.Move(tmp, _path);
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<SyncRunRecord>> GetRecentAsync(
        int max = 200, CancellationToken ct = default)
    {
        lock (_gate)
            return Task.FromResult<IReadOnlyList<SyncRunRecord>>(
                LoadUnlocked().Take(Math.Max(0, max)).ToList());
    }

    /// <summary>
    /// Opens the history lock file for read+write exclusive access, retrying
    /// for up to ~10s against an external holder. We hold the file lock
    /// across load→mutate→save to protect against TOCTOU.
    /// </summary>
    private FileStream? OpenExclusive()
    {
        // Retries every 20 ms while another holder keeps the lock file open, until about 10
        // seconds have passed; after that, or on an access error, it returns null.
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                // FileShare.None makes any other open of the lock file, in this or another
                // process, fail with IOException until this handle is disposed.
                return new FileStream(
                    _path + StringTable.Text88(),
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    private List<SyncRunRecord> LoadUnlocked()
    {
        // A read error or invalid JSON yields an empty list, so the next append writes a file
        // holding only the new record.
        if (!File.Exists(_path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<SyncRunRecord>>(
                File.ReadAllText(_path), JsonOptions.Indented) ?? [];
        }
        catch (Exception ex) when (ex is JsonException or IOException) { return []; }
    }
}
