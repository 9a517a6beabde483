namespace DorvaRo.Domain.Interfaces;

/// <summary>
/// A post-back that did not commit, reported by the inbound post-back listener on its failure
/// observer: the monitor-only <c>unprovable_write</c> — no key value to prove the write
/// against — or an <c>ignored</c> event (unknown event id → dead-letter). The host wires that observer
/// to write every such event durably as a circuit event, so an unprovable or unappliable write is
/// visible and never dropped silently at the edge. Carries the content identifiers, never
/// the write's content.
/// </summary>
public sealed record PostbackFailure(
    /// <summary>When the listener reached the verdict (UTC).</summary>
    DateTimeOffset At,
    /// <summary>The job the post-back resolved to.</summary>
    string Job,
    /// <summary>The table the write names.</summary>
    string Table,
    /// <summary>The key column the post-back carried.</summary>
    string KeyColumn,
    /// <summary>The carried key value when there is one (an empty value for a creation); null when the payload carried no key-value field at all — the case the unprovable path exists for.</summary>
    string? KeyValue,
    /// <summary>insert | update | delete, as posted.</summary>
    string Operation,
    /// <summary>The edit deck's event id when the payload carried one (a verdict can arrive before any id check), null when absent.</summary>
    string? EventId,
    /// <summary>Content-identifier reason: <c>unprovable_write</c> or the <c>ignored</c> ladder token.</summary>
    string Reason);
