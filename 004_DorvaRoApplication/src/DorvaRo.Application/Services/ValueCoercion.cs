/*
 * Turns a source value into what a destination column's category expects. ForDestination
 * categorizes the native type through ColumnType and dispatches to per-type helpers, which pass
 * values already of the target type, parse strings leniently and convert other values with
 * Convert. Numeric dates and times go through DateTimeFromNumber, which tries a compact yyyymmdd
 * integer before reading a Unix offset whose unit is chosen by its magnitude. The helpers throw on
 * unreadable input, and ForDestination catches the expected exception kinds and returns the
 * original value.
 */
using System.Globalization;

using DorvaRo.Domain.Entities;

using Resources;

namespace DorvaRo.Application.Services;

/// <summary>
/// Converts source values to what a destination column of a given native type accepts.
/// </summary>
public static partial class ValueCoercion
{
    /// <summary>
    /// Every parse and format call uses this, so results do not change with the thread's current
    /// culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Whether the native type holds dates, times or both.</summary>
    public static bool IsTemporalType(string nativeType)
    {
        TypeCategory category = ColumnType.Categorize(nativeType);
        return category is TypeCategory.Date or TypeCategory.DateTime or TypeCategory.Time;
    }

    /// <summary>The category values are coerced to for the native type, or null when they pass as they are.</summary>
    public static TypeCategory? CoercionCategory(string nativeType)
    {
        TypeCategory category = ColumnType.Categorize(nativeType);
        // This relies on the enum's declared order: categories at or before UnboundedText are
        // coerced, and any later category yields null.
        return category <= TypeCategory.UnboundedText ? category : null;
    }

    /// <summary>Converts <paramref name="value"/> for a destination column of the given native type.</summary>
    public static object ForDestination(object value, string destNativeType)
        => ForDestination(value, ColumnType.Categorize(destNativeType));

    /// <summary>
    /// Converts <paramref name="value"/> for a destination column of <paramref name="category"/>. Blank text
    /// becomes null outside text columns; a value that cannot be read as the category's type, or of a
    /// category that needs no conversion, passes as it is, so the database reports it.
    /// </summary>
    public static object? ForDestination(object? value, TypeCategory category)
    {
        if (value is null or DBNull)
            return value;
        // Whitespace-only text, such as "  " bound for an Int32 column, becomes null, while text
        // columns keep it.
        if (value is string blank && blank.Trim().Length == 0 && category is not (TypeCategory.Text or TypeCategory.UnboundedText))
            return null;
        try
        {
            // Each arm converts, returns the input unchanged, or throws. For Int16, "40000" reads
            // as 40000, the checked cast overflows, and the catch below hands back the string.
            return category switch
            {
                TypeCategory.Boolean => ToBoolean(value) ?? value,
                TypeCategory.Int16 => checked((short)ToInt64(value)),
                TypeCategory.Int32 => checked((int)ToInt64(value)),
                TypeCategory.Int64 => ToInt64(value),
                TypeCategory.Decimal => ToDecimal(value),
                TypeCategory.Double => ToDouble(value),
                TypeCategory.DateTime => ToDateTime(value),
                TypeCategory.Date => ToDateTime(value) is DateTime date ? date.Date : value,
                TypeCategory.Time => ToTime(value),
                TypeCategory.Guid => value switch
                {
                    string text => Guid.Parse(text.Trim()),
                    byte[] { Length: 16 } bytes => new Guid(bytes),
                    _ => value
                },
                TypeCategory.Text or TypeCategory.UnboundedText => value switch
                {
                    string or byte[] => value,
                    bool flag => flag ? "true" : "false",
                    DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Inv),
                    TimeSpan time => time.ToString("c", Inv),
                    IFormattable formattable => formattable.ToString(null, Inv),
                    _ => value.ToString()
                },
                _ => value
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            // The filter also covers ArgumentOutOfRangeException from the Unix-time conversions,
            // because it derives from ArgumentException; any other exception type propagates.
            return value;
        }
    }

    /// <summary>
    /// This returns null for unreadable input, which the Boolean arm turns back into the original
    /// value. Any non-zero number counts as true, so 0.5 gives true.
    /// </summary>
    private static object? ToBoolean(object value) => value switch
    {
        bool flag => flag,
        string text => ParseBoolean(text),
        char character => ParseBoolean(character.ToString()),
        sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToInt64(value, Inv) != 0L,
        float or double or decimal => Convert.ToDecimal(value, Inv) != decimal.Zero,
        _ => null
    };

