using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>The sample/argument/result model layout. JsonObject and JsonArray (also CSV and XML) lay the
/// record out side by side; shape the record into its wrapper inside the code.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ModelFormat>))]
public enum ModelFormat
{
    /// <summary>
    /// Stored by name; JsonObject is zero, the default of an unset layout.
    /// </summary>
    JsonObject,
    JsonArray,
    Csv,
    Xml
}
