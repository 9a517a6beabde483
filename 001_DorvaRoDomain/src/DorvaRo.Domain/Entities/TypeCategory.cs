using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>
/// Semantic category of a column type, independent of the engine.
/// It is what determines formatting, quoting and SQL generation.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TypeCategory>))]
public enum TypeCategory
{
    /// <summary>
    /// Stored by name. Integer, Bool and String are members of their own, distinct from Int32,
    /// Boolean and Text.
    /// </summary>
    Int16,
    Int32,
    Int64,
    Boolean,
    Decimal,
    Double,
    DateTime,
    Date,
    /// <summary>TIME/TIME WITHOUT TIME ZONE: time of day only.</summary>
    Time,
    Guid,
    Text,
    UnboundedText,
    Binary,
    /// <summary>JSON / JSONB: an unbounded document, compared and copied as text.</summary>
    Json,
    Unknown,
    Integer,
    Bool,
    String

}