    private static object? ParseBoolean(string text)
    {
        // Case-folding lets "y" and "Y" match alike, and an unmatched word yields null rather than
        // an exception.
        string normalized = text.Trim().ToUpperInvariant();
        if (normalized.Length == 0)
            return null;
        if (normalized is "1" or "J" or "S" or "T" or "Y"
            || normalized == LocalizedStrings.Ep() || normalized == LocalizedStrings.EQ()
            || normalized == LocalizedStrings.Eq() || normalized == LocalizedStrings.ER()
            || normalized == LocalizedStrings.ES() || normalized == LocalizedStrings.Es()
            || normalized == LocalizedStrings.Ca())
            return true;
        if (normalized is "0" or "F" or "N"
            || normalized == LocalizedStrings.CA() || normalized == LocalizedStrings.Er()
            || normalized == LocalizedStrings.ET() || normalized == LocalizedStrings.Et()
            || normalized == LocalizedStrings.EU() || normalized == LocalizedStrings.Eu())
            return false;
        return null;
    }

    /// <summary>
    /// Non-string numbers round away from zero through decimal, so 2.5 gives 3 and -2.5 gives -3.
    /// </summary>
    private static long ToInt64(object value) => value switch
    {
        bool flag => flag ? 1 : 0,
        string text => ParseInt64(text),
        _ => Convert.ToInt64(Math.Round(Convert.ToDecimal(value, Inv), MidpointRounding.AwayFromZero), Inv)
    };

    private static long ParseInt64(string text)
    {
        text = text.Trim();
        // Plain integers take this path; "12.5" fails here, goes through ParseDecimal and rounds
        // to 13.
        if (long.TryParse(text, NumberStyles.Integer, Inv, out long parsed))
            return parsed;
        return Convert.ToInt64(Math.Round(ParseDecimal(text), MidpointRounding.AwayFromZero), Inv);
    }

    private static object ToDecimal(object value) => value switch
    {
        decimal => value,
        bool flag => flag ? decimal.One : decimal.Zero,
        string text => ParseDecimal(text),
        _ => Convert.ToDecimal(value, Inv)
    };

    /// <summary>
    /// Strings go through ParseDecimal first, so they get its separator handling but are limited to
    /// decimal's range and precision.
    /// </summary>
    private static object ToDouble(object value) => value switch
    {
        double => value,
        bool flag => flag ? 1d : 0d,
        string text => (double)ParseDecimal(text),
        _ => Convert.ToDouble(value, Inv)
    };

    private static decimal ParseDecimal(string text)
    {
        text = text.Trim();
        // NumberStyles.Float allows no group separators, so "1,234" fails here and is handled
        // below.
        if (decimal.TryParse(text, NumberStyles.Float, Inv, out decimal parsed))
            return parsed;
        int lastComma = text.LastIndexOf(',');
        int lastDot = text.LastIndexOf('.');
        string? normalized = null;
        if (lastComma >= 0 && lastDot >= 0)
        {
            // When both marks are present, the later one is treated as the decimal mark. If the
            // comma comes later, the text gets a LocalizedStrings replacement and its commas then
            // become dots; otherwise only a replacement is applied.
            normalized = lastComma > lastDot
                ? text.Replace(LocalizedStrings.EV(), LocalizedStrings.h()).Replace(',', '.')
                : text.Replace(LocalizedStrings.CV(), LocalizedStrings.h());
        }
        else if (lastComma >= 0)
        {
            // A single comma is read as the decimal mark, so "1,234" becomes "1.234" and parses as
            // 1.234. Several commas get a LocalizedStrings replacement instead.
            normalized = text.IndexOf(',') == lastComma
                ? text.Replace(',', '.')
                : text.Replace(LocalizedStrings.CV(), LocalizedStrings.h());
        }
        else if (lastDot >= 0 && text.IndexOf('.') != lastDot)
        {
            normalized = text.Replace(LocalizedStrings.EV(), LocalizedStrings.h());
        }
        if (normalized != null && decimal.TryParse(normalized, NumberStyles.Float, Inv, out decimal reparsed))
            return reparsed;
        // This is the last resort, with the broadest style. It throws FormatException or
        // OverflowException for text nothing above could read, and ForDestination catches either.
        return decimal.Parse(text, NumberStyles.Any, Inv);
    }

