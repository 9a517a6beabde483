namespace DorvaRo.Domain.Entities;

/// <summary>A routine parameter as discovered from the catalog.</summary>
/// <param name="Name">Parameter name.</param>
/// <param name="DataType">Engine data type (stored-procedures/functions only; empty for SQL Server parameters).</param>
/// <param name="IsOutput">Output/by-ref parameter.</param>
public sealed record RoutineParameter(string Name, string DataType = "", bool IsOutput = false);

/// <summary>A stored procedure or function as discovered from the catalog.</summary>
/// <param name="Name">Routine name.</param>
/// <param name="Kind">Procedure or function.</param>
/// <param name="Parameters">Parameters in ordinal order (ordinal &gt; 0; the return value is excluded).</param>
public sealed record RoutineInfo(string Name, RoutineKind Kind, IReadOnlyList<RoutineParameter> Parameters)
{
    /// <summary>Function signature display, e.g. "compute_tax(amount decimal, rate float)".</summary>
    public override string ToString() => Name + "(" + string.Join(", ", Parameters.Select(
        static p => (p.Name + " " + p.DataType).Trim())) + ")";
}
