using System.Globalization;

namespace DorvaRo.Domain.Entities;

/// <summary>An environment's overrides of a destination's <see cref="IntegrationDestination.Settings"/> and
/// <see cref="IntegrationDestination.Secrets"/>.</summary>
public sealed class EndpointProfile
{
    public string Environment { get; set; } = "";

    public Dictionary<string, string> Settings { get => _settings; set => _settings = new(value ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase); }
    public Dictionary<string, string> Secrets { get => _secrets; set => _secrets = new(value ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase); }

    private Dictionary<string, string> _settings = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _secrets = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A named HTTP header or query parameter.</summary>
public sealed class IntegrationNameValue
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>Where records go. Kind-specific keys live in generic <see cref="Settings"/> and <see cref="Secrets"/>
/// bags, looked up case-insensitively.</summary>
public sealed class IntegrationDestination
{
    public IntegrationDestinationKind Kind { get; set; }

    public Dictionary<string, string> Settings { get => _settings; set => _settings = new(value ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase); }
    public Dictionary<string, string> Secrets { get => _secrets; set => _secrets = new(value ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase); }
    public List<IntegrationNameValue> Headers { get; set; } = [];
    public List<IntegrationNameValue> Query { get; set; } = [];
    public List<EndpointProfile> Profiles { get; set; } = [];
    public string ActiveProfile { get; set; } = "";

    /// <summary>This destination with the <see cref="ActiveProfile">active profile</see>'s settings and secrets
    /// overlaid; the definition itself is untouched so switching profiles never destroys the others.</summary>
    public IntegrationDestination Effective()
    {
        EndpointProfile? profile = FindProfile(ActiveProfile);
        if (profile is null) return this;
        IntegrationDestination effective = new()
        {
            Kind = Kind,
            Settings = new(Settings, StringComparer.OrdinalIgnoreCase),
            Secrets = new(Secrets, StringComparer.OrdinalIgnoreCase),
            Headers = Headers,
            Query = Query,
        };
        foreach ((string key, string value) in profile.Settings) effective.Settings[key] = value;
        foreach ((string key, string value) in profile.Secrets) effective.Secrets[key] = value;
        return effective;
    }

    public EndpointProfile? FindProfile(string environment) =>
        string.IsNullOrWhiteSpace(environment)
            ? null
            : Profiles.FirstOrDefault(p => p.Environment.Equals(environment.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A bag value; blank or missing falls back.</summary>
    public string Get(string key, string fallback = "") =>
        Settings.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;

    public int GetInt(string key, int fallback) =>
        int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;

    public bool GetBool(string key, bool fallback = false) =>
        bool.TryParse(Get(key), out bool value) ? value : fallback;

    private Dictionary<string, string> _settings = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _secrets = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A job's failure posture, its error and record ceilings, whether a load can resume an earlier attempt,
/// and how much detail it prints.</summary>
public sealed class IntegrationExecution
{
    public IntegrationErrorPolicy OnRecordError { get; set; }
    public int MaxErrors { get; set; } = 100;
    public int MaxRecords { get; set; }
    public bool LogDetails { get; set; }
    public IntegrationResumeMode Resume { get; set; }
}
