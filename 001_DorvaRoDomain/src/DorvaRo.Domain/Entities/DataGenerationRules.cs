namespace DorvaRo.Domain.Entities;

/// <summary>
/// Basic supported data types used for normalized driver introspection.
/// </summary>
public enum TypeCategory
{
    Unknown,
    Integer,
    Decimal,
    Bool,
    String,
    DateTime,
    Date,
    Time,
    Binary,
    Guid,
    Json,
}

/// <summary>
/// Semantic value generator requested by a column plan.
/// </summary>
public enum GenStrategy
{
    None,
    FirstName,
    LastName,
    FullName,
    Email,
    PhoneNumber,
    Company,
    Iban,
    Balance,
    City,
    Country,
    ZipCode,
    Address,
    Weekday,
    Paragraph,
    RandomPassword,
    AdLorem,
    Date,
    Range,
    Text,
    Bool,
    Random,
    Guid,
    FromList,
    Sequence,
    Repeat,
    Increment,
    FixedDate,
    RandomForeignKey,
    RandomRow,
    Uuid,
    Timestamp,
    RandomUsername,
    RandomState,
    RandomUrl,
    RandomColor,
    RandomFirstLastName,
    FromReference,
    FromDataSource,
    FromlistDataSource,
    RelativeDate,
    RelativeDateTime,
    PhoneDataSource,
    PhoneList,
    PhoneRemoveChars,
    PostalCodeDatasource,
    RandomPassport,
    RandomTaxCode,
    ApplyMask,
    ApplyMath,
    MaterializedForeignKey,
    RowCountRow,
    Stub,
}

/// <summary>
/// Plan that describes a target column's data generation logic.
/// </summary>
public sealed class ColumnGenPlan
{
    public string ColumnName { get; set; } = string.Empty;
    public TypeCategory Category { get; set; } = TypeCategory.Unknown;
    public string? RawType { get; set; }
    public int? MaxLength { get; set; }
    public int? NumericPrecision { get; set; }
    public int? NumericScale { get; set; }
    public bool IsNullable { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public GenStrategy Strategy { get; set; } = GenStrategy.None;
    public string? Options { get; set; }
    public int NullPercent { get; set; }
    public ForeignKeyRef? ForeignKey { get; set; }
}

/// <summary>
/// Immutable request for data generation orchestration.
/// </summary>
public sealed record DataGenRequest(IReadOnlyList<ColumnGenPlan> Columns, int RowCount, int? Seed = null);

/// <summary>
/// Non-fatal plan validation issue.
/// </summary>
public sealed record GenWarning(string ColumnName, string Message, bool Blocking);
