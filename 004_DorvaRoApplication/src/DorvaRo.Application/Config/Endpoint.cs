using System.Text.Json.Serialization;
using DorvaRo.Domain.Entities;
using Resources;

namespace DorvaRo.Application.Config;

/// <summary>
/// Back-end endpoint shape: a <c>profile|env</c> identity plus the object, query, key and filter
/// of one end of a sync. Every reader splits the identity through
/// <see cref="ProfileLookup.SplitIdentity"/>; an explicit <see cref="Environment"/> (brackets
/// stripped) wins over the one in the identity.
/// </summary>
public abstract class EndpointConfig
{
    public string? Environment { get; set; }
    public string? Object { get; set; }
    public string? Query { get; set; }
    public string? Key { get; set; }
    public string? Where { get; set; }

    [JsonIgnore]
    public string RawProfile => (ProfileRaw ?? "").Trim();

    [JsonIgnore]
    public string ProfileName => SplitIdentity(ProfileRaw).Item1;

    [JsonIgnore]
    public string EnvName
    {
        get
        {
            string env = (Environment ?? "").Trim().Trim('[', ']').Trim();
            return env.Length > 0 ? env : SplitIdentity(ProfileRaw).Item2;
        }
    }

    private static (string, string) SplitIdentity(string? raw) => ProfileLookup.SplitIdentity(raw);

    [JsonIgnore]
    public string TypeName => string.IsNullOrWhiteSpace(TypeRaw) ? LocalizedStrings.hk() : TypeRaw.Trim();

    [JsonIgnore]
    public bool IsQuery =>
        TypeName.Equals(LocalizedStrings.acI(), StringComparison.OrdinalIgnoreCase)
        || TypeName.Equals(LocalizedStrings.aCM(), StringComparison.OrdinalIgnoreCase);

    private protected static string? NonEmptyOrNull(string? value) => string.IsNullOrEmpty(value) ? null : value;

    [JsonIgnore]
    private protected string ProfileRaw { get; set; } = "";

    [JsonIgnore]
    private protected string TypeRaw { get; set; } = LocalizedStrings.hk();
}

/// <summary>
/// The SOURCE end of a sync: its <c>profile|env</c> identity (<see cref="SourceProfile"/>), its
/// type, and the shared object/query/key/filter fields. Legacy keys <c>"profile"</c>, <c>"db"</c>
/// and <c>"type"</c> still bind on read.
/// </summary>
public sealed class SourceEndpointConfig : EndpointConfig
{
    /// <summary>The source end's <c>profile|env</c> identity (null when blank). A null value keeps
    /// the current identity.</summary>
    [JsonPropertyName("sourceprofile")]
    public string? SourceProfile { get => NonEmptyOrNull(ProfileRaw); set => ProfileRaw = value ?? ProfileRaw; }

    /// <summary>The source end's type; a blank value keeps the current type.</summary>
    [JsonPropertyName("sourcetype")]
    public string? SourceType { get => TypeName; set { if (!string.IsNullOrWhiteSpace(value)) TypeRaw = value; } }

    /// <summary>Legacy single <c>"profile"</c> key, read only.</summary>
    [JsonPropertyName("profile")]
    public string? ProfileAlias { set { if (value != null) ProfileRaw = value; } }

    /// <summary>Alternative key <c>"db"</c>, read only.</summary>
    [JsonPropertyName("db")]
    public string? DbAlias { set { if (value != null) ProfileRaw = value; } }

    /// <summary>Alternative key <c>"type"</c>, read only.</summary>
    [JsonPropertyName("type")]
    public string? TypeAlias { set { if (!string.IsNullOrWhiteSpace(value)) TypeRaw = value; } }

}
/// <summary>
/// The TARGET end of a sync, the mirror of <see cref="SourceEndpointConfig"/>: its
/// <c>profile|env</c> identity (<see cref="TargetProfile"/>), its type, and the shared fields.
/// </summary>
public sealed class TargetEndpointConfig : EndpointConfig
{
    /// <summary>The target end's <c>profile|env</c> identity (null when blank). A null value keeps
    /// the current identity.</summary>
    [JsonPropertyName("targetprofile")]
    public string? TargetProfile { get => NonEmptyOrNull(ProfileRaw); set => ProfileRaw = value ?? ProfileRaw; }

    /// <summary>The target end's type; a blank value keeps the current type.</summary>
    [JsonPropertyName("targettype")]
    public string? TargetType { get => TypeName; set { if (!string.IsNullOrWhiteSpace(value)) TypeRaw = value; } }

    /// <summary>Legacy single <c>"profile"</c> key, read only.</summary>
    [JsonPropertyName("profile")]
    public string? ProfileAlias { set { if (value != null) ProfileRaw = value; } }

    /// <summary>Alternative key <c>"db"</c>, read only.</summary>
    [JsonPropertyName("db")]
    public string? DbAlias { set { if (value != null) ProfileRaw = value; } }

    /// <summary>Alternative key <c>"type"</c>, read only.</summary>
    [JsonPropertyName("type")]
    public string? TypeAlias { set { if (!string.IsNullOrWhiteSpace(value)) TypeRaw = value; } }

}
