namespace DorvaRo.Domain.Entities;

public sealed class ColumnSchema
{
    public string ColumnName { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public int? MaxLength { get; set; }
    public bool IsNullable { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public string? DefaultValue { get; set; }
    public int OrdinalPosition { get; set; }
    public int? NumericPrecision { get; set; }
    public int? NumericScale { get; set; }

    /// <summary>
    /// The column's declared type name as the source reports it; null when not populated.
    /// </summary>
    public string? DeclaredType { get; set; }
    /// <summary>The engine the column was read from; null when not set.</summary>
    public DatabaseType? Engine { get; set; }
    /// <summary>
    /// Only MaxLength is shown, never precision or scale. For example, "varchar" with length 50
    /// gives "varchar(50)", and "decimal" gives "decimal".
    /// </summary>
    public string DisplayType
        => MaxLength is { } maxLength
            ? $"{DataType}({maxLength})"
            : DataType;
}
