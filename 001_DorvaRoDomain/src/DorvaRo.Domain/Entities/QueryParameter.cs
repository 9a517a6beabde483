using System.Globalization;
using DorvaRo.Localization;

namespace DorvaRo.Domain.Entities;

/// <summary>
/// A named query parameter, declared in a <c>.sql</c> file's leading comment header and
/// bound to the driver instead of being interpolated into the SQL.
/// </summary>
/// <param name="Name">The identifier, without the leading <c>:</c>.</param>
/// <param name="Type">How the value is parsed and bound.</param>
/// <param name="Value">The value, as text. Null means unset.</param>
public sealed record QueryParameter(string Name, QueryParamType Type, string? Value)
{
    /// <summary>
    /// Converts the value to the .NET type the driver binds.
    /// </summary>
    /// <remarks>
    /// Returns <see langword="null"/> when the value is unset. A value that is set but does not
    /// parse as its declared <see cref="Type"/> throws <see cref="FormatException"/> with a
    /// user-facing message.
    /// </remarks>
    public object? ToValue()
    {
        // Unset returns null before parsing, so only a set value can reach the FormatException
        // below.
        if (Value is null) return null;
        // Every type except Text parses this trimmed copy; for example " 42 " as Integer becomes
        // 42 as a long.
        var raw = Value.Trim();
        // Invariant culture keeps parsing independent of the machine's locale: Decimal reads
        // "1,234.5" as 1234.5.
        var culture = CultureInfo.InvariantCulture;

        // Each failed parse, and any type not listed, yields null here. Text keeps Value as
        // written, spaces included.
        object? parsed = Type switch
        {
            QueryParamType.Text => Value,
            QueryParamType.Integer => long.TryParse(raw, NumberStyles.Integer, culture, out var i) ? i : null,
            QueryParamType.Decimal => decimal.TryParse(raw, NumberStyles.Number, culture, out var d) ? d : null,
            QueryParamType.Date => DateTime.TryParseExact(raw, "yyyy-MM-dd",
                                                          culture, DateTimeStyles.None, out var date) ? date : null,
            QueryParamType.DateTime => DateTime.TryParseExact(raw,
                                                              new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd'T'HH:mm" },
                                                              culture, DateTimeStyles.None, out var dt) ? dt : null,
            QueryParamType.Boolean => raw.ToLowerInvariant() switch
            {
                "1" or "true" => true,
                "0" or "false" => false,
                _ => null,
            },
            _ => null,
        };

        // Value is non-null at this point, so null means it did not parse; the message quotes the
        // untrimmed value.
        return parsed ?? throw new FormatException(L.T("query.param.invalid", Name, TypeName(Type), Value));
    }

    /// <summary>The name a header uses for a type, lower case.</summary>
    public static string TypeName(QueryParamType type) => type switch
    {
        QueryParamType.Integer => "int",
        QueryParamType.Decimal => "decimal",
        QueryParamType.Date => "date",
        QueryParamType.DateTime => "datetime",
        QueryParamType.Boolean => "bool",
        _ => "text",
    };

    /// <summary>Parses a header type name, or <see langword="null"/> when unknown.</summary>
    public static QueryParamType? ParseType(string name) => name.ToLowerInvariant() switch
    {
        "text" or "string" => QueryParamType.Text,
        "int" or "integer" => QueryParamType.Integer,
        "decimal" or "number" => QueryParamType.Decimal,
        "date" => QueryParamType.Date,
        "datetime" or "timestamp" => QueryParamType.DateTime,
        "bool" or "boolean" => QueryParamType.Boolean,
        _ => null,
    };
}
