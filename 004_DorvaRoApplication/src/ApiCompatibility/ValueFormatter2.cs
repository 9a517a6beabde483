using System;
using System.Globalization;
using Strings = Resources.LocalizedStrings;

namespace ApiCompatibility;

internal static class ValueFormatter2
{
    /// <summary>
    /// Returns the human-readable string form of a cell value for Text/XML output.
    /// Returns null for null and database NULLs.
    /// </summary>
    public static string? FormatValue(object? v)
    {
        switch (v)
        {
            case null or DBNull: return null;
            case string s: return s;
            case bool b: return b ? Strings.Cb() : Strings.CB();
            // DateTime and DateTimeOffset implement IFormattable, so these cases must stay above
            // the IFormattable case to keep their fixed format.
            case DateTime dt: return dt.ToString(Strings.Ux(), CultureInfo.InvariantCulture);
            case DateTimeOffset dto: return dto.ToString(Strings.Ux(), CultureInfo.InvariantCulture);

            case byte[] bytes: return Convert.ToBase64String(bytes);
            // Invariant culture keeps output independent of the thread culture, so 1.5 never
            // becomes 1,5.
            case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
            default: return v.ToString();
        }
    }
}
