using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>The input type of a query parameter. This is an input type, not a SQL type: on a filter it picks
/// how the operands are read and which operators apply.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<QueryParamType>))]
public enum QueryParamType
{
    /// <summary>
    /// Stored by name; Text is zero, so an unset parameter type is Text.
    /// </summary>
    Text,
    Integer,
    Decimal,
    Date,
    DateTime,
    Boolean
}
