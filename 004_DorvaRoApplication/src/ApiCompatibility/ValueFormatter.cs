namespace ApiCompatibility;

using System.Globalization;

/// <summary>
/// Writes values in a log or a SQL parameter dump the same way in every culture.
/// </summary>
internal static class ValueFormatter
{
    /// <summary>
    /// Renders <paramref name="value"/> as an operator reads it next to the database. The output is
    /// <b>culture-invariant</b>: a <c>,</c> in a values list is an argument separator, and a decimal
    /// comma would look the same. <see langword="null"/> and <see cref="DBNull"/> give
    /// <see langword="null"/>.
    /// </summary>
    public static string? ToInvariantString(object? value)
    {
        if (value is null or DBNull) return null;
        return value switch
        {
            string s          => s,
            bool b            => b ? "true" : "false",
            DateTime d        => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH\\:mm\\:ss.FFF", CultureInfo.InvariantCulture),
            DateTimeOffset dt => dt.ToString("yyyy-MM-dd HH\\:mm\\:ss.FFF zzz", CultureInfo.InvariantCulture),
            DateOnly d        => d.ToDateTime(default).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            TimeOnly t        => new DateTime(t.Ticks).ToString("HH\\:mm\\:ss.FFF", CultureInfo.InvariantCulture),
            TimeSpan ts       => ts.ToString("c", CultureInfo.InvariantCulture),
            byte[] bytes      => Convert.ToBase64String(bytes),
            Guid g            => g.ToString("D"),
            IFormattable f    => f.ToString(null, CultureInfo.InvariantCulture),
            _                 => value.ToString()
        };
    }
}
