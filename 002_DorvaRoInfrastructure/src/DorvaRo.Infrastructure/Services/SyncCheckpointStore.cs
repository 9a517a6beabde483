/*
 * Keeps one JSON checkpoint file per sync signature in a directory, so a later run can load the
 * checkpoint an earlier run saved. Saving writes a temporary file and then replaces or moves it
 * over the target, so a failed write leaves the previous checkpoint in place. Loading treats an
 * unreadable or malformed file the same as a missing one. One in-process lock serializes all three
 * operations, which run synchronously and return completed tasks without checking the token.
 */
using System.Text.Json;
using BrokerDestinations;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Sql;

namespace DorvaRo.Infrastructure.Services;

public sealed class SyncCheckpointStore : ISyncCheckpoint
{
    private readonly string _dir;
    private readonly Lock _gate = new();

    public SyncCheckpointStore(string? customDir = null)
    {
        // A null or empty customDir falls back to the app data root, and a relative path is
        // resolved against the current directory.
        _dir = customDir is { Length: > 0 }
            ? Path.GetFullPath(customDir)
            : Path.Combine(AppDataDir.Root, StringTable.Text83());
        Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// The signature is used as-is in the file name, so it must be valid as a file name.
    /// </summary>
    private string Path_(string signature) => Path.Combine(_dir, signature + StringTable.Text84());

    public Task SaveAsync(SyncCheckpoint checkpoint, CancellationToken ct = default)
    {
        lock (_gate)
        {
            string path = Path_(checkpoint.Signature);
            string tmp = path + StringTable.Text73();
            File.WriteAllText(tmp,
                JsonSerializer.Serialize(checkpoint, JsonOptions.Indented));
            // File.Replace needs an existing destination, so the first save of a signature uses
            // Move.
            if (File.Exists(path))
                File.Replace(tmp, path, null, true);
            else
                File.Move(tmp, path);
        }

        return Task.CompletedTask;
    }

    public Task<SyncCheckpoint?> LoadAsync(string signature, CancellationToken ct = default)
    {
        lock (_gate)
        {
            string path = Path_(signature);
            if (!File.Exists(path)) return Task.FromResult<SyncCheckpoint?>(null);
            try
            {
                return Task.FromResult(
                    JsonSerializer.Deserialize<SyncCheckpoint>(File.ReadAllText(path), JsonOptions.Indented));
            }
            catch (Exception ex) when (ex is JsonException or IOException) { return Task.FromResult<SyncCheckpoint?>(null); }
        }
    }

    public Task ClearAsync(string signature, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // File.Delete does not throw for a missing file, so clearing an absent checkpoint does
            // nothing; IO and access errors are also ignored.
            try { File.Delete(Path_(signature)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return Task.CompletedTask;
    }
}
