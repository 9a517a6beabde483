using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>What a saved pipeline does.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<RunKind>))]
public enum RunKind
{
    /// <summary>
    /// Stored by name; Sync is zero, the default of an unset pipeline kind.
    /// </summary>
    Sync,
    Export,
    Compare,
    CliJob,
    Integration
}
