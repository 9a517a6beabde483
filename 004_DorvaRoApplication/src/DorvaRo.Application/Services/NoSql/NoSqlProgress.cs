namespace DorvaRo.Application.Services.NoSql;

/// <summary>A progress report: the step name, the rows done so far, and the total when
/// known.</summary>
/// <param name="Phase">The step name.</param>
/// <param name="Done">Rows done so far.</param>
/// <param name="Total">The total when known; null otherwise.</param>
/// <seealso cref="NoSqlCompareResult"/>
public sealed record NoSqlProgress(string Phase, long Done, long? Total = null)
{
    /// <summary>The step name of the first pass, which only enumerates keys.</summary>
    public static string Enumerating => Resources.LocalizedStrings.ScanningSource();
}
