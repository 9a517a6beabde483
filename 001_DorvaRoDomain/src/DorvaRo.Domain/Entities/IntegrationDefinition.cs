using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>
/// A reusable, declarative source-to-destination integration: where to read rows from,
/// what the destination is, and how columns line up.
/// </summary>
public sealed class IntegrationDefinition
{
    /// <summary>Bump only on breaking serialized-shape changes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// A serialized document that omits SchemaVersion keeps this initializer value, so it reads as
    /// the current version. A document that carries its own value overwrites it.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>Free-text label of the integration.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The source, mapping, destination and execution sections all start as fresh instances, so a
    /// newly constructed definition has none of them null.
    /// </summary>
    public IntegrationSource Source { get; set; } = new();

    /// <summary>
    /// Destination-column to source-field mapping rows. May be empty.
    /// </summary>
    public List<IntegrationFieldMap> Mapping { get; set; } = new();

    /// <summary>
    /// Same as Source: never null in a new definition, but a deserialized document can still
    /// replace it.
    /// </summary>
    public IntegrationDestination Destination { get; set; } = new();

    /// <summary>
    /// Same as Source: never null in a new definition, but a deserialized document can still
    /// replace it.
    /// </summary>
    public IntegrationExecution Execution { get; set; } = new();
}

/// <summary>
/// Where the integration pulls its data from and how to read it.
/// </summary>
public sealed class IntegrationSource
{
    /// <summary>
    /// IsDbLink is derived only from Kind and is not serialized. Whether a source counts as Health
    /// depends on MessageFormat, not on Kind.
    /// </summary>
    public IntegrationSourceKind Kind { get; set; }

    /// <summary>
    /// What the database source reads: a table/view or an ad-hoc query. Pairs with
    /// <see cref="ObjectName"/> or <see cref="Query"/> exactly like the export operation
    /// does with <see cref="SourceKind"/>.
    /// </summary>
    public SourceKind ObjectKind { get; set; }

    /// <summary>
    /// Nullable, so "not set" stays distinct from an explicit false. An absent property
    /// deserializes as null.
    /// </summary>
    public bool? ApplyWhere { get; set; }

    public bool JsonLines { get; set; }

    /// <summary>Name of the saved connection profile. Ignored for file/health sources.</summary>
    public string ProfileName { get; set; } = string.Empty;

    /// <summary>Environment path of the saved profile, for display / disambiguation.</summary>
    public string ProfileEnvironment { get; set; } = string.Empty;

    /// <summary>Table/view the rows are selected from. Ignored when a query is in play.</summary>
    public string ObjectName { get; set; } = string.Empty;

    /// <summary>
    /// A SELECT whose result set is the source rows.
    /// </summary>
    public string Query { get; set; } = string.Empty;

    /// <summary>
    /// Column (or path) that identifies each source row.
    /// </summary>
    public string KeyColumn { get; set; } = string.Empty;

    /// <summary>Optional WHERE predicate.</summary>
    public string Where { get; set; } = string.Empty;

    /// <summary>Rows-per-page hint.</summary>
    public int PageSize { get; set; } = 5000;

    /// <summary>File or folder for a file source. Empty for database sources.</summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Source-file encoding name (.NET <c>Encoding.GetEncoding</c>), e.g. <c>utf-8</c>,
    /// <c>windows-1252</c>, <c>iso-8859-1</c>, <c>utf-16LE</c>.
    /// </summary>
    public string Encoding { get; set; } = "windows-1252";

    // ----- File (CSV/Excel/JSON/User-folder) specifics -----

    /// <summary>
    /// Dot-separated property path to the array of objects in a JSON source. Empty means
    /// the JSON document is itself the array.
    /// </summary>
    public string JsonCollectionPath { get; set; } = string.Empty;

    /// <summary>
    /// Text delimiter for delimited sources.
    /// </summary>
    public string CsvDelimiter { get; set; } = ";";

    /// <summary>
    /// Quote character for delimited sources.
    /// </summary>
    public string CsvQuote { get; set; } = "\"";

    /// <summary>Whether the CSV source's first line is a header.</summary>
    public bool CsvHasHeader { get; set; } = true;

    /// <summary>
    /// Delimited sources: text that marks a null cell.
    /// </summary>
    public string CsvNullText { get; set; } = string.Empty;

    /// <summary>Excel workbook source: worksheet name.</summary>
    public string ExcelSheet { get; set; } = string.Empty;

    // ----- DbLink / Health specifics -----

    /// <summary>DbLink only: the connection string to read from.</summary>
    public string Connection { get; set; } = string.Empty;

    /// <summary>Folder source only: wildcard matched against file names in the picked folder.</summary>
    public string FolderPattern { get; set; } = "*.csv";

    /// <summary>Folder source only: walk subfolders too.</summary>
    public bool FolderRecursive { get; set; }

    /// <summary>Health only — the payload's own path within a message body.</summary>
    public string MessageColumn { get; set; } = string.Empty;

    /// <summary>Health only — format version to emit.</summary>
    public string FormatVersion { get; set; } = string.Empty;

    /// <summary>
    /// Health only — which payload input to read.
    /// </summary>
    public HealthMessageInput MessageInput { get; set; }

    /// <summary>Health only: the message format to render (<see cref="HealthMessageFormat"/>).</summary>
    public HealthMessageFormat MessageFormat { get; set; }

    /// <summary>
    /// Marks a Health source (any <see cref="MessageFormat"/> other than <see cref="HealthMessageFormat.None"/>).
    /// </summary>
    [JsonIgnore]
    public bool IsHealth => MessageFormat != HealthMessageFormat.None;

    /// <summary>True for the database link kinds.</summary>
    [JsonIgnore]
    public bool IsDbLink => Kind is IntegrationSourceKind.Database;

    /// <summary>Empty = one row per message; otherwise the dotted path to the array within each message's body to explode into one row per item.</summary>
    public string RowPer { get; set; } = string.Empty;
}