    /// <summary>
    /// A DateTimeOffset passes unchanged, so in a Date column it fails the DateTime test and is not
    /// cut down to its date.
    /// </summary>
    private static object ToDateTime(object value) => value switch
    {
        DateTime or DateTimeOffset => value,
        string text => ParseDateTime(text),
        _ => DateTimeFromNumber(Convert.ToInt64(Math.Round(Convert.ToDecimal(value, Inv), MidpointRounding.AwayFromZero), Inv))
    };

    private static object ToTime(object value) => value switch
    {
        TimeSpan => value,
        DateTime dateTime => dateTime.TimeOfDay,
        DateTimeOffset dateTimeOffset => dateTimeOffset.TimeOfDay,
        string text => ParseTime(text),
        _ => TimeFromNumber(Convert.ToInt64(Math.Round(Convert.ToDecimal(value, Inv), MidpointRounding.AwayFromZero), Inv))
    };

    private static TimeSpan ParseTime(string text)
    {
        text = text.Trim();
        // TimeSpan is tried first, so "12:30" is read as a duration. Full date-time text then
        // yields its time of day, and a bare integer is scaled by TimeFromNumber.
        if (TimeSpan.TryParse(text, Inv, out TimeSpan time))
            return time;
        if (DateTime.TryParse(text, Inv, DateTimeStyles.RoundtripKind, out DateTime dateTime))
            return dateTime.TimeOfDay;
        if (long.TryParse(text, NumberStyles.Integer, Inv, out long number))
            return TimeFromNumber(number);
        return TimeSpan.Parse(text, Inv);
    }

    private static TimeSpan TimeFromNumber(long number)
    {
        // Magnitude picks the unit. Below 86400 the value is seconds, so 3600 is one hour; below
        // 86,400,000 it is milliseconds, so 3,600,000 is also one hour. Larger values are read as
        // an instant, and only its time of day is kept.
        long magnitude = Math.Abs(number);
        if (magnitude < 86400L)
            return TimeSpan.FromSeconds(number);
        if (magnitude < 86400000L)
            return TimeSpan.FromMilliseconds(number);
        return DateTimeFromNumber(number).TimeOfDay;
    }

    private static DateTime ParseDateTime(string text)
    {
        text = text.Trim();
        // RoundtripKind keeps the Kind signalled by a trailing Z or an offset instead of
        // converting to local time.
        if (DateTime.TryParse(text, Inv, DateTimeStyles.RoundtripKind, out DateTime dateTime))
            return dateTime;
        if (long.TryParse(text, NumberStyles.Integer, Inv, out long number))
            return DateTimeFromNumber(number);
        return DateTime.Parse(text, Inv);
    }

    private static DateTime DateTimeFromNumber(long number)
    {
        // The compact check comes first, so an eight-digit value between 19000101 and 21001231
        // with a valid month and day is read as a calendar date, never as Unix seconds.
        if (TryParseCompactDate(number, out DateTime compact))
            return compact;
        long magnitude = Math.Abs(number);
        // The thresholds step by factors of 1000. Under 1e11 the value is seconds, under 1e14
        // milliseconds, and under 1e17 microseconds divided down to milliseconds. Anything larger
        // is nanoseconds, divided by 100 into 100-nanosecond ticks since the Unix epoch in UTC.
        if (magnitude < 100000000000L)
            return DateTimeOffset.FromUnixTimeSeconds(number).UtcDateTime;
        if (magnitude < 100000000000000L)
            return DateTimeOffset.FromUnixTimeMilliseconds(number).UtcDateTime;
        if (magnitude < 100000000000000000L)
            return DateTimeOffset.FromUnixTimeMilliseconds(number / 1000L).UtcDateTime;
        return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(number / 100L);
    }

    private static bool TryParseCompactDate(long number, out DateTime date)
    {
        date = default;
        if (number < 19000101L || number > 21001231L)
            return false;
        // The year is number / 10000, and month and day come from the last four digits.
        int year = (int)(number / 10000L);
        int monthDay = (int)(number % 10000L);
        int month = monthDay / 100;
        int day = monthDay % 100;
        // This cheaply rejects month 13 or day 0. Day 31 in a 30-day month passes here, but the
        // constructor throws ArgumentOutOfRangeException, which becomes false.
        if (month < 1 || month > 12 || day < 1 || day > 31)
            return false;
        try
        {
            date = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Unspecified);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }
}
