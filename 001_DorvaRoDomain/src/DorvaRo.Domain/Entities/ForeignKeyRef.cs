namespace DorvaRo.Domain.Entities;

/// <summary>
/// One foreign key constraint, expressed at column granularity (composite FKs
/// show up as multiple rows — one per column pair).
/// </summary>
public sealed record ForeignKeyRef(string ColumnName, string RefTable, string RefColumn);
