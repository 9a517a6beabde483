/*
 * Names one table, its optional schema, and its type, which defaults to BASE TABLE.
 */
namespace DorvaRo.Domain.Entities;

public sealed class TableInfo
{
    public string TableName { get; set; } = string.Empty;
    public string? SchemaName { get; set; }
    public string TableType { get; set; } = "BASE TABLE";
}
