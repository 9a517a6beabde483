/*
 * Converts source column type names into a fixed set of target SQL type declarations, and turns
 * raw schema, table and column names into ASCII identifiers. SqlTypeMapper reduces a column's
 * DataType to an upper-case base name and picks a declaration from that name, MaxLength and
 * NumericScale. IdentifierNaming splits dotted names and strips bracket, quote and backtick
 * wrappers, then sanitizes each part. It also gives columns names that stay unique without regard
 * to case. Both classes are static and keep no state between calls.
 */
using System.Globalization;
using DorvaRo.Domain.Entities;

namespace ApiCompatibility;

internal static class SqlTypeMapper
{
    /// <summary>
    /// MaxLength counts as a real bound only in the range 1 to 32000; any other value falls back to
    /// an unbounded text or blob type.
    /// </summary>
    private const int MaxStringLength = 32_000;

    public static bool IsBooleanDatabaseType(DatabaseType type) =>
        type is DatabaseType.MariaDb or DatabaseType.MySql or DatabaseType.Firebird;

    /// <summary>
    /// Trims, upper-cases and cuts at the first '(', so " varchar(255) " becomes "VARCHAR", while
    /// "DOUBLE PRECISION" keeps its inner space; a '(' at index 0 leaves the string whole.
    /// </summary>
    private static string NormalizedType(ColumnSchema column)
    {
        var type = (column.DataType ?? string.Empty).Trim().ToUpperInvariant();
        var parenIdx = type.IndexOf('(');
        return parenIdx > 0 ? type[..parenIdx].Trim() : type;
    }

    public static bool IsPlainSqlType(ColumnSchema column)
    {
        return NormalizedType(column) switch
        {
            "TINYINT" or "SMALLINT" or "MEDIUMINT" or "INT" or "INT2" or "INT4" or "INT8"
                or "BIGINT" or "INTEGER" or "SERIAL" or "BIGSERIAL" or "INT32" or "INT64" => true,
            _ => false
        };
    }

    public static bool IsTypeWithPrefix(ColumnSchema column, bool preferCompactText = false)
    {
        return BuildSqlTypeDeclaration(column, preferCompactText).StartsWith("SQL_", StringComparison.Ordinal);
    }

    public static string BuildSqlTypeDeclaration(ColumnSchema column, bool preferCompactText = false)
    {
        // Null when MaxLength is missing, zero or less, or above the limit: 40000 gives null, 255
        // gives 255.
        var effectiveMaxLength = column.MaxLength is > 0 and <= MaxStringLength ? column.MaxLength : null;
        var type = NormalizedType(column);

        // Decimals always get precision 38: NumericScale 2 gives DECIMAL(38,2), and no scale gives
        // DECIMAL(38,10). For VARCHAR with MaxLength 100 the result is VARCHAR(100). With
        // MaxLength 40000 it is LONGTEXT, because a length exists but is too large; with no
        // MaxLength at all it is TEXT. Unknown types use the same VARCHAR(n) or TEXT rule.
        return type switch
        {
            "TINYINT" => "TINYINT",
            "SMALLINT" or "INT2" => "SMALLINT",
            "INT" or "INTEGER" or "INT4" or "MEDIUMINT" or "SERIAL" or "INT32" => "INT",
            "BIGINT" or "INT8" or "LONG" or "BIGSERIAL" or "INT64" => "BIGINT",
            "BOOL" or "BOOLEAN" or "BIT" => "BOOLEAN",
            "DECIMAL" or "NUMERIC" or "NUMBER" or "DEC"
                => column.NumericScale is { } scale and >= 0
                    ? "DECIMAL(38," + scale.ToString(CultureInfo.InvariantCulture) + ")"
                    : "DECIMAL(38,10)",
            "MONEY" or "SMALLMONEY" => "DECIMAL(19,4)",
            "FLOAT" or "DOUBLE" or "REAL" or "FLOAT4" or "FLOAT8" or "BINARY_FLOAT" or "BINARY_DOUBLE"
                or "DOUBLE PRECISION" => "DOUBLE",
            "DATE" => "DATE",
            "TIME" or "TIMETZ" or "TIME WITH TIME ZONE" or "TIME WITHOUT TIME ZONE" => "TIME",
            "DATETIME" or "TIMESTAMP" or "DATETIME2" or "SMALLDATETIME" or "TIMESTAMPTZ" or "DATETIMEOFFSET"
                or "TIMESTAMP WITH TIME ZONE" or "TIMESTAMP WITHOUT TIME ZONE" => "DATETIME",
            "UUID" or "GUID" or "UNIQUEIDENTIFIER" => "CHAR(36)",
            "BINARY" or "VARBINARY" or "RAW"
                => effectiveMaxLength is { } binaryLen
                    ? "VARBINARY(" + binaryLen.ToString(CultureInfo.InvariantCulture) + ")"
                    : "LONGBLOB",
            "BLOB" or "TINYBLOB" or "MEDIUMBLOB" or "LONGBLOB" or "LONG RAW" or "BYTEA" or "IMAGE"
                or "LONGVARBINARY" => "LONGBLOB",
            "TEXT" => preferCompactText ? "TEXT" : "LONGTEXT",
            "CLOB" or "NCLOB" or "NTEXT" or "MEDIUMTEXT" or "LONGTEXT" or "JSON" or "JSONB" or "XML"
                or "LONGVARCHAR" => "LONGTEXT",
            "CHAR" or "NCHAR" or "VARCHAR" or "NVARCHAR" or "TINYTEXT" or "SYSNAME" or "VARCHAR2"
                or "NVARCHAR2" or "CHARACTER" or "CHARACTER VARYING" or "BPCHAR" or "STRING"
                => effectiveMaxLength is { } len
                    ? "VARCHAR(" + len.ToString(CultureInfo.InvariantCulture) + ")"
                    : column.MaxLength.HasValue ? "LONGTEXT" : "TEXT",
            _ => effectiveMaxLength is { } fallbackLen
                ? "VARCHAR(" + fallbackLen.ToString(CultureInfo.InvariantCulture) + ")"
                : "TEXT"
        };
    }
}

