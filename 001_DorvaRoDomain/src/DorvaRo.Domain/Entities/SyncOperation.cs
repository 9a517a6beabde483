using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using DorvaRo.Localization;

namespace DorvaRo.Domain.Entities;

public sealed record SyncOperation
{
    /// <summary>
    /// Each new instance gets a fresh Id, but a `with` copy keeps the original's Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid SourceProfileId { get; init; }      // optional when SourceFile is set
    public Guid TargetProfileId { get; init; }
    public string SourceTableName { get; init; } = string.Empty;
    public SourceKind SourceKind { get; init; } = SourceKind.Table;
    /// <summary>
    /// When set, the source is this SQL text instead of SourceTableName.
    /// Engine wraps it as a sub-query (<c>SELECT * FROM (...) AS src</c>)
    /// so paging through the result works on every supported server.
    /// </summary>
    public string? SourceQuery { get; init; }

    /// <summary>
    /// When set, reads rows from a local integration-inbox file (sqlite /
    /// csv / xlsx / json / parquet / jsonl / ndjson) instead of a profile's
    /// database. Used by the wizard's "From file" source mode.
    /// </summary>
    public IntegrationSource? SourceFile { get; init; }
    public string DestTableName { get; init; } = string.Empty;
    public string KeyColumn { get; init; } = string.Empty;   // source-side key (legacy single-column)
    /// <summary>
    /// Destination-side key column name, for runs where the source and
    /// destination have different column names for the same logical key.
    /// </summary>
    public string? DestKeyColumn { get; init; }

    /// <summary>
    /// Optional comma-separated tie-break column list. When set, the
    /// effective key is <c>KeyColumn</c> followed by these columns on
    /// both sides. Lets pagination + updates handle tables whose PK is
    /// not unique on its own (multi-tenant tables, composite-natural
    /// keys without surrogate ids).
    /// </summary>
    public string? TieBreakColumns { get; init; }

    /// <summary>
    /// Resolved ordered set of source-side key column names that
    /// pagination + updates should treat as the row's key. Returns
    /// <c>[KeyColumn]</c> when no tie-breaks are configured; otherwise
    /// <c>[KeyColumn, ..., TieBreak...]</c>. The engine builds a
    /// composite ORDER BY + WHERE from this list and persists
    /// each column separately into <c>watermark_key_json</c>.
    /// </summary>
    public IReadOnlyList<string> EffectiveKeyColumns
    {
        get
        {
            // A blank list yields just the key. Otherwise each part is trimmed and empty parts are
            // dropped, so KeyColumn "id" with "a, ,b" gives ["id","a","b"]. KeyColumn itself is
            // not trimmed, and duplicates are kept. Each read builds a new array.
            if (string.IsNullOrWhiteSpace(TieBreakColumns)) return new[] { KeyColumn };
            return new[] { KeyColumn }
                .Concat(TieBreakColumns!.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray())
                .ToArray();
        }
    }

    /// <summary>
    /// When true, the engine skips loading the entire source key list
    /// upfront and relies solely on the upsert's local sqlite dedup
    /// pass (which only stages rows actually present in the source).
    /// This is the right setting for enormous tables (30M+ rows) where
    /// a fully-materialised key list would OOM, or for tables with
    /// composite PK + reindex risk where <c>WatermarkColumn</c>
    /// is unreliable.
    /// </summary>
    public bool StreamWithoutOrdering { get; init; }
    public string? WhereClause { get; init; }
    public bool ApplyWhere { get; init; } = true;
    public string? WatermarkColumn { get; init; }
    public int WatermarkLookbackMinutes { get; init; } = 10;
    public string? WatermarkWhere { get; init; }
    /// <summary>
    /// ApplyWhere=false hides WhereClause from both EffectiveWhere and CheckpointSignature.
    /// EffectiveWhere brackets this part, so "a=1 OR b=2" with watermark "ts &gt; x" becomes "(a=1
    /// OR b=2) AND ts &gt; x", and the OR cannot absorb the AND.
    /// </summary>
    private string? UserWhere => ApplyWhere && !string.IsNullOrWhiteSpace(WhereClause) ? WhereClause : null;
    public bool KeepIdentity { get; init; } = false;
    /// <summary>
    /// Insert into a side temp staging table rather than the live
    /// destination directly. Used to drodge partial-progress past
    /// unique-index conflicts: rows that fail are dropped after
    /// <c>logging/…</c>, the live index never sees a
    /// transiently-inconsistent state, and the operator gets a
    /// CSV residue of rejected rows alongside the merged data.
    /// Disabled by default because it doubles peak dest storage at
    /// the copy step (dest holds <c>[temp..live]</c> at
    /// the same instant).
    /// </summary>
    public bool UseTempStaging { get; init; } = false;

