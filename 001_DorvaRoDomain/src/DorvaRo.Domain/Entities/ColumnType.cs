namespace DorvaRo.Domain.Entities;

/// <summary>Turns an engine's native type name into its <see cref="TypeCategory"/>, the engine-independent
/// category that formatting, quoting, comparison and SQL generation go by.</summary>
public static class ColumnType
{
    public static TypeCategory Categorize(ColumnSchema column)
    {
        var category = Categorize(string.IsNullOrWhiteSpace(column.DeclaredType) ? column.DataType : column.DeclaredType);
        // SQLite's INTEGER is a 64-bit value.
        return category == TypeCategory.Int32 && column.Engine == DatabaseType.Sqlite ? TypeCategory.Int64 : category;
    }

    public static TypeCategory Categorize(string? nativeType)
    {
        if (string.IsNullOrWhiteSpace(nativeType)) return TypeCategory.Unknown;
        var type = nativeType!.Trim().ToLowerInvariant();
        var unbounded = type.Contains("(max)");
        var paren = type.IndexOf('(');
        if (paren >= 0) type = (type[..paren] + type[(type.IndexOf(')', paren) is var close and >= 0 ? close + 1 : type.Length)..]).Trim();
        type = type.Replace(" unsigned", "").Replace(" zerofill", "").Trim();
        if (type.EndsWith("[]", StringComparison.Ordinal)) return TypeCategory.Json;
        return type switch
        {
            "tinyint" or "smallint" or "int2" or "smallserial" or "year" => TypeCategory.Int16,
            "int" or "integer" or "int4" or "mediumint" or "serial" or "serial4" => TypeCategory.Int32,
            "bigint" or "int8" or "bigserial" or "serial8" or "counter" => TypeCategory.Int64,
            "bit" or "bool" or "boolean" => TypeCategory.Boolean,
            "decimal" or "numeric" or "dec" or "number" or "money" or "smallmoney" => TypeCategory.Decimal,
            "float" or "float4" or "float8" or "real" or "double" or "double precision" or "binary_float" or "binary_double" => TypeCategory.Double,
            "datetime" or "datetime2" or "smalldatetime" or "datetimeoffset" or "timestamp" or "timestamptz"
                or "timestamp with time zone" or "timestamp without time zone" or "timestamp with local time zone" => TypeCategory.DateTime,
            "date" => TypeCategory.Date,
            "time" or "timetz" or "time with time zone" or "time without time zone" => TypeCategory.Time,
            "uuid" or "uniqueidentifier" or "guid" => TypeCategory.Guid,
            "json" or "jsonb" => TypeCategory.Json,
            "binary" or "varbinary" or "blob" or "bytea" or "image" or "tinyblob" or "mediumblob" or "longblob"
                or "raw" or "long raw" or "blob sub_type binary" or "blob sub_type 0" => TypeCategory.Binary,
            "text" or "ntext" or "tinytext" or "mediumtext" or "longtext" or "clob" or "nclob" or "long" or "xml"
                or "long varchar" or "longvarchar" or "blob sub_type text" or "blob sub_type 1" => TypeCategory.UnboundedText,
            "char" or "nchar" or "varchar" or "nvarchar" or "varchar2" or "nvarchar2" or "character" or "character varying"
                or "bpchar" or "citext" or "name" or "string" or "enum" or "set" or "sysname" =>
                unbounded ? TypeCategory.UnboundedText : TypeCategory.Text,
            _ => TypeCategory.Unknown
        };
    }
}
