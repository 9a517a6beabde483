using DorvaRo.Localization;

namespace DorvaRo.Domain.Entities;

/// <summary>
/// A single dump operation definition.
/// </summary>
public sealed record ExportOperation
{
    /// <summary>
    /// Each new instance gets a fresh Id. A `with` copy keeps the Id of the record it was copied
    /// from.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid SourceProfileId { get; init; }
    public string SourceTableName { get; init; } = string.Empty;

    /// <summary>What the operation reads: a table/view or an ad-hoc query.</summary>
    public SourceKind SourceKind { get; init; }

    /// <summary>
    /// The SELECT to run when <see cref="SourceKind"/> is <see cref="SourceKind.Query"/>.
    /// Ignored (and may stay empty) for table sources.
    /// </summary>
    public string? SourceQuery { get; init; }

    /// <summary>
    /// Required by Validate for every source kind and format, including schema-only ones.
    /// </summary>
    public string KeyColumn { get; init; } = string.Empty;
    /// <summary>
    /// Only takes effect through EffectiveWhere when ApplyWhere is true and the text is not blank.
    /// </summary>
    public string? WhereClause { get; init; }
    /// <summary>
    /// When true, string cells starting with =, +, - or @ are prefixed with a
    /// single quote to block spreadsheet formula execution. Useful when the
    /// dump is destined for Excel / LibreOffice.
    /// </summary>
    public bool NeutralizeFormulas { get; init; }
    /// <summary>
    /// CSV-only: separator character, e.g. ';', ',' or '\t'.
    /// </summary>
    public string CsvDelimiter { get; init; }
    /// <summary>
    /// Text encoding name to use when writing the output file. Accepts any
    /// .NET Encoding.GetEncoding() value, e.g. "utf-8", "windows-1252",
    /// "utf-16LE".
    /// </summary>
    public string EncodingName { get; init; }
    /// <summary>
    /// JSON-only: write each row on a single long line rather than
    /// indenting. Smaller files, less diff-friendly.
    /// </summary>
    public bool JsonCompact { get; init; }
    /// <summary>
    /// SQL-only: terminator inserted after each INSERT statement.
    /// </summary>
    public string SqlTerminator { get; init; }
    /// <summary>
    /// When false, WhereClause is kept but EffectiveWhere returns null.
    /// </summary>
    public bool ApplyWhere { get; init; }
    /// <summary>
    /// IsSchemaOnly and NeedsObjectName classify formats by enum value ranges. Inserting or
    /// reordering ExportFormat members between those bounds changes which formats fall inside them.
    /// </summary>
    public ExportFormat Format { get; init; }
    public string DestinationPath { get; init; } = string.Empty;
    /// <summary>
    /// Name to use on the INSERT statement when targeting a different table
    /// than the source. Falls back to SourceTableName when empty.
    /// </summary>
    public string TargetObjectName { get; init; }
    /// <summary>
    /// Rows read per page. Validate rejects zero or negative values.
    /// </summary>
    public int PageSize { get; init; } = 10000;
    /// <summary>
    /// True when the execution was kicked off from the CLI/command line and no
    /// human is watching, so interactive prompts are not expected.
    /// </summary>
    public bool FromCli { get; init; }
    /// <summary>
    /// This list and the column, rule and text options around it have no initializer, so they are
    /// null unless the creator sets them.
    /// </summary>
    public IReadOnlyList<string> ObfuscateColumns { get; init; }
    /// <summary>
    /// Columns to export, in the order they should appear. Empty = export every
    /// column.
    /// </summary>
    public IReadOnlyList<string> Columns { get; init; }
    /// <summary>
    /// Optional per-column obfuscation rule names, keyed by column.
    /// </summary>
    public IReadOnlyDictionary<string, string> ObfuscateRules { get; init; }

    /// <summary>
    /// Provenance of the rows this operation exports: a named object or an
    /// ad-hoc query. The runner passes this to the source adapter and every
    /// guardrail, instead of inferring provenance from whether the name even
    /// parses as an identifier.
    /// </summary>
    public DataOrigin SourceOrigin
        => SourceKind == SourceKind.Query && !string.IsNullOrWhiteSpace(SourceQuery)
            ? DataOrigin.Query(SourceQuery!)
            : DataOrigin.Table(SourceTableName);

    /// <summary>
    /// The WHERE clause to actually apply: null when <see cref="ApplyWhere"/> is
    /// off or no filter is defined. Used by the header, counts and comparison.
    /// </summary>
    public string? EffectiveWhere
        => ApplyWhere && !string.IsNullOrWhiteSpace(WhereClause) ? WhereClause : null;

    /// <summary>
    /// The object name INSERT/DELETE statements target: the explicit target when
    /// set, otherwise the source object. Meaningless for a query source with no
    /// target, which <see cref="NeedsObjectName"/> + <see cref="Validate"/> reject.
    /// </summary>
    public string EffectiveObjectName
        => !string.IsNullOrWhiteSpace(TargetObjectName) ? TargetObjectName : SourceTableName;

    /// <summary>
    /// True when the format renders DDL only — the data source (and the key
    /// column that pages through it) is irrelevant, so table resolution, row
    /// reading, and masking are all skipped. Keep in sync with ExportExecutor.
    /// </summary>
    public bool IsSchemaOnly =>
        Format is >= ExportFormat.CSharpDto and <= ExportFormat.CSharpUtil
               or >= ExportFormat.SqlMerge and <= ExportFormat.HtmlForm
               or ExportFormat.IrisClass or ExportFormat.GoModel;

    /// <summary>
    /// True when the format renders statements against a concrete target
    /// object and therefore needs a non-empty object name.
    /// </summary>
    public bool NeedsObjectName =>
        Format is >= ExportFormat.SqlInsert and <= ExportFormat.SqlInIdList
               or ExportFormat.SqlMerge or ExportFormat.SqlDdl or ExportFormat.SqlBulkInsert;

    /// <summary>
    /// Throws on the first failing check, in the order written, with a localized message.
    /// Schema-only formats still have to pass the source, key column and destination checks.
    /// </summary>
    public void Validate()
    {
        if (SourceProfileId == Guid.Empty)
            throw new InvalidOperationException(L.T(I18nKeys.ValidationSourceProfile));
        // A Query source with a blank query is rejected here. SourceOrigin would otherwise
        // silently fall back to the table name.
        if (SourceKind == SourceKind.Query)
        {
            if (string.IsNullOrWhiteSpace(SourceQuery))
                throw new InvalidOperationException(L.T(I18nKeys.ValidationSourceQuery));
        }
        else if (string.IsNullOrWhiteSpace(SourceTableName))
        {
            throw new InvalidOperationException(L.T(I18nKeys.ValidationSourceTable));
        }
        if (string.IsNullOrWhiteSpace(KeyColumn))
            throw new InvalidOperationException(L.T(I18nKeys.ValidationKeyColumn));
        if (string.IsNullOrWhiteSpace(DestinationPath))
            throw new InvalidOperationException(L.T(I18nKeys.ValidationDestTarget));
        // For a query source, EffectiveObjectName falls back to SourceTableName, which may be
        // empty. SQL statement formats over a query therefore need TargetObjectName.
        if (NeedsObjectName && string.IsNullOrWhiteSpace(EffectiveObjectName))
            throw new InvalidOperationException(L.T(I18nKeys.ValidationDestObject));
        if (PageSize <= 0)
            throw new InvalidOperationException(L.T(I18nKeys.ValidationPageSize));
    }
}
