// Stand-in for the DataStax Cassandra C# driver (namespace Cassandra), which no package registry
// serves for .NET Framework 4.8. Written from DorvaRo's calls (CassandraProvider.ToCql); no
// Cassandra node runs here. LocalDate and LocalTime are the values bound to CQL date and time.

using System.Globalization;

namespace Cassandra;

/// <summary>A CQL <c>date</c>: a calendar day without time zone.</summary>
public sealed class LocalDate : IEquatable<LocalDate>
{
    public LocalDate(int year, int month, int day)
    {
        if (month is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(month));
        var leap = year % 4 == 0 && (year % 100 != 0 || year % 400 == 0);
        var days = month == 2 ? (leap ? 29 : 28) : month is 4 or 6 or 9 or 11 ? 30 : 31;
        if (day < 1 || day > days) throw new ArgumentOutOfRangeException(nameof(day));
        Year = year;
        Month = month;
        Day = day;
    }

    public int Year { get; }
    public int Month { get; }
    public int Day { get; }

    /// <summary>Parses <c>yyyy-mm-dd</c> (the year may carry a sign or more digits).</summary>
    public static LocalDate Parse(string value)
    {
        var text = value.Trim();
        var sign = text.StartsWith("-", StringComparison.Ordinal) ? -1 : 1;
        var parts = text.TrimStart('-', '+').Split('-');
        if (parts.Length != 3) throw new FormatException("Not a date (yyyy-mm-dd): " + value);
        var inv = CultureInfo.InvariantCulture;
        return new LocalDate(sign * int.Parse(parts[0], NumberStyles.None, inv),
            int.Parse(parts[1], NumberStyles.None, inv), int.Parse(parts[2], NumberStyles.None, inv));
    }

    public bool Equals(LocalDate? other) =>
        other is not null && Year == other.Year && Month == other.Month && Day == other.Day;

    public override bool Equals(object? obj) => Equals(obj as LocalDate);

    public override int GetHashCode() => (Year * 16 + Month) * 32 + Day;

    public override string ToString() =>
        (Year < 0 ? "-" : "") + Math.Abs(Year).ToString("0000", CultureInfo.InvariantCulture) +
        "-" + Month.ToString("00", CultureInfo.InvariantCulture) + "-" + Day.ToString("00", CultureInfo.InvariantCulture);
}

/// <summary>A CQL <c>time</c>: nanoseconds since midnight.</summary>
public sealed class LocalTime : IEquatable<LocalTime>
{
    private const long NanosPerSecond = 1_000_000_000L;
    private const long NanosPerDay = 86_400L * NanosPerSecond;

    public LocalTime(long totalNanoseconds)
    {
        if (totalNanoseconds is < 0 or >= NanosPerDay) throw new ArgumentOutOfRangeException(nameof(totalNanoseconds));
        TotalNanoseconds = totalNanoseconds;
    }

    public long TotalNanoseconds { get; }

    /// <summary>Parses <c>hh:mm:ss</c> with an optional fraction of up to nine digits.</summary>
    public static LocalTime Parse(string value)
    {
        var inv = CultureInfo.InvariantCulture;
        var parts = value.Trim().Split(':');
        if (parts.Length != 3) throw new FormatException("Not a time (hh:mm:ss[.fffffffff]): " + value);
        var secondParts = parts[2].Split('.');
        if (secondParts.Length > 2 || (secondParts.Length == 2 && secondParts[1].Length is 0 or > 9))
            throw new FormatException("Not a time (hh:mm:ss[.fffffffff]): " + value);
        long hours = int.Parse(parts[0], NumberStyles.None, inv);
        long minutes = int.Parse(parts[1], NumberStyles.None, inv);
        long seconds = int.Parse(secondParts[0], NumberStyles.None, inv);
        if (hours > 23 || minutes > 59 || seconds > 59) throw new FormatException("Not a time of day: " + value);
        long fraction = secondParts.Length == 2 ? long.Parse(secondParts[1].PadRight(9, '0'), NumberStyles.None, inv) : 0;
        return new LocalTime(((hours * 60 + minutes) * 60 + seconds) * NanosPerSecond + fraction);
    }

    public bool Equals(LocalTime? other) => other is not null && TotalNanoseconds == other.TotalNanoseconds;

    public override bool Equals(object? obj) => Equals(obj as LocalTime);

    public override int GetHashCode() => TotalNanoseconds.GetHashCode();

    public override string ToString()
    {
        var seconds = TotalNanoseconds / NanosPerSecond;
        var fraction = TotalNanoseconds % NanosPerSecond;
        var text = (seconds / 3600).ToString("00", CultureInfo.InvariantCulture) + ":" +
                   (seconds / 60 % 60).ToString("00", CultureInfo.InvariantCulture) + ":" +
                   (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
        return fraction == 0 ? text : text + "." + fraction.ToString("000000000", CultureInfo.InvariantCulture).TrimEnd('0');
    }
}
