using DorvaRo.Localization;
using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>A saved database connection.</summary>
public sealed class ConnectionProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = L.T("New connection");
    public string Environment { get; set; } = "DEV";
    public DatabaseType Type { get; set; }
    public string Host { get; set; } = "localhost";
    /// <summary>
    /// Zero by default. Only Create swaps a non-positive port for the type's default port; the
    /// setter stores any value.
    /// </summary>
    public int Port { get; set; }
    public string DatabaseName { get; set; } = string.Empty;
    public string? Namespace { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? ExtraParams { get; set; }
    public string? RawConnectionString { get; set; }

    /// <summary>
    /// Optional default table hint for this profile.
    /// </summary>
    public string? DefaultTable { get; set; }

    /// <summary>
    /// Per-profile command timeout in seconds. Null means driver default.
    /// </summary>
    public int? CommandTimeoutSeconds { get; set; }

    /// <summary>
    /// Per-profile permission override (Read-only / Full access).
    /// </summary>
    public ProfileAccess Access { get; set; }

    /// <summary>True when an explicit ADO.NET connection string is used (preferred for SQL Server).</summary>
    [JsonIgnore]
    public bool UsesRaw => !string.IsNullOrWhiteSpace(RawConnectionString);

    /// <summary>
    /// True when this profile referenced a protected secret (password or raw connection string)
    /// that could not be decrypted on this machine/profile.
    /// </summary>
    [JsonIgnore]
    public bool SecretUnreadable { get; set; }

    /// <summary>
    /// True when the secret failed to unprotect and nothing replaces it in memory (no password or raw
    /// connection string set).
    /// </summary>
    [JsonIgnore]
    public bool SecretMissingByUnreadable
        => SecretUnreadable && Password == null && RawConnectionString == null;

    /// <summary>
    /// Trims name and host, and turns a null host into an empty string. A port of zero or less
    /// becomes the type's default port, and a null environment becomes DEV. A blank environment
    /// string is kept as it is.
    /// </summary>
    public static ConnectionProfile Create(
        string name,
        DatabaseType type,
        string host,
        int port,
        string databaseName,
        string? username = null,
        string? password = null,
        string? extraParams = null,
        string? rawConnectionString = null,
        string? environment = "DEV",
        string? ns = null,
        string? defaultTable = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));
        // SQLite profiles and profiles with a raw connection string need no host. Every other type
        // must have one.
        if (type != DatabaseType.Sqlite && string.IsNullOrWhiteSpace(rawConnectionString) && string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("Host is required unless you use a connection string.", nameof(host));
        return new ConnectionProfile
        {
            Name = name.Trim(),
            Type = type,
            Host = host?.Trim() ?? string.Empty,
            Port = port > 0 ? port : DatabaseTypeInfo.DefaultPort(type),
            DatabaseName = databaseName,
            Username = username,
            Password = password,
            ExtraParams = extraParams,
            RawConnectionString = rawConnectionString,
            Environment = environment ?? "DEV",
            Namespace = ns,
            DefaultTable = defaultTable
        };
    }

    /// <summary>
    /// Shallow copy. The clone keeps the same Id and SecretUnreadable flag as the original.
    /// </summary>
    public ConnectionProfile Clone() => (ConnectionProfile)MemberwiseClone();

    /// <summary>
    /// Uses Environment as stored, brackets included, unlike IdentityLabel.
    /// </summary>
    public override string ToString() => $"{Name} · {DatabaseTypeInfo.DisplayName(Type)} · {Environment}";

    // --- Environment-aware identity -----------------------------------
    // Environments also live inside profiles (ConnectionProfile.Environment). A saved name becomes
    // "DEV · Orders" so sibling environments of one logical system show up side by side.

    /// <summary>The environment with any enclosing square brackets stripped.</summary>
    [JsonIgnore]
    public string NormalizedEnvironment => (Environment ?? "").Trim().Trim('[', ']').Trim();

    /// <summary>True when <paramref name="environment"/>/<paramref name="name"/> identify THIS profile
    /// case-insensitively, ignoring square brackets on the environment.</summary>
    public bool SameIdentity(string? environment, string? name)
        => string.Equals(Name.Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
           && string.Equals(NormalizedEnvironment, (environment ?? "").Trim().Trim('[', ']').Trim(),
                            StringComparison.OrdinalIgnoreCase);

    /// <summary>Same as <see cref="SameIdentity(string?, string?)"/> against another profile. Null-tolerant on <paramref name="other"/> (never matches null).</summary>
    public bool SameIdentity(ConnectionProfile? other)
        => other is not null && SameIdentity(other.Environment, other.Name);

    /// <summary>
    /// Environment "[DEV]" with name " Orders " gives "DEV · Orders". A blank environment gives
    /// just the trimmed name.
    /// </summary>
    [JsonIgnore]
    public string IdentityLabel =>
        !string.IsNullOrWhiteSpace(NormalizedEnvironment) ? $"{NormalizedEnvironment} · {Name.Trim()}" : Name.Trim();

    /// <summary>
    /// A raw connection string satisfies every type. Otherwise SQLite needs only a database name,
    /// NoSQL types need only a host, and the rest need both.
    /// </summary>
    public bool IsValidForConnection()
    {
        if (UsesRaw) return true;
        if (Type == DatabaseType.Sqlite) return !string.IsNullOrWhiteSpace(DatabaseName);
        if (DatabaseTypeInfo.IsNoSql(Type)) return !string.IsNullOrWhiteSpace(Host);
        return !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(DatabaseName);
    }

    /// <summary>
    /// Looser than IsValidForConnection because the database name is never checked. A SQLite
    /// profile with no database name passes here but fails there.
    /// </summary>
    public bool IsValid() =>
        !string.IsNullOrWhiteSpace(Name) && (UsesRaw || Type == DatabaseType.Sqlite || !string.IsNullOrWhiteSpace(Host));
}
