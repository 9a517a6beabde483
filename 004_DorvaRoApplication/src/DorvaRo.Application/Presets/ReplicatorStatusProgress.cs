using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Presets;

/// <summary>
///     Per-table progress delta of a status run. <see cref="Done" /> is <c>null</c> for the upfront
///     announce-before-compare event emitted once per table; <see cref="Done" /> is set on a later
///     event for the same <see cref="Index" />, once the per-table verdict is known:
///     <code>
///             await foreach (var ev in status.RunAsync(tables, options, ct))
///                 if (ev.Done is null) Announce(ev.Table);
///                 else                 Show(ev.Done.Verdict, ev.Done.Discrepancies, ev.Done.Message);
///     </code>
/// </summary>
/// <param name="Index">1-based index within the run's table set; events for the same table share the value.</param>
/// <param name="Count">Total tables selected for the run (tells the preset how many per-table events to expect).</param>
/// <param name="Table">Current table row.</param>
/// <param name="Compare">Compare detail; <c>null</c> on the upfront per-table event.</param>
/// <param name="Done">Verdict for the table once its compare finished; <c>null</c> on the early event emitted before the compare starts.</param>
public sealed record ReplicatorStatusProgress(int Index, int Count, ReplicatorTable Table,
    CompareProgress? Compare = null,
    ReplicatorStatusDone? Done = null);
