using System.Data.Common;
using DorvaRo.Domain.Entities;

namespace ApiCompatibility;

internal static class ColumnTypeMapper
{
    public static string MapSqlType(ColumnSchema column)
    {
        var dataType = (column.DataType ?? "").Trim().ToUpperInvariant();
        var parenIndex = dataType.IndexOf('(');
        if (parenIndex > 0)
            dataType = dataType[..parenIndex].Trim();

        var baseType = dataType switch
        {
            "INT" or "INTEGER" => "INT64",
            "BIGINT" or "LONG" => "INT64",
            "FLOAT" or "DOUBLE" or "DOUBLE PRECISION" => "FLOAT64",
            "DECIMAL" or "NUMERIC" or "NUMBER" or "REAL" => "NUMERIC",
            "BOOLEAN" or "BIT" or "BOOL" => "BOOL",
            "DATE" or "TIMESTAMP" or "TIMESTAMP WITHOUT TIME ZONE" or "TIMESTAMP WITH TIME ZONE" or "TIMESTAMPTZ" or "DATETIME2" => "DATETIME",
            "TIME" => "TIME",
            "BINARY" or "VARBINARY" or "BLOB" or "BYTEA" or "IMAGE" => "BYTES",
            _ => "STRING"
        };

        return !column.IsNullable || column.IsPrimaryKey || baseType == "STRING" || baseType == "BYTES"
            ? baseType
            : baseType + "!";
    }
}
