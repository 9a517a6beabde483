using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrokerDestinations;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using Sql;

namespace DorvaRo.Infrastructure.Services
{
    [SupportedOSPlatform("windows")]
    public sealed class ProfileStore
    {
        private readonly string _path;
        private List<ConnectionProfile> _profiles = new List<ConnectionProfile>();

        /// <summary>
        /// Saved secrets whose protected value failed to open this session
        /// (copied profile data, changed user, ...), keyed by profile id and
        /// secret kind. Their original protected value is written back on the
        /// next save instead of an empty one, and the count is surfaced to
        /// the user.
        /// </summary>
        private System.Collections.Generic.Dictionary<System.ValueTuple<System.Guid, string>, string> _unreadable =
            new System.Collections.Generic.Dictionary<System.ValueTuple<System.Guid, string>, string>();

        public ProfileStore(string customPath = null)
        {
            if (!string.IsNullOrWhiteSpace(customPath))
            {
                _path = Path.GetFullPath(customPath);
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                return;
            }

            var dir = AppDataDir.Root;
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, StringTable.Text71());
        }

        public IReadOnlyList<ConnectionProfile> Profiles => _profiles.AsReadOnly();

        public string FilePath => _path;

        private string BackupPath => _path + StringTable.Text72();

        private string TempPath => _path + StringTable.Text73();

        public void Load()
        {
            _profiles = new List<ConnectionProfile>();

            string source;
            if (File.Exists(_path))
            {
                source = _path;
            }
            else if (File.Exists(BackupPath))
            {
                source = BackupPath;
            }
            else
            {
                return;
            }

            List<StoredProfile> records;
            try
            {
                records = JsonSerializer.Deserialize<List<StoredProfile>>(File.ReadAllText(source), JsonOptions.Indented);
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException)
            {
                // A torn write (reboot mid-save) or damaged file: recover from the
                // last good copy rather than silently resetting every connection.
                if (source == _path && File.Exists(BackupPath))
                {
                    try
                    {
                        records = JsonSerializer.Deserialize<List<StoredProfile>>(File.ReadAllText(BackupPath), JsonOptions.Indented);
                    }
                    catch (Exception inner) when (inner is JsonException || inner is IOException)
                    {
                        throw new InvalidOperationException(StringTable.Text74() + _path, ex);
                    }
                }
                else
                {
                    throw new InvalidOperationException(StringTable.Text75() + source, ex);
                }
            }

            _unreadable = new System.Collections.Generic.Dictionary<System.ValueTuple<System.Guid, string>, string>();

            foreach (var r in records ?? new List<StoredProfile>())
            {
                var id = r.Id == Guid.Empty ? Guid.NewGuid() : r.Id;
                _profiles.Add(new ConnectionProfile
                {
                    Id = id,
                    Name = r.Name,
                    Environment = r.Environment,
                    Type = r.Type,
                    Host = r.Host,
                    Port = r.Port,
                    DatabaseName = r.DatabaseName,
                    Namespace = r.Namespace,
                    Username = r.Username,
                    Password = Unprotected(id, r.PasswordProtected, StringTable.Text76()),
                    ExtraParams = r.ExtraParams,
                    RawConnectionString = Unprotected(id, r.RawConnectionStringProtected, StringTable.Text77()),
                    DefaultTable = r.DefaultTable,
                    CommandTimeoutSeconds = r.CommandTimeoutSeconds,
                    Access = r.Access,
                    SecretUnreadable = _unreadable.Keys.Any(k => k.Item1 == id)
                });
            }
        }

        public int UnreadableSecretCount
        {
            get { return _unreadable.Count; }
        }

        private string Unprotected(System.Guid id, string stored, string kind)
        {
            // A secret that opens to an empty string counts as none.
            string raw;
            if (SecretProtector.TryUnprotect(stored, out raw))
            {
                return string.IsNullOrEmpty(raw) ? null : raw;
            }

            // Keep the undecryptable value on every later save, so one daemon
            // hiccup cannot turn into silent, permanent credential loss.
            _unreadable[System.ValueTuple.Create(id, kind)] = stored;
            return null;
        }

