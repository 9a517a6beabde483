using System.Text.RegularExpressions;
using DorvaRo.Domain.Entities;

namespace ApiCompatibility;

/// <summary>
/// Maps a column's SQL type to the Rust type of the generated struct field and data-access code:
/// integers to i16/i32/i64, booleans to bool, decimal and floating types to f64, binary types to Vec&lt;u8&gt;,
/// everything else (text, dates, times, GUIDs, JSON) to String; nullable columns become Option&lt;T&gt;.
/// </summary>
internal static class ColumnTypeMapper2
{
    private const string OptionPrefix = "Option<";

    private static readonly Regex ParenthesesRegex = new(@"\s*\([^)]*\)");
    private static readonly Regex WhitespaceRegex = new(@"\s+");

    public static string MapColumnType(ColumnSchema column)
    {
        var type = ColumnType.Categorize(column) switch
        {
            TypeCategory.Int16 => "i16",
            TypeCategory.Int32 => "i32",
            TypeCategory.Int64 => "i64",
            TypeCategory.Boolean => "bool",
            TypeCategory.Decimal or TypeCategory.Double => "f64",
            TypeCategory.Binary => "Vec<u8>",
            _ => "String",
        };
        return column.IsNullable ? OptionPrefix + type + ">" : type;
    }

    /// <summary>The T of an <c>Option&lt;T&gt;</c>; any other type name unchanged.</summary>
    public static string RemoveNullableWrapper(string typeName)
    {
        return typeName.StartsWith(OptionPrefix, StringComparison.Ordinal) && typeName.EndsWith(">", StringComparison.Ordinal)
            ? typeName.Substring(OptionPrefix.Length, typeName.Length - OptionPrefix.Length - 1)
            : typeName;
    }

    /// <summary>The type name upper-cased, without length/precision arguments and with single spaces:
    /// <c>timestamp(6) with time zone</c> becomes <c>TIMESTAMP WITH TIME ZONE</c>.</summary>
    public static string NormalizeDataType(string? dataType)
    {
        var type = ParenthesesRegex.Replace(dataType ?? string.Empty, " ");
        return WhitespaceRegex.Replace(type, " ").Trim().ToUpperInvariant();
    }

    /// <summary>True for integer, decimal and floating-point types.</summary>
    public static bool IsNumericDataType(string? dataType)
    {
        return ColumnType.Categorize(dataType) is TypeCategory.Int16 or TypeCategory.Int32 or TypeCategory.Int64
            or TypeCategory.Decimal or TypeCategory.Double;
    }
}