    /// <summary>
    /// Run <c>DBCC CHECKIDENT (..., RESEED, MAX)</c> + <c>IDENTITY_INSERT OFF</c>
    /// + <c>ANALYZE</c> + <c>OPTIMIZE TABLE</c> + <c>CHECKPOINT</c>/<c>WAL_CHECKPOINT</c>/<c>SHRINK</c>
    /// after the upsert pass so the live table's identity sequence
    /// reflects the rows actually inserted (no reseed required
    /// downstream). Triggers when either <c>KeepIdentity</c> or
    /// <c>UseTempStaging</c> is on — a temp-staged copy doesn't
    /// preserve its source's seed either.
    /// Set false when the seed is owned by external code (lookup table
    /// generators, deterministic surrogate ids, etc.) so the run
    /// doesn't fight that allocation.
    /// </summary>
    public bool AdvanceIdentity { get; init; } = true;

    /// <summary>
    /// Optional async gate the profile editor sets to confirm
    /// post-upsert <c>CHECKIDENT</c>. Not serialised (closure); CLI + the
    /// headless API path leave it null and keep <see cref="AdvanceIdentity"/>
    /// as the explicit choice.
    /// </summary>
    [JsonIgnore]
    public Func<IReadOnlyList<string>, Task<bool>>? ConfirmIdentityAdjust { get; init; }
    /// <summary>
    /// A `with` copy shares this same list instance, so adding to it changes every copy.
    /// </summary>
    public List<ColumnMapping> ColumnMappings { get; init; } = [];

    /// <summary>
    /// Column names whose values are obfuscated; see <see cref="ObfuscateRules"/>.
    /// Case-insensitive, trimmed.
    /// </summary>
    public IReadOnlyList<string> ObfuscateColumns { get; init; } = [];

