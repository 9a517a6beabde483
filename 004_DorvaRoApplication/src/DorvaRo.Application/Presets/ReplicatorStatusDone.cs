/*
 * Records one table's source-versus-target comparison, with missing counts in each direction and
 * samples.
 */
using System;
using System.Collections.Generic;

namespace DorvaRo.Application.Presets;

public sealed record ReplicatorStatusDone(
    int Index,
    ReplicatorTable Table,
    bool Success,
    long SourceTotal,
    long TargetTotal,
    long MissingInTarget,
    long MissingInSource,
    IReadOnlyList<string> MissingInTargetSample,
    IReadOnlyList<string> MissingInSourceSample,
    string Message
) {
    /// <summary>
    /// For example, 3 missing in target and 2 in source give 5.
    /// </summary>
    public long Differences => MissingInTarget + MissingInSource;
}
