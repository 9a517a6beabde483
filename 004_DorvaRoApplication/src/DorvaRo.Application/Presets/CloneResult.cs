using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DorvaRo.Application.Presets;

/// <summary>
/// Outcome of a preset clone operation against a target datasource.
/// </summary>
/// <param name="Success">True when every DDL/INSERT executed without error.</param>
/// <param name="Created">Names of tables created on the target.</param>
/// <param name="Rows">Cumulative rows copied across all tables.</param>
/// <param name="Error">When <see cref="Success"/> is false, the failure reason.</param>
/// <param name="Executed">
/// SQL statements that were applied (or would have been applied in preview mode), in
/// order of execution. Used by the UI to show what actually ran during a clone-apply
/// so the user can verify which rows the preset produced.
/// </param>
public sealed record CloneResult(
    bool                      Success,
    IReadOnlyList<string>     Created,
    long                      Rows,
    string                    Error,
    IReadOnlyList<string>?    Executed      = null);
