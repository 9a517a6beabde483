namespace DorvaRo.Application.Services.NoSql;

/// <summary>The comparison of two key ranges: source and target counts, the
/// partition of the keys, and a sample of keys of each kind.</summary>
/// <param name="SourceTotal">Rows in the range on the source.</param>
/// <param name="TargetTotal">Rows in the range on the target.</param>
/// <param name="Equal">Keys in both with equal content.</param>
/// <param name="Different">Keys in both whose content differs.</param>
/// <param name="MissingInTarget">Source keys the target lacks.</param>
/// <param name="MissingInSource">Target keys the source lacks.</param>
/// <param name="DifferentSample">A sample of differing keys.</param>
/// <param name="MissingInTargetSample">A sample of keys the target lacks.</param>
/// <param name="MissingInSourceSample">A sample of keys the source lacks.</param>
/// <seealso cref="NoSqlProgress"/>
public sealed record NoSqlCompareResult(
    long SourceTotal, long TargetTotal,
    long Equal, long Different, long MissingInTarget, long MissingInSource,
    IReadOnlyList<string> DifferentSample,
    IReadOnlyList<string> MissingInTargetSample,
    IReadOnlyList<string> MissingInSourceSample)
{
    /// <summary>True when no key differs and no key is on either side alone.</summary>
    public bool Identical => Different == 0 && MissingInTarget == 0 && MissingInSource == 0;
}
