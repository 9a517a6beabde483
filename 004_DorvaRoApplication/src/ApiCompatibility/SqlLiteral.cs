using System.Globalization;
using DorvaRo.Domain.Entities;

namespace ApiCompatibility;

/// <summary>
/// Renders a CLR value as a SQL literal for the .sql dump. MySQL honours a
/// backslash as an escape character inside string literals, so a literal
/// backslash there must be doubled — unlike SQL Server, Oracle and PostgreSQL,
/// where only the embedded quote needs doubling.
/// </summary>
internal static class SqlLiteral
{
    public static string FormatLiteral(object? value, bool backslashEscapes = false, DatabaseType? target = null)
    {
        if (value is null or DBNull) return "NULL";
        return value switch
        {
            bool b => b ? "TRUE" : "FALSE",
            string s => Quote(s, backslashEscapes),
            char c => Quote(c.ToString(), backslashEscapes),
            // ISO-8601-style format. The default ToString() on a
            // SQL Server datetime2 / ORA_TIMESTAMP value emits a format like
            // "1/1/2024 9:05:00 AM +00:00" that the target server won't
            // parse as a date literal — invariant culture + explicit format
            // gives a portable string every target handles.
            DateTime dt => Quote(dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture), backslashEscapes),
            DateTimeOffset dto => Quote(dto.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture), backslashEscapes),
            TimeSpan ts => Quote(ts.ToString("c", CultureInfo.InvariantCulture), backslashEscapes),
            Guid g => Quote(g.ToString(), backslashEscapes),
            // Hex blob literal: PostgreSQL reads bytea from '\x..', SQLite takes X'..'.
            byte[] bytes => target is DatabaseType.PostgreSql or DatabaseType.TimescaleDb ? "'\\x" + Convert.ToHexString(bytes) + "'"
                : target is DatabaseType.Sqlite ? "X'" + Convert.ToHexString(bytes) + "'"
                : "0x" + Convert.ToHexString(bytes),
            // InvariantCulture so the decimal separator is always '.', even
            // on a comma-decimal locale.
            byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal
                => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "NULL",
            _ => Quote(value.ToString() ?? string.Empty, backslashEscapes),
        };
    }

    private static string Quote(string s, bool backslashEscapes) =>
        "'" + (backslashEscapes ? s.Replace("\\", "\\\\") : s).Replace("'", "''") + "'";
}
