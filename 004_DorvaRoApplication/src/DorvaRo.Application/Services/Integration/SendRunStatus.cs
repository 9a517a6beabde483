namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// What a send run is doing, for the external session watching it.
///
/// Everything is on disk, in <c>&lt;definition&gt;.send.&lt;run&gt;.status.json</c>, because the process reading it
/// is not the one writing it and the two never share memory.
/// </summary>
public sealed record SendRunStatus
{
    /// <summary>In progress, no terminal outcome yet.</summary>
    public const string Running = "running";
    /// <summary>Finished clean: nothing failed.</summary>
    public const string Done = "done";
    /// <summary>Finished, but some records failed.</summary>
    public const string DoneWithErrors = "done_with_errors";
    /// <summary>Stopped before the end.</summary>
    public const string Stopped = "stopped";
    /// <summary>The user cancelled.</summary>
    public const string CancelledByUser = "cancelled_by_user";
    /// <summary>The run failed.</summary>
    public const string Failed = "failed";
    /// <summary>Never sent a record.</summary>
    public const string NotStarted = "not_started";

    /// <summary>
    /// The process is gone but the file still said <c>running</c>.
    /// See <c>SendRunLog.MarkInterrupted</c>.
    /// </summary>
    public const string Interrupted = "interrupted";

    public string RunId { get; init; } = "";
    public string Definition { get; init; } = "";
    /// <summary>
    /// Reads as "definition" when a writer does not set it.
    /// </summary>
    public string Kind { get; init; } = "definition";
    /// <summary>
    /// A status built without setting State reads as running, so a writer has to set a terminal
    /// value explicitly when the run ends.
    /// </summary>
    public string State { get; init; } = Running;
    /// <summary>
    /// Null when not set, as are LastKey, ResumedFromRun and RetryOf.
    /// </summary>
    public string Message { get; init; }

    public DateTime StartedUtc { get; init; }
    public DateTime UpdatedUtc { get; init; }
    /// <summary>
    /// Nullable, unlike StartedUtc and UpdatedUtc, so an unset finish time stays null rather than
    /// reading as DateTime.MinValue.
    /// </summary>
    public DateTime? FinishedUtc { get; init; }
    public double ElapsedSeconds { get; init; }

    /// <summary>
    /// These counters default to zero.
    /// </summary>
    public long Read { get; init; }
    public long Confirmed { get; init; }
    public long Invalid { get; init; }
    public long Rejected { get; init; }
    public long Unknown { get; init; }
    public long NotSent { get; init; }

    /// <summary>Last record the sender finished.</summary>
    public long LastRecord { get; init; }
    public string LastKey { get; init; }

    /// <summary>
    /// The block in flight when the sender last touched this file.
    /// </summary>
    public long InFlightFrom { get; init; }
    /// <summary>
    /// Upper end of the same in-flight block as InFlightFrom. Both are zero when unset.
    /// </summary>
    public long InFlightTo { get; init; }

    /// <summary>Set on a resend run so a reader can tell a corrective send apart.</summary>
    public string ResumedFromRun { get; init; }
    public long ResumedAfterRecord { get; init; }
    public string RetryOf { get; init; }
}
