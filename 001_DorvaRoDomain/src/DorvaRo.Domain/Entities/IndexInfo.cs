namespace DorvaRo.Domain.Entities;

/// <summary>
/// One index, possibly composite. PK indexes are included with Unique=true.
/// </summary>
public sealed record IndexInfo(string Name, bool Unique, IReadOnlyList<string> Columns);
