using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DorvaRo.Domain.Entities;
using Sql;

namespace DorvaRo.Infrastructure.Services;

public static class DbeaverImport
{
    /// <summary>
    /// Reads a .dbp package from disk; see <see cref="Read(Stream)"/>.
    /// </summary>
    public static DbeaverImportResult Read(string path)
    {
        using var archive = File.OpenRead(path);
        return Read(archive);
    }

    /// <summary>
    /// Reads a .dbp package from a stream: its connection entries plus the
    /// user and password stored for each of them. The credentials files are
    /// read first, so every data-sources file can be paired with the
    /// credentials of its own project. Unsupported, URL-only and tunnelled
    /// connections are reported as skipped.
    /// </summary>
    public static DbeaverImportResult Read(Stream archive)
    {
        using var zip = new ZipArchive(archive, ZipArchiveMode.Read);
        var profiles = new List<ConnectionProfile>();
        var skipped = new List<DbeaverSkipped>();
        int embedded = 0;

        // Read credentials first so data-sources can be paired against them
        // regardless of which order the archive lists the entries in.
        var credsByEnv = new Dictionary<string, Dictionary<string, (string? Username, string? Password)>>(StringComparer.Ordinal);
        foreach (var e in zip.Entries)
        {
            var m = Credentials.Match(e.FullName);
            if (m.Success)
            {
                credsByEnv[m.Groups[1].Value] = ParseCredentials(e);
            }
        }

        foreach (var e in zip.Entries)
        {
            var m = DataSources.Match(e.FullName);
            if (!m.Success)
            {
                continue;
            }

            credsByEnv.TryGetValue(m.Groups[1].Value, out var creds);
            using var doc = JsonDocument.Parse(ReadAll(e), JsonOpts);
            if (!doc.RootElement.TryGetProperty(StringTable.Text39(), out var conns) || conns.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            foreach (var conn in conns.EnumerateObject())
            {
                if (profiles.Count + skipped.Count >= MaxConnections)
                {
                    throw new InvalidDataException(StringTable.Text40());
                }

                (string? Username, string? Password) cred = default;
                creds?.TryGetValue(conn.Name, out cred);
                var profile = ReadConnection(conn.Value, cred, skipped);
                if (profile != null)
                {
                    if (profile.Password != null)
                    {
                        embedded++;
                    }
                    profiles.Add(profile);
                }
            }
        }

        return new DbeaverImportResult(profiles, skipped, embedded);
    }

    private static ConnectionProfile? ReadConnection(JsonElement conn, (string? Username, string? Password) cred, List<DbeaverSkipped> skipped)
    {
        var name = Str(conn, StringTable.Text41())?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        var provider = Str(conn, StringTable.Text42()) ?? StringTable.Text19();
        var driver = Str(conn, StringTable.Text43()) ?? StringTable.Text19();
        var type = Map(provider, driver);
        if (type == null)
        {
            skipped.Add(new DbeaverSkipped(name, DbeaverSkipReason.Unsupported, provider + StringTable.Text44() + driver));
            return null;
        }

        conn.TryGetProperty(StringTable.Text45(), out var cfg);
        if (cfg.ValueKind != JsonValueKind.Object)
        {
            skipped.Add(new DbeaverSkipped(name, DbeaverSkipReason.UrlOnly, StringTable.Text19()));
            return null;
        }

        // Only when these settings are actually switched on — the default
        // file carries an empty record for every profile.
        if (cfg.TryGetProperty(StringTable.Text46(), out var handlers)
            && handlers.ValueKind == JsonValueKind.Object
            && handlers.EnumerateObject().Any(static h =>
                h.Value.ValueKind == JsonValueKind.Object
                && h.Value.TryGetProperty(StringTable.StoredText385(), out var en)
                && en.ValueKind == JsonValueKind.True))
        {
            skipped.Add(new DbeaverSkipped(name, DbeaverSkipReason.Tunnel, StringTable.Text19()));
            return null;
        }

        var server = Str(cfg, StringTable.Text47())?.Trim() ?? StringTable.Text19();
        var database = Str(cfg, StringTable.Text48())?.Trim() ?? StringTable.Text19();
        if (type == DatabaseType.Sqlite)
        {
            server = StringTable.Text19(); // the database column holds a file path
        }
        else if (server.Length == 0)
        {
            skipped.Add(new DbeaverSkipped(name, DbeaverSkipReason.UrlOnly, StringTable.Text19()));
            return null;
        }

        // A file database without a path can only be reached through its URL.
        if (type == DatabaseType.Sqlite && database.Length == 0)
        {
            skipped.Add(new DbeaverSkipped(name, DbeaverSkipReason.UrlOnly, StringTable.Text19()));
            return null;
        }

        var port = int.TryParse(Str(cfg, StringTable.Text49()), out var p) && p is > 0 and <= 65535
            ? p
            : DatabaseTypeInfo.DefaultPort(type.Value);
        var environment = EnvironmentPath.Normalize(Str(conn, StringTable.Text50()));

        return new ConnectionProfile
        {
            Name = name,
            Environment = environment.Length > 0 ? environment : StringTable.Text51(),
            Type = type.Value,
            Host = server,
            Port = port,
            DatabaseName = database,
            Username = cred.Username ?? Str(cfg, StringTable.Text52()),
            Password = string.IsNullOrEmpty(cred.Password) ? null : cred.Password
        };
    }

    private static DatabaseType? Map(string provider, string driver)
    {
        var p = provider.ToLowerInvariant();
        var d = driver.ToLowerInvariant();
        if (p == StringTable.Text53())
        {
            return DatabaseType.PostgreSql;
        }
        if (p == StringTable.Text54() || p == StringTable.Text55())
        {
            return DatabaseType.SqlServer;
        }
        if (p == StringTable.Text56())
        {
            return d.Contains(StringTable.Text64()) ? DatabaseType.MariaDb : DatabaseType.MySql;
        }
        if (p == StringTable.Text57())
        {
            return DatabaseType.MariaDb;
        }
        if (p == StringTable.Text58())
        {
            return DatabaseType.Firebird;
        }
        if (p == StringTable.Text59())
        {
            if (d == StringTable.Text62())
            {
                return DatabaseType.Iris;
            }
            if (d == StringTable.Text63())
            {
                return DatabaseType.Cache;
            }
            return null;
        }
        if (p == StringTable.Text60())
        {
            return DatabaseType.Sqlite;
        }
        if (p == StringTable.Text61())
        {
            return DatabaseType.OracleDatabase;
        }
        return null;
    }

    /// <summary>
    /// Decrypts "credentials-config.json" with the built-in key (the first
    /// 16 bytes are the IV) and returns, per connection, the user and
    /// password of its credentials object. An unreadable file yields none.
    /// </summary>
    private static Dictionary<string, (string? Username, string? Password)> ParseCredentials(ZipArchiveEntry entry)
    {
        var result = new Dictionary<string, (string?, string?)>(StringComparer.Ordinal);
        byte[]? plain = null;
        try
        {
            byte[] cipher = ReadAll(entry);
            if (cipher.Length <= 16)
            {
                return result;
            }
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Key = DefaultKey;
            using (var decryptor = aes.CreateDecryptor(aes.Key, cipher.AsSpan(0, 16).ToArray()))
                plain = decryptor.TransformFinalBlock(cipher, 16, cipher.Length - 16);
            using var doc = JsonDocument.Parse(plain, JsonOpts);
            foreach (var env in doc.RootElement.EnumerateObject())
            {
                if (env.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                if (env.Value.TryGetProperty(StringTable.Text65(), out var creds) && creds.ValueKind == JsonValueKind.Object)
                {
                    result[env.Name] = (Str(creds, StringTable.Text52()), Str(creds, StringTable.Text66()));
                }
            }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or InvalidOperationException)
        {
            result.Clear(); // wrong key or invalid JSON: ignore the file
        }
        finally
        {
            if (plain != null)
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        return result;
    }

    // ---- helpers ----

    /// <summary>
    /// Reads a zip entry fully, refusing any that inflates past
    /// <see cref="MaxJsonBytes"/>, so a crafted archive cannot decompress
    /// without bound in memory (zip bomb).
    /// </summary>
    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (ms.Length + n > MaxJsonBytes)
            {
                throw new InvalidDataException(entry.FullName + StringTable.Text67());
            }
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    private static string? Str(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v))
        {
            return null;
        }
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null
        };
    }

    private static readonly Regex DataSources = new(StringTable.Text68(), RegexOptions.CultureInvariant);

    private static readonly Regex Credentials = new(StringTable.Text69(), RegexOptions.CultureInvariant);

    private static readonly byte[] DefaultKey = Convert.FromHexString(StringTable.Text70());

    // A depth of 64 is enough for the fixed schema; duplicate properties are
    // refused so a crafted file can't shadow one credential with another.
    private static readonly JsonDocumentOptions JsonOpts = new()
    {
        MaxDepth = 64,
        AllowDuplicateProperties = false
    };

    // Caps the entries read from one archive, so a crafted file cannot grow
    // the result lists without bound.
    private const int MaxConnections = 10000;

    private const int MaxJsonBytes = 16 * 1024 * 1024;
}
