using System.Collections.Generic;

namespace DorvaRo.UI.Controls;

/// <summary>
/// What a panel reports about the operation it is running (see <see cref="IRunStatusSource"/>): a detail
/// line, the counts known so far, the rate and, once it ends, how it finished. The run status panel shows
/// the last one it received; counts left null are not shown.
/// </summary>
public sealed record RunStatus
{
    /// <summary>What is being done now (table, file, phase message).</summary>
    public string? Detail { get; init; }

    /// <summary>Items to process, when known.</summary>
    public long? Total { get; init; }

    /// <summary>Items processed so far.</summary>
    public long? Processed { get; init; }

    public long? Inserted { get; init; }

    public long? Updated { get; init; }

    public long? Errors { get; init; }

    public double? RowsPerSecond { get; init; }

    /// <summary>Further named counts of the operation, shown in this order.</summary>
    public IReadOnlyList<KeyValuePair<string, long>>? Extra { get; init; }

    /// <summary>The run is over (completed, cancelled or failed).</summary>
    public bool Finished { get; init; }

    public bool Cancelled { get; init; }

    public bool Failed { get; init; }
}