internal static class IdentifierNaming
{
    /// <summary>
    /// "[dbo].[Orders]" yields the parts dbo and Orders. Schema parts keep only ASCII letters and
    /// digits and are joined with "_", so "db.dbo.t" gives schema "db_dbo". A name with no
    /// qualifier gets schema "public".
    /// </summary>
    public static (string? Schema, string TableName, string? OriginalTableName) SplitQualifiedName(string materialized)
    {
        var parts = (materialized ?? string.Empty)
            .Split('.', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim())
            .Select(p => p.Trim('[', ']', '"', '`'))
            .Where(p => p.Length > 0)
            .ToArray();

        var tableName = parts.Length > 0 ? parts[^1] : string.Empty;
        var tableNameSafe = Sanitize(IdentifierFormatter.ToPascalCase(tableName), "DorvaRo_Table");
        var schemaParts = parts.Length > 1
            ? parts.AsSpan(0, parts.Length - 1).ToArray().Select(p => Sanitize(KeepAsciiLettersAndDigits(p), "DorvaRo_")).ToArray()
            : new[] { "public" };
        // The raw table name comes back only if it is already a valid identifier and differs from
        // the sanitized name; otherwise this is null.
        var foundOriginal = IsValidIdentifier(tableName) && !tableName.Equals(tableNameSafe, StringComparison.Ordinal)
            ? tableName
            : null;

        return (string.Join("_", schemaParts), tableNameSafe, foundOriginal);
    }

    public static Dictionary<ColumnSchema, string> AssignUniqueColumnNames(IReadOnlyList<ColumnSchema> selected)
    {
        // Case-insensitive, so a later column whose sanitized name equals an earlier one apart
        // from case gets the suffix 2, then 3, and so on.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The same column instance listed twice is stored under the name from its last pass, while
        // its first name stays reserved in used.
        var sanitized = new Dictionary<ColumnSchema, string>(); // ColumnSchema compares by reference

        foreach (var column in selected)
        {
            var candidate = Sanitize(IdentifierFormatter.ToPascalCase(column.ColumnName), "DorvaRo_Col");
            var name = candidate;
            var idx = 2;
            while (!used.Add(name))
            {
                name = candidate + idx.ToString(CultureInfo.InvariantCulture);
                idx++;
            }

            sanitized[column] = name;
        }

        return sanitized;
    }

    /// <summary>
    /// Returns the first free name from DorvaRo_Col, DorvaRo_Col2, DorvaRo_Col3 and so on, compared
    /// without regard to case; existing {"dorvaro_col"} yields "DorvaRo_Col2".
    /// </summary>
    public static string CreateUniqueName(IEnumerable<string> existing)
    {
        var used = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        var candidate = "DorvaRo_Col";
        var idx = 2;
        while (used.Contains(candidate))
        {
            candidate = "DorvaRo_Col" + idx.ToString(CultureInfo.InvariantCulture);
            idx++;
        }

        return candidate;
    }

    /// <summary>
    /// Same search as CreateUniqueName, checked against the raw ColumnName values rather than
    /// sanitized names.
    /// </summary>
    public static string CreateUniqueColumnName(IReadOnlyList<ColumnSchema> metadataColumns)
    {
        var used = new HashSet<string>(metadataColumns.Select(c => c.ColumnName), StringComparer.OrdinalIgnoreCase);
        var candidate = "DorvaRo_Col";
        var idx = 2;
        while (used.Contains(candidate))
        {
            candidate = "DorvaRo_Col" + idx.ToString(CultureInfo.InvariantCulture);
            idx++;
        }

        return candidate;
    }

    /// <summary>
    /// The first character must be an ASCII letter or '_', and the rest letters, digits or '_':
    /// "_id" passes, "2x" and "a-b" fail.
    /// </summary>
    public static bool IsValidIdentifier(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        if (!char.IsAsciiLetter(value[0]) && value[0] != '_')
        {
            return false;
        }

        return value.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
    }

    private static string KeepAsciiLettersAndDigits(string raw)
    {
        return new string(raw
            .Where(c => char.IsAsciiLetterOrDigit(c))
            .ToArray());
    }

    /// <summary>
    /// Underscores are removed along with every other non-alphanumeric character. An empty result
    /// becomes the fallback, and a leading digit gets the fallback as a prefix: "3d" with
    /// "DorvaRo_Col" becomes "DorvaRo_Col3d".
    /// </summary>
    private static string Sanitize(string raw, string fallback)
    {
        var value = KeepAsciiLettersAndDigits(raw);
        if (value.Length == 0)
        {
            return fallback;
        }

        if (!char.IsAsciiLetter(value[0]))
        {
            return fallback + value;
        }

        return value;
    }
}
