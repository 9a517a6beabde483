/*
 * Builds a migration assessment by reading only the source schema and judging each column against
 * how a target dialect would map it. RunAsync lists and filters source tables, fetches each
 * table's columns in turn, passes them to Assess, then appends findings about the engine pair
 * itself. Assess yields table-level notes first, then for each column either one Ok finding or one
 * finding per note. Extra checks apply only to SQL Server to PostgreSQL and PostgreSQL or
 * TimescaleDb to SQL Server, in either direction. A TimescaleDb target is treated as PostgreSQL
 * through NormalizeTarget.
 */
using DorvaRo.Application.Presets;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services;

/// <summary>
/// Pre-replication assessment: probes the source schema (read-only) and judges each
/// column by how it will land on the target engine, so you see which tables/columns
/// would break on the target before a run. No writes to either side.
/// </summary>
public static partial class MigrationAssessment
{
    /// <summary>Table key of findings that concern the engine pair, not a single table.</summary>
    private const string EngineTableKey = "(engine)";

    public static async Task<MigrationAssessmentResult> RunAsync(
        IDatabaseProvider source, ConnectionProfile profile, ISqlDialect target,
        DatabaseType targetType, string? pattern, IProgress<string>? progress, CancellationToken ct)
    {
        // Names are qualified before filtering, so the pattern is matched against the qualified
        // form. A null, empty or whitespace pattern keeps every table. The list is materialized so
        // its count can drive progress and the result.
        var tables = (await source.GetTablesAsync(profile, ct).ConfigureAwait(false))
            .Select(ReplicatorRun.QualifiedName)
            .Where(n => string.IsNullOrWhiteSpace(pattern) ||
                        ReplicatorPairing.MatchesPattern(n, pattern!))
            .ToList();

        var findings = new List<MigrationFinding>();
        var idx = 0;
        foreach (var table in tables)
        {
            // Cancellation is checked before each table. The token is also passed to the column
            // fetch.
            ct.ThrowIfCancellationRequested();
            // The index is reported 1-based. The second of five tables reports 2 of 5.
            progress?.Report(Localizer.T("migrationAssessment.phase.table", idx + 1, tables.Count, table));
            var columns = await source.GetColumnsAsync(
                    profile, DataOrigin.Table(table), ct).ConfigureAwait(false);
            // Assess is a lazy iterator. AddRange enumerates it at once, so each table is fully
            // judged before the next one is fetched.
            findings.AddRange(Assess(table, columns, profile.Type, target, targetType));
            idx++;
        }

        // Engine-level facts about the source/target pair itself (not per column).
        findings.AddRange(EngineFindings(profile.Type, targetType));
        // The table count is the filtered count, not the number of tables on the source.
        return new MigrationAssessmentResult(
            profile.Type, targetType, profile.Name, tables.Count, findings);
    }

    /// <summary>Assesses one table's columns against the target's mapped types.</summary>
    public static IEnumerable<MigrationFinding> Assess(
        string table, IReadOnlyList<ColumnSchema> columns, DatabaseType sourceType,
        ISqlDialect target, DatabaseType targetType)
    {
        // A name needs quoting when the dialect's QuoteIfNeeded output differs from the bare name.
        // Only the part after the last dot is checked, so a schema separator alone never triggers
        // the note.
        if (target.QuoteIfNeeded(UnqualifiedName(table)) != UnqualifiedName(table))
            yield return new MigrationFinding(table, null, "", "",
                AssessmentLevel.Attention, Localizer.T("migrationAssessment.tableNameNeedsQuotes"));
        // A table with no primary key gets an attention note. An empty column list also triggers
        // it.
        if (!columns.Any(c => c.IsPrimaryKey))
            yield return new MigrationFinding(table, null, "", "",
                AssessmentLevel.Attention, Localizer.T("migrationAssessment.noPrimaryKey"));

        foreach (var col in columns)
        {
            var srcType = DisplayType(col);
            var tgtType = target.MapDataType(col);
            // Collects every note for this column. The order of the checks below sets the order of
            // the emitted findings. The engine-pair switch adds nothing for pairs it does not
            // list.
            var mapped = new List<(AssessmentLevel Level, string Note)>();
            if (ColumnType.Categorize(col) == TypeCategory.Unknown)
                mapped.Add((AssessmentLevel.Attention,
                    Localizer.T("migrationAssessment.typeUnmapped")));
            // Engine-specific extra facts about this column's source->target path.
            mapped.AddRange((sourceType, NormalizeTarget(targetType)) switch
            {
                (DatabaseType.SqlServer, DatabaseType.PostgreSql) => MssqlToPostgresFindings(col),
                (DatabaseType.PostgreSql or DatabaseType.TimescaleDb, DatabaseType.SqlServer) =>
                    PostgresToMssqlFindings(col),
                _ => [],
            });
            // Identity columns are always flagged, whatever the engine pair.
            if (col.IsIdentity)
                mapped.Add((AssessmentLevel.Attention,
                    Localizer.T("migrationAssessment.identityColumn")));
            // Column names use the same dialect quoting comparison as table names, and the same
            // localized note.
            if (target.QuoteIfNeeded(col.ColumnName) != col.ColumnName)
                mapped.Add((AssessmentLevel.Attention,
                    Localizer.T("migrationAssessment.tableNameNeedsQuotes")));
            // A column with no notes yields exactly one Ok finding with an empty note, so every
            // column contributes at least one finding.
            if (mapped.Count == 0)
            {
                yield return new MigrationFinding(table, col.ColumnName, srcType, tgtType,
                    AssessmentLevel.Ok, "");
                continue;
            }
            // A column with notes yields one finding per note and no Ok finding. A column with two
            // notes appears twice.
            foreach (var (level, note) in mapped)
                yield return new MigrationFinding(table, col.ColumnName, srcType, tgtType,
                    level, note);
        }
    }

