using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>Text output formats supported in Export. Free fields may only generate text files; databases stay blocked.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ExportFormat>))]
public enum ExportFormat
{
    /// <summary>
    /// Read and written by member name through the string converter, so renaming a member makes
    /// JSON holding the old name fail to load; reordering is harmless.
    /// </summary>
    Csv,
    Json,
    Xml,
    Html,
    Markdown,
    Excel,
    SqliteDatabase,
    SqlInsert,
    SqlUpdate,
    SqlInIdList,
    CsvIdList,
    CSharpDto,
    CSharpModel,
    CSharpMapper,
    CSharpUtil,
    SqlMerge,
    SqlDdl,
    CSharpRepository,
    CSharpMinimalApi,
    PhpRepository,
    NodeRepository,
    HtmlCrud,
    RustModel,
    HtmlForm,
    PhpArray,
    CSharpArray,
    NodeArray,
    JavaArray,
    DbUnitXml,
    SqlBulkInsert,
    IrisClass,
    GoModel
}
