using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>
/// One progress snapshot of a sync consistency comparison. Each counter is cumulative. A counter that does not apply
/// to the current phase stays <c>0</c>.
/// </summary>
public sealed record CompareProgress
{
    /// <summary>The phase this snapshot belongs to.</summary>
    public ComparePhase Phase { get; init; }

    /// <summary>How the UI presents this phase (determinate versus stream-of-unknown-length).</summary>
    public ComparePhaseKind Kind { get; init; }

    /// <summary>A short human note for the activity log (e.g. "loading destination index").</summary>
    public string Message { get; init; } = "";

    /// <summary>The source row count, when known; <c>0</c> when it is not.</summary>
    public long SourceTotal { get; init; }

    /// <summary>The destination row count, when known; <c>0</c> when it is not.</summary>
    public long DestinationTotal { get; init; }

    /// <summary>Destination rows materialized into the keyed map so far (the loading progress).</summary>
    public long DestinationIndexed { get; init; }

    /// <summary>Source rows compared so far.</summary>
    public long SourceScanned { get; init; }

    /// <summary>Compared source rows that are identical in the destination.</summary>
    public long Matched { get; init; }

    /// <summary>Source rows absent from the destination.</summary>
    public long MissingInDestination { get; init; }

    /// <summary>Destination rows absent from the source.</summary>
    public long MissingInSource { get; init; }

    /// <summary>Source rows present in the destination but differing in a column.</summary>
    public long Mismatched { get; init; }
}