    /// <summary>A PostgreSQL-compatible target is assessed as PostgreSQL.</summary>
    private static DatabaseType NormalizeTarget(DatabaseType type) =>
        type == DatabaseType.TimescaleDb ? DatabaseType.PostgreSql : type;

    /// <summary>Facts about the source&#8596;target engine pair itself, independent of any
    /// specific table.</summary>
    private static IEnumerable<MigrationFinding> EngineFindings(
        DatabaseType sourceType, DatabaseType targetType) =>
        (sourceType, NormalizeTarget(targetType)) switch
        {
            (DatabaseType.SqlServer, DatabaseType.PostgreSql) =>
            [
                new MigrationFinding(EngineTableKey, null, "", "",
                    AssessmentLevel.Attention, Localizer.T("migrationAssessment.clickhouseMergetreeOnlyCaveat")),
            ],
            (DatabaseType.PostgreSql or DatabaseType.TimescaleDb, DatabaseType.SqlServer) =>
            [
                new MigrationFinding(EngineTableKey, null, "", "",
                    AssessmentLevel.Attention, Localizer.T("migrationAssessment.clickhouseTargetNoForeignKeys")),
            ],
            _ => [],
        };

    /// <summary>Source type as shown in findings: fractional-second types carry their scale.</summary>
    private static string DisplayType(ColumnSchema c)
    {
        // The type name is trimmed and lower-cased only for matching. The output keeps the
        // original casing.
        var t = c.DataType.Trim().ToLowerInvariant();
        var bare = t is "datetime2" or "datetimeoffset" or "time";
        var scale = bare ? c.NumericScale : null;
        // With scale 7, "DateTime2" is shown as "DateTime2(7)". Other types, or a null scale, fall
        // back to the column's own DisplayType.
        return scale is { } s ? $"{c.DataType}({s})" : c.DisplayType;
    }

    /// <summary>
    /// When there is no dot, LastIndexOf returns -1 and the whole name is kept. "dbo.Orders"
    /// becomes "Orders".
    /// </summary>
    private static string UnqualifiedName(string table) =>
        table.Substring(table.LastIndexOf('.') + 1);

    private static IEnumerable<(AssessmentLevel Level, string Note)> MssqlToPostgresFindings(ColumnSchema c)
    {
        // Normalizing here lets mixed-case or padded type names match the lower-case cases below.
        var dt = c.DataType.Trim().ToLowerInvariant();
        switch (dt)
        {
            case "datetime2":
            case "datetimeoffset":
            case "time":
                // Only a scale of exactly 7 is flagged. Scales up to 6, or a null scale, add
                // nothing.
                if (c.NumericScale == 7)
                    yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.datetime2SubMicrosecondsLost"));
                break;
            case "money":
            case "smallmoney":
                yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.moneyMapsTo4DecimalDecimal"));
                break;
            case "sql_variant":
                yield return (AssessmentLevel.Blocker, Localizer.T("migrationAssessment.sqlVariantUnmapped"));
                break;
            case "geometry":
            case "geography":
            case "hierarchyid":
                yield return (AssessmentLevel.Blocker, Localizer.T("migrationAssessment.spatialUnmapped"));
                break;
            case "timestamp":
            case "rowversion":
                yield return (AssessmentLevel.Attention,
                    Localizer.T("migrationAssessment.rowversionTimestampMapsBinaryNotMonotonic"));
                break;
            case "vector":
                yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.vectorNotMirrored"));
                break;
            case "text":
            case "ntext":
            case "image":
                yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.legacyLobTo1gbCap"));
                break;
            case "xml":
                yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.xmlUnmapped"));
                break;
        }
        // This check runs after the switch. A datetimeoffset with scale 7 therefore gets two
        // notes.
        if (dt == "datetimeoffset")
            yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.datetimeoffsetMovesClock"));
        // A MaxLength of -1 marks the unbounded form and is flagged only for these three type
        // names.
        if (c.MaxLength == -1 && (dt == "varchar" || dt == "nvarchar" || dt == "varchar2"))
            yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.maxLengthMapsToUnboundedText"));
    }

    private static IEnumerable<(AssessmentLevel Level, string Note)> PostgresToMssqlFindings(ColumnSchema c)
    {
        // Matching uses the same trimmed lower-case form, including multi-word names such as the
        // time-zone timestamp type.
        var dt = c.DataType.Trim().ToLowerInvariant();
        switch (dt)
        {
            case "array":
                yield return (AssessmentLevel.Blocker, Localizer.T("migrationAssessment.arrayUnmapped"));
                break;
            case "user-defined":
                yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.userDefinedType"));
                break;
            case "interval":
                yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.intervalUnmapped"));
                break;
            case "cidr":
            case "inet":
            case "macaddr":
            case "macaddr8":
                yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.networkTypeAsText"));
                break;
            case "json":
            case "jsonb":
                yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.jsonAsText"));
                break;
            case "timestamp with time zone":
                yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.timestamptzOffset"));
                break;
            case "numeric":
                // Precision null or 0 gives an attention note, and above 38 gives a blocker. For
                // example, precision 40 is a blocker, and 1 through 38 add nothing.
                if ((c.NumericPrecision ?? 0) == 0)
                    yield return (AssessmentLevel.Attention, Localizer.T("migrationAssessment.decimalNoPrecisionUnmapped"));
                else if (c.NumericPrecision > 38)
                    yield return (AssessmentLevel.Blocker, Localizer.T("migrationAssessment.decimalExceedsTargetMaxPrecision"));
                break;
        }
    }
}
