using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>How a generated column is filled. <see cref="Auto"/> is resolved per column from its name and type.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<GenStrategy>))]
public enum GenStrategy
{
    /// <summary>Chosen from the column name (email, names, …) and its type.</summary>
    Auto,
    /// <summary>Column omitted from the output so the database default applies.</summary>
    Skip,
    /// <summary>Always NULL.</summary>
    Null,
    /// <summary>
    /// Read and written by name, so renaming a member makes JSON saved with the old name fail to
    /// load, while the order can change freely.
    /// </summary>
    Sequence,
    RandomInt,
    RandomDecimal,
    /// <summary>Random letters; <see cref="DataGenColumn.MaxLength"/> bounds the size, the column size otherwise.</summary>
    Text,
    /// <summary>Short ipsum-like words; bounded by <see cref="DataGenColumn.MaxLength"/>.</summary>
    Words,
    FirstName,
    LastName,
    FullName,
    Email,
    /// <summary>Brazilian city; bubbles up to fit text columns.</summary>
    City,
    Phone,
    Cpf,
    Bool,
    DateBetween,
    Guid,
    /// <summary>A constant, <see cref="DataGenColumn.FixedValue"/>.</summary>
    Fixed,
    /// <summary>One of <see cref="DataGenColumn.Values"/>.</summary>
    PickList,
    /// <summary>Value of the parent column named in <see cref="DataGenColumn.ReferenceTable"/>.</summary>
    ForeignKey,
    /// <summary>Brazilian postal code CEP; bubbles up like City.</summary>
    Cep,
    Cnpj,
    /// <summary>Repeats the <see cref="DataGenColumn.Values"/> pattern: sequential positions, digits kept literal and placeholders ... * # A d X N U L Z S I B Y J H replacing digits / letters. Example 999.999.999-99.</summary>
    MaskedSequence,
    /// <summary>Random integer inside <see cref="DataGenColumn.RangeMin"/>..<see cref="DataGenColumn.RangeMax"/>.</summary>
    IntRange,
    /// <summary>Random decimal inside <see cref="DataGenColumn.RangeMin"/>..<see cref="DataGenColumn.RangeMax"/>.</summary>
    DecimalRange,
    /// <summary>One of the two values of the Fixed "X/Y": <c>X</c> on odd rows, <c>Y</c> on even rows.</summary>
    BoolPair,
    PostalCode,
    /// <summary>
    /// None is a member of its own, apart from Skip and Null; none of the three is the zero value.
    /// </summary>
    None,
    PhoneNumber,
    Company,
    Iban,
    Balance,
    Country,
    ZipCode,
    Address,
    Weekday,
    Paragraph,
    RandomPassword,
    AdLorem,
    Date,
    Range,
    Random,
    FromList,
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
    /// <summary>
    /// Auto stays first, so it holds 0 and default(GenStrategy) is Auto; new strategies go after it
    /// to keep that.
    /// </summary>
    Stub

}
