using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>Which trial or paid license the signed token represents.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<LicenseEdition>))]
public enum LicenseEdition
{
    /// <summary>
    /// Trial is the zero value, so an unset edition reads as Trial.
    /// </summary>
    Trial,
    Full
}