    /// <summary>
    /// Column name -> prefix that is prepended to non-null values during
    /// obfuscation. Empty string prefix means the value is merely dropped
    /// (no prefix). Column names are case-insensitive and trimmed.
    /// </summary>
    public IReadOnlyDictionary<string, string> ObfuscateRules { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Validate rejects values below 1.
    /// </summary>
    public int PageSize { get; init; } = 10_000;
    /// <summary>
    /// Number of concurrent destination INSERT writers. Increase when
    /// dest is I/O-bound on fsync latency (AWS gp3, network-attached
    /// volume storage, etc.). 1 = serial (default). Capped at 4 to
    /// avoid pool exhaustion against typical MariaDB pool sizes.
    /// </summary>
    public int Writers { get; init; } = 1;
    /// <summary>
    /// Effective writer count after mode/flag layering. Only Upsert,
    /// ForceLoad and Mirror fan out per <see cref="Writers"/> (clamped
    /// to 1..4); every other mode, skip duplicate-key runs and streaming
    /// copies stay single-writer.
    /// </summary>
    public int EffectiveWriters
    {
        get
        {
            // More than one writer is used only for Upsert, ForceLoad and InsertNew.
            // SkipDuplicateKeyErrors or StreamWithoutOrdering forces a single writer in any mode.
            if (!(Mode == SyncMode.Upsert || Mode == SyncMode.ForceLoad || Mode == SyncMode.InsertNew) ||
                SkipDuplicateKeyErrors || StreamWithoutOrdering)
                return 1;
            // Writers is never validated, only clamped: 0 or -3 becomes 1, and 8 becomes 4.
            return Math.Clamp(Writers, 1, 4);
        }
    }
    public bool SkipRowCount { get; init; }
    public bool SkipDuplicateKeyErrors { get; init; }
    public SyncMode Mode { get; init; } = SyncMode.Upsert;
    public PostbackOptions? Postback { get; init; }
    public string? JobName { get; init; }
    public string? ResumeRunId { get; init; }

    public string? ResumePendingOperation { get; init; }

    public bool DryRun { get; init; }

    /// <summary>True when invoked via the command-line entry point (no project UI).</summary>
    public bool FromCli { get; init; }
    /// <summary>
    /// Per-column composite resume floor: a tuple of key-column
    /// values from the last checkpoint. The engine emits a
    /// composite-lex predicate
    /// <c>(k1 > v1) OR (k1 = v1 AND k2 > v2) OR …</c> to
    /// resume cleanly across multi-key tables.
    /// </summary>
    public object? ResumeFromKey { get; init; }
    public long ResumeProcessed { get; init; }
    public long ResumeInserted { get; init; }
    public long ResumeUpdated { get; init; }

    /// <summary>
    /// Structured origin of the source data (Table | Query). Computed from
    /// SourceKind + SourceTableName/SourceQuery so downstream code
    /// don't carry two parallel fields.
    /// </summary>
    public DataOrigin SourceOrigin =>
        SourceKind == SourceKind.Query && !string.IsNullOrWhiteSpace(SourceQuery)
            ? DataOrigin.Query(SourceQuery)
            : DataOrigin.Table(SourceTableName);

    /// <summary>
    /// Resolved destination table name — falls back to SourceTableName
    /// when DestTableName is blank for same-name mirror runs.
    /// </summary>
    public string DestTableNameOrDefault =>
        !string.IsNullOrWhiteSpace(DestTableName) ? DestTableName : SourceTableName;

    /// <summary>
    /// Join UserWhere + WatermarkWhere into the operative filter clause.
    /// Single source of truth — engine, plan-cmd, and wizard preview
    /// all read this. Returns a bare boolean expression, or null when
    /// there is no filter.
    /// </summary>
    public string? EffectiveWhere =>
        (!string.IsNullOrWhiteSpace(WatermarkWhere))
            ? (UserWhere is not null
                ? $"({UserWhere}) AND {WatermarkWhere}"
                : WatermarkWhere)
            : UserWhere;

    /// <summary>
    /// "wm-" + SHA-256(CheckpointSignature + "|" + upper-cased watermark-column),
    /// lowercase hex. Storage key for the per-operation watermark file at
    /// <c>&lt;workspace&gt;/watermarks/&lt;hash&gt;.json</c>.
    /// Distinct from the checkpoint-signature: the watermark
    /// suffix isolates "last sync time" from "how did the runner
    /// paginate." A resume run reads the watermark independently
    /// of whether the most recent run completed.
    /// </summary>
    public string WatermarkKey =>
        "wm-" + Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(
                $"{CheckpointSignature}|{(WatermarkColumn ?? string.Empty).Trim().ToUpperInvariant()}")));

    /// <summary>
    /// Resolved destination key — falls back to KeyColumn when
    /// DestKeyColumn is unset (backwards-compat for old call sites that
    /// only knew about the single-column shape).
    /// </summary>
    public string EffectiveDestKey =>
        !string.IsNullOrWhiteSpace(DestKeyColumn) ? DestKeyColumn!.Trim() : KeyColumn;

    /// <summary>
    /// SHA-256 over the fields that affect WHICH rows the run selects.
    /// Used to validate a checkpoint on resume — if any of these
    /// change, the checkpoint is discarded and the run starts fresh.
    /// </summary>
    public string CheckpointSignature
    {
        get
        {
            // Names are trimmed and upper-cased, so case or whitespace edits to the table, query,
            // destination or key keep a checkpoint valid. UserWhere is hashed verbatim, so any
            // text change to it discards the checkpoint, and so does flipping ApplyWhere.
            // TieBreakColumns, WatermarkWhere and PageSize are not hashed, so changing them keeps
            // the checkpoint. A non-null SourceQuery is hashed even when SourceKind is Table.
            string fingerprint = $"{SourceProfileId}|{TargetProfileId}|{SourceKind}|{
                 (SourceQuery ?? SourceTableName).Trim().ToUpperInvariant()
            }|{
                 DestTableNameOrDefault.Trim().ToUpperInvariant()
            }|{KeyColumn.Trim().ToUpperInvariant()}|{Mode}|{UserWhere ?? string.Empty}";
            if (SourceFile is not null)
            {
                // Keep legacy profile checkpoints intact; file-backed runs need this because
                // source_kind remains table while the file/object path changes.
                fingerprint += $"|{SourceFile.FilePath.Trim().ToUpperInvariant()}";
            }
            // Always 64 lowercase hex characters. WatermarkKey hashes this value, so anything that
            // changes the signature also moves the watermark file.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)));
        }
    }

    /// <summary>
    /// Rules are checked in order and the first failure throws InvalidOperationException, so the
    /// order decides which message the user sees.
    /// </summary>
    public void Validate()
    {
        // A file source may leave SourceProfileId empty, but a target profile is always required.
        if (SourceFile is null && SourceProfileId == Guid.Empty)
            throw new InvalidOperationException(DorvaRo.Localization.L.T(DorvaRo.Localization.L.Source_profile_Required));
        if (TargetProfileId == Guid.Empty)
            throw new InvalidOperationException(DorvaRo.Localization.L.T(DorvaRo.Localization.L.Target_profile_Required));

        // Database-link sources need a connection plus either a query or an object name, chosen by
        // ObjectKind. FilePath is not checked for them.
        if (SourceFile is { IsDbLink: true })
        {
            if (string.IsNullOrWhiteSpace(SourceFile.Connection))
                throw new InvalidOperationException(DorvaRo.Localization.L.T(DorvaRo.Localization.L.Source_database_link_Required));
            if (string.IsNullOrWhiteSpace(SourceFile.ObjectKind == SourceKind.Query
                    ? SourceFile.Query : SourceFile.ObjectName))
                throw new InvalidOperationException(DorvaRo.Localization.L.T(DorvaRo.Localization.L.Source_table_Required));
        }
        else if (SourceFile is not null && string.IsNullOrWhiteSpace(SourceFile.FilePath))
        {
            // Only an empty path is rejected here, and it uses the not-found message. The file's
            // existence on disk is not checked.
            throw new InvalidOperationException(DorvaRo.Localization.L.T(DorvaRo.Localization.L.Source_file_not_found_on_disk));
        }

        // Non-sqlite file sources skip the SourceKind checks below and need an explicit
        // DestTableName. The table fallback in DestTableNameOrDefault does not apply to them.
        // Sqlite files fall through to the Query/Table checks.
        if (SourceFile is not null && SourceFile.Kind != IntegrationSourceKind.Sqlite)
        {
            if (string.IsNullOrWhiteSpace(DestTableName))
                throw new InvalidOperationException(DorvaRo.Localization.L.T(DorvaRo.Localization.L.Destination_table_not_specified));
            if (!StreamWithoutOrdering)
            {
                throw new InvalidOperationException(
                    "File-backed sources have no database cursor contract. " +
                    "Enable StreamWithoutOrdering.");
            }
        }
        else if (SourceKind == SourceKind.Query)
        {
            if (string.IsNullOrWhiteSpace(SourceQuery))
                throw new InvalidOperationException(DorvaRo.Localization.L.T(DorvaRo.Localization.L.Source_SQL_query_Required));
            if (string.IsNullOrWhiteSpace(DestTableName))
                throw new InvalidOperationException(DorvaRo.Localization.L.T(DorvaRo.Localization.L.Destination_table_Required));
        }
        else
        {
            // Table runs may leave DestTableName blank because DestTableNameOrDefault then reuses
            // SourceTableName.
            if (string.IsNullOrWhiteSpace(SourceTableName))
                throw new InvalidOperationException(DorvaRo.Localization.L.T(DorvaRo.Localization.L.Source_table_Required));
        }

        // A key column is required for every source kind, file sources included.
        if (string.IsNullOrWhiteSpace(KeyColumn))
            throw new InvalidOperationException(DorvaRo.Localization.L.T(DorvaRo.Localization.L.Key_column_Required));
        // Zero or negative page sizes are rejected.
        if (PageSize <= 0)
            throw new InvalidOperationException(DorvaRo.Localization.L.T(DorvaRo.Localization.L.Page_size_must_be_positive));
        // WatermarkColumn applies only to append mirror runs; force
        // load is a contained full reload.
        if (!string.IsNullOrWhiteSpace(WatermarkColumn)
            && (Mode == SyncMode.Upsert || Mode == SyncMode.ForceLoad))
            throw new InvalidOperationException(
                DorvaRo.Localization.L.T(DorvaRo.Localization.L.Watermark_incremental_sync_only_applies_to_Append));
    }
}
