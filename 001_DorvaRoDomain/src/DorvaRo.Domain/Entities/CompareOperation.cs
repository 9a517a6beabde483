using DorvaRo.Localization;

namespace DorvaRo.Domain.Entities;

/// <summary>Configuration for a source-to-destination comparison run.</summary>
public sealed record CompareOperation
{
    /// <summary>
    /// Each new operation gets a fresh Id. A `with` copy keeps the original's Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Profile of the system holding the reference data (the "source of truth").</summary>
    public Guid SourceProfileId { get; init; }

    /// <summary>Profile of the system receiving the data (the "implementation being verified").</summary>
    public Guid TargetProfileId { get; init; }

    /// <summary>Source table name. Required when <see cref="SourceKind"/> is <see cref="DorvaRo.Domain.Entities.SourceKind.Table"/>.</summary>
    public string SourceTableName { get; init; } = string.Empty;

    public SourceKind SourceKind { get; init; }

    /// <summary>User-written SELECT used as the bounded subset to read from the source. Required when SourceKind=Query.</summary>
    public string? SourceQuery { get; init; }

    /// <summary>
    /// Typed as SourceKind. Query requires DestQuery, and any other value reads
    /// DestTableNameOrDefault.
    /// </summary>
    public SourceKind DestKind { get; init; }

    /// <summary>User-written SELECT used as the bounded subset to read from the destination. Required when DestKind=Query.</summary>
    public string? DestQuery { get; init; }

    /// <summary>Target table for comparison. Defaults to <see cref="SourceTableName"/> when null/empty (Table kind only).</summary>
    public string? DestTableName { get; init; }

    /// <summary>Column on the source side used to identify rows.</summary>
    public string KeyColumn { get; init; } = string.Empty;

    /// <summary>Column on the destination side used to identify rows. Defaults to <see cref="KeyColumn"/> when null/empty.</summary>
    public string? DestKeyColumn { get; init; }

    /// <summary>
    /// Ignored unless ApplyWhere is true and the text is non-blank, so read it through
    /// EffectiveWhere.
    /// </summary>
    public string? WhereClause { get; init; }

    public bool ApplyWhere { get; init; }

    /// <summary>If non-empty, only these source columns are read (the key column stays implicit). Empty means "all columns".</summary>
    public List<ColumnMapping> ColumnMappings { get; init; } = new();

    /// <summary>
    /// Validate rejects zero or negative values. There is no upper bound.
    /// </summary>
    public int PageSize { get; init; } = 10_000;

    /// <summary>If true, values present in both sides are compared cell-by-cell. If false, only row presence is checked.</summary>
    public bool CompareValues { get; init; } = true;

    /// <summary>When true, compare runs in CLI mode.</summary>
    public bool FromCli { get; init; }

    /// <summary>Maximum number of sample rows inlined in <see cref="CompareResult"/> per mismatch category.</summary>
    public int MaxSamples { get; init; } = 1_000;

    /// <summary>
    /// If non-null, the base path under which mismatched key sets are persisted to disk.
    /// </summary>
    public string? KeysFileBase { get; init; }

    /// <summary>
    /// Throws InvalidOperationException on the first rule that fails. It checks the profiles first,
    /// then the source side, the destination query, the key column and the page size. It returns
    /// normally only when every rule holds.
    /// </summary>
    public void Validate()
    {
        if (SourceProfileId == Guid.Empty) throw new InvalidOperationException(L.T("Missing source profile."));
        if (TargetProfileId == Guid.Empty) throw new InvalidOperationException(L.T("Missing target profile."));

        // Any kind other than Query is treated as a table read here.
        if (SourceKind == SourceKind.Query)
        {
            if (string.IsNullOrWhiteSpace(SourceQuery))
                throw new InvalidOperationException(L.T("Source query is empty."));
            // A query source has no table name for DestTableNameOrDefault to fall back on, so a
            // table destination must name its own table. A table source may leave DestTableName
            // blank.
            if (DestKind != SourceKind.Query && string.IsNullOrWhiteSpace(DestTableName))
                throw new InvalidOperationException(L.T("Destination table name is missing."));
        }
        else
        {
            if (string.IsNullOrWhiteSpace(SourceTableName))
                throw new InvalidOperationException(L.T("Source table name is missing."));
        }

        // Checked for either source kind, so a query destination always needs query text.
        if (DestKind == SourceKind.Query && string.IsNullOrWhiteSpace(DestQuery))
            throw new InvalidOperationException(L.T("Source query is empty."));
        // Only the source key is required here. EffectiveDestKey falls back to it when
        // DestKeyColumn is blank.
        if (string.IsNullOrWhiteSpace(KeyColumn))
            throw new InvalidOperationException(L.T("Key column is missing."));
        if (PageSize <= 0) throw new InvalidOperationException(L.T("Page size is invalid."));
    }

    /// <summary>
    /// The origin of the source dataset for logging / history: the typed table name when reading a whole table,
    /// or the user-written query text when the source was narrowed.
    /// </summary>
    public DataOrigin SourceOrigin
        => SourceKind == SourceKind.Query && !string.IsNullOrWhiteSpace(SourceQuery)
            ? DataOrigin.Query(SourceQuery!)
            : DataOrigin.Table(SourceTableName);

    /// <summary>
    /// The origin of the destination dataset (table name, or the destination query when DestQuery is set).
    /// </summary>
    public DataOrigin DestOrigin
        => DestKind == SourceKind.Query && !string.IsNullOrWhiteSpace(DestQuery)
            ? DataOrigin.Query(DestQuery!)
            : DataOrigin.Table(DestTableNameOrDefault);

    /// <summary>
    /// The persisted "destination table" for history: explicit destination table name, or the source
    /// table name when none is set.
    /// </summary>
    public string DestTableNameOrDefault =>
        !string.IsNullOrWhiteSpace(DestTableName)
            ? DestTableName!
            : SourceTableName;

    /// <summary>
    /// The effective WHERE clause applied to the source read: non-null only when
    /// <see cref="ApplyWhere"/> is enabled and the clause is non-empty.
    /// </summary>
    public string? EffectiveWhere =>
        ApplyWhere && !string.IsNullOrWhiteSpace(WhereClause) ? WhereClause : null;

    /// <summary>
    /// The key column as it appears on the destination side: the dedicated
    /// <see cref="DestKeyColumn"/> when filled in, otherwise <see cref="KeyColumn"/>.
    /// </summary>
    public string EffectiveDestKey =>
        string.IsNullOrWhiteSpace(DestKeyColumn) ? KeyColumn : DestKeyColumn.Trim();
}
