/*
 * Carries the name lists that decide whether a full-load plan may run.
 */
using System.Collections.Generic;

namespace DorvaRo.Application.Presets;

public sealed record FullLoadPlan(
    List<string> ClearOrder,
    HashSet<string> Referenced,
    List<string> External,
    List<string> OutOfOrder
) {
    /// <summary>
    /// Any entry in External or OutOfOrder blocks the run.
    /// </summary>
    public bool CanRun => External.Count == 0 && OutOfOrder.Count == 0;
}
