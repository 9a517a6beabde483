using ApiCompatibility;

namespace DorvaRo.Application.Services.SqlAssist;

/// <summary>
/// Lays a SELECT out in the canonical layout.
/// </summary>
public static class SqlFormatter
{
    /// <summary>
    /// Formats one SELECT.
    /// </summary>
    /// <param name="sql">The text to look at.</param>
    public static string Format(string sql)
        => SqlPrettyPrinter.Format(sql);
}