        public void Save()
        {
            var records = _profiles.Select(p => new StoredProfile
            {
                Id = p.Id,
                Name = p.Name,
                Environment = p.Environment,
                Type = p.Type,
                Host = p.Host,
                Port = p.Port,
                DatabaseName = p.DatabaseName,
                Namespace = p.Namespace,
                Username = p.Username,
                PasswordProtected = Protected(p.Id, p.Password, StringTable.Text76()),
                ExtraParams = p.ExtraParams,
                RawConnectionStringProtected = Protected(p.Id, p.RawConnectionString, StringTable.Text77()),
                DefaultTable = p.DefaultTable,
                CommandTimeoutSeconds = p.CommandTimeoutSeconds,
                Access = p.Access
            }).ToList();

            File.WriteAllText(TempPath, JsonSerializer.Serialize(records, JsonOptions.Indented));

            // Keep the previous copy as backup so a corrupt write is recoverable.
            if (File.Exists(_path))
            {
                File.Replace(TempPath, _path, BackupPath, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(TempPath, _path);
            }
        }

        // Keyed by Id: upserting by name would silently merge two
        // environment copies — and their credentials — that share a name.
        public void Upsert(ConnectionProfile profile)
        {
            var index = _profiles.FindIndex(p => p.Id == profile.Id);
            if (index >= 0)
            {
                _profiles[index] = profile;
            }
            else
            {
                _profiles.Add(profile);
            }

            Save();
        }

        public void Delete(Guid id)
        {
            _profiles.RemoveAll(p => p.Id == id);
            Save();
        }

        public ConnectionProfile Get(Guid id)
        {
            return _profiles.FirstOrDefault(p => p.Id == id);
        }

        private string Protected(System.Guid id, string plain, string kind)
        {
            // Re-save an undecryptable secret's original ciphertext verbatim
            // instead of writing an empty one over it.
            string retained;
            if (plain == null && _unreadable.TryGetValue(System.ValueTuple.Create(id, kind), out retained))
            {
                return retained;
            }

            return SecretProtector.Protect(plain ?? StringTable.Text19());
        }

        /// <summary>
        /// Fixed wire shape of a stored profile:
        /// secrets are carried only as protected base64, never as plaintext.
        /// </summary>
        private sealed class StoredProfile
        {
            [JsonPropertyName("Id")] public System.Guid Id { get; set; }
            [JsonPropertyName("Name")] public string Name { get; set; } = StringTable.Text19();
            [JsonPropertyName("Environment")] public string Environment { get; set; } = StringTable.Text19();
            [JsonPropertyName("Type")] public DatabaseType Type { get; set; }
            [JsonPropertyName("Host")] public string Host { get; set; } = StringTable.Text19();
            [JsonPropertyName("Port")] public int Port { get; set; }
            [JsonPropertyName("DatabaseName")] public string DatabaseName { get; set; } = StringTable.Text19();
            [JsonPropertyName("Namespace")] public string Namespace { get; set; }
            [JsonPropertyName("Username")] public string Username { get; set; }
            [JsonPropertyName("PasswordProtected")] public string PasswordProtected { get; set; } = StringTable.Text19();
            [JsonPropertyName("ExtraParams")] public string ExtraParams { get; set; }
            /// <summary>Base64 of the DPAPI-protected raw connection string.</summary>
            [JsonPropertyName("RawConnectionStringProtected")] public string RawConnectionStringProtected { get; set; } = StringTable.Text19();
            [JsonPropertyName("DefaultTable")] public string DefaultTable { get; set; }
            [JsonPropertyName("CommandTimeoutSeconds")] public int? CommandTimeoutSeconds { get; set; }
            [JsonPropertyName("Access")] public ProfileAccess Access { get; set; }
        }
    }
}
