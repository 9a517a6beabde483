namespace DorvaRo.Application.Services;

/// <summary>Culture-independent format strings of the compare service's canonical value text.</summary>
internal static class FormatKey
{
    /// <summary>Decimal without exponent and without trailing zeros: 1.50 and 1.5 read alike.</summary>
    public const string DecimalInvariant = "0.############################";
    /// <summary>The canonical date-time stamp: ISO 8601 with up to seven fraction digits.</summary>
    public const string ValueDateTimeInvariant = "yyyy-MM-ddTHH:mm:ss.FFFFFFF";
    /// <summary>A time of day, in the constant TimeSpan form (hh:mm:ss[.fffffff]).</summary>
    public const string TimeOnlyInvariant = "c";
    /// <summary>A TimeSpan in its constant form ([-][d.]hh:mm:ss[.fffffff]).</summary>
    public const string TimeSpanInvaraint = "c";
    /// <summary>Round-trip text of a double or float.</summary>
    public const string RoundTripInvariant = "R";
    /// <summary>GUID as 32 hex digits in hyphenated groups.</summary>
    public const string GuidD = "D";
    /// <summary>The table name a query side is recorded under in the run history.</summary>
    public const string UnnamedQuery = "(query)";
}
