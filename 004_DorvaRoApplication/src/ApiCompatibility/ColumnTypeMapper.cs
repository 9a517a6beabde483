/*
 * Turns a column's schema into a C# type name: the column's category picks the base type, and then
 * the code decides whether to add a nullable marker.
 */
using System.Data.Common;
using DorvaRo.Domain.Entities;

namespace ApiCompatibility;

internal static class ColumnTypeMapper
{
    public static string MapSqlType(ColumnSchema column)
    {
        var baseType = ColumnType.Categorize(column) switch
        {
            TypeCategory.Int16 => "short",
            TypeCategory.Int32 => "int",
            TypeCategory.Int64 => "long",
            TypeCategory.Double => "double",
            TypeCategory.Decimal => "decimal",
            TypeCategory.Boolean => "bool",
            TypeCategory.DateTime or TypeCategory.Date => "DateTime",
            TypeCategory.Time => "TimeSpan",
            TypeCategory.Guid => "Guid",
            TypeCategory.Binary => "byte[]",
            _ => "string"
        };

        // A "?" is added only for nullable, non-key value types; string and byte[] never get it,
        // so a nullable Int32 column gives "int?" while a nullable text column gives "string".
        return !column.IsNullable || column.IsPrimaryKey || baseType == "string" || baseType == "byte[]"
            ? baseType
            : baseType + "?";
    }
}
