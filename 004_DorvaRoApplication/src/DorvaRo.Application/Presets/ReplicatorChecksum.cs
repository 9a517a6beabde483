using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Presets;

/// <summary>
///     Per-table verdict of a checksum run. It compares the row count and content recorded for a
///     report table with the current state of the database.
/// </summary>
/// <param name="Index">1-based index within the run's table set.</param>
/// <param name="Table">Report table metadata.</param>
/// <param name="Success">
///     Soft per-table outcome: <c>false</c> signals that the table could not be checked.
///     Differences in count or content still count as <c>Success == true</c>, with the specific
///     <see cref="ContentEqual" />/<see cref="SourceCount" />/<see cref="TargetCount" />.
/// </param>
/// <param name="SourceCount">
///     Row count currently in the corresponding table. <c>0</c> when the check aborts early.
/// </param>
/// <param name="TargetCount">
///     Row count recorded in the report at extraction time; <c>0</c> when it is no longer
///     obtainable.
/// </param>
/// <param name="ContentEqual">
///     Whether the compared content matches.
///     <c>null</c> when the check aborted before any verdict could be computed.
/// </param>
/// <param name="Message">
///     Short textual reason for a non-success outcome; <c>null</c> on a pure count/checksum match.
/// </param>
/// <param name="ByTotals">
///     <c>true</c> when this <see cref="ReplicatorChecksumDone"/> was matched by totals rather than as a
///     per-table count reconcile; <c>false</c> for a genuine per-table done event.
/// </param>
/// <param name="DifferentColumns">
///     Names of the columns relevant to the unmatched rows; <c>null</c> when none were reported.
/// </param>
public sealed record ReplicatorChecksumDone(
    int Index,
    ReplicatorTable Table,
    bool Success,
    long SourceCount,
    long TargetCount,
    bool? ContentEqual,
    string? Message,
    bool ByTotals = false,
    IReadOnlyList<string>? DifferentColumns = null)
{
    /// <summary>
    ///     <c>true</c> when the check ran, the counts match and the content check did not report a
    ///     difference; not when the check was skipped (<c>Success == false</c> + <see cref="Message" />).
    /// </summary>
    public bool Equal => Success && SourceCount == TargetCount
                                 && ContentEqual != false;
}

/// <summary>
///     Per-table progress delta of a checksum run. <see cref="Done" /> is <c>null</c> at the upfront
///     announce before a table's compare starts and carries the per-table verdict once the compare
///     finished.
/// </summary>
/// <param name="Index">1-based index within the run's table set.</param>
/// <param name="Count">Total tables selected for the run.</param>
/// <param name="Table">Current table row.</param>
/// <param name="Done">Per-table verdict once its compare finished; <c>null</c> at the upfront announce of the pair.</param>
public sealed record ReplicatorChecksumProgress(int Index, int Count, ReplicatorTable Table,
    ReplicatorChecksumDone? Done = null);
