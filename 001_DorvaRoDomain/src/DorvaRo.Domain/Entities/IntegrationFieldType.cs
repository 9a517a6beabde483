using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>How a captured JSON value is typed when it is written as a result column.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<IntegrationFieldType>))]
public enum IntegrationFieldType
{
    /// <summary>
    /// String is first, so default(IntegrationFieldType) types a captured value as String.
    /// </summary>
    String,
    Integer,
    Decimal,
    Boolean,
    DateTime,
}
