/*
 * Turns logical table, key and column requests into Firebird SQL strings, filling in the dialect
 * hooks of SqlDialectBase. Identifiers pass through QuotePart, which uppercases simple names so
 * they match Firebird's catalog entries. Reads page forward with FIRST n over a key-ordered scan,
 * and upserts one row per statement with UPDATE OR INSERT ... MATCHING. Schema discovery queries
 * the RDB$ system tables and takes the table name as a bound @tableName parameter. The type
 * mapping runs the other way, from a logical TypeCategory to Firebird DDL.
 */
using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.Dialects;

/// <summary>Firebird dialect: FIRST pagination, UPDATE OR INSERT upserts, RDB$ metadata.</summary>
public sealed class FirebirdDialect : SqlDialectBase
{
    public override DatabaseType TargetType => DatabaseType.Firebird;

    /// <summary>
    /// Each value is cast to DOUBLE PRECISION before SUM, so integer and decimal columns are
    /// totalled as floating point rather than in their declared type.
    /// </summary>
    protected override string NumericSum(string column) => $"SUM(CAST({column} AS DOUBLE PRECISION))";
    protected override char QuoteStartChar => '"';
    protected override char QuoteEndChar => '"';

    public override int MaxParametersPerCommand => 500;
    // A combined "INSERT ... SELECT ... FROM RDB$DATABASE UNION ALL SELECT ..." is awkward and hits the
    // parameter cap, so Firebird keeps the per-row insert path.
    public override bool SupportsMultiRowInsert => false;
    /// <summary>
    /// BuildUpsert always emits a statement for a single row, which matches this flag.
    /// </summary>
    public override bool SupportsMultiRowUpsert => false;

    public override string FormatWatermark(object value, ColumnSchema column)
    {
        // Only DateTime values get the Firebird literal; any other watermark value takes the base
        // formatting.
        if (value is not DateTime d) return base.FormatWatermark(value, column);

        // Firebird reads a quoted literal first: TIMESTAMP/DATE columns accept 'yyyy-MM-dd HH:mm:ss[.fff]'.
        return $"'{d.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)}'";
    }

    /// <summary>
    /// The part is trimmed first. If IsSafelyQuoted accepts it as already wrapped in double quotes,
    /// it is returned unchanged.
    /// </summary>
    protected override string QuotePart(string part)
    {
        part = part.Trim();
        if (IsSafelyQuoted(part, '"', '"')) return part;

        // Firebird folds unquoted identifiers to UPPERCASE. A name made only of letters, digits, '_' and '$'
        // is emitted uppercase bare, so it matches the folded catalog strings; any other name is double-quoted.
        var simple = !part.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '$');
        // For example, order_id becomes ORDER_ID, while my col becomes "my col" and a"b becomes
        // "a""b". Doubling any embedded quote keeps it inside the quoted name.
        // char.IsLetterOrDigit also accepts non-ASCII letters, so those names stay bare as well.
        return simple ? part.ToUpperInvariant() : "\"" + part.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// FIRST takes pageSize as a literal in the text, and BuildPageWhere supplies the keyset bound
    /// and the caller's filter. Ordering by the key column lets the next page start after the last
    /// key read; with pageSize 500 the query opens with SELECT FIRST 500.
    /// </summary>
    public override string BuildSelectPage(DataOrigin source, string keyColumn, bool hasLastKey, string whereClause, int pageSize, IReadOnlyList<string>? projection = null)
        => $"SELECT FIRST {pageSize} {SelectList(projection)} FROM {OriginExpr(source)}{BuildPageWhere(keyColumn, hasLastKey, whereClause)} ORDER BY {QuoteIdentifier(keyColumn)}";

    /// <summary>
    /// For a composite key, rows are ordered by every key column in the order given, so a page
    /// boundary is defined over the whole key.
    /// </summary>
    public override string BuildSelectPage(DataOrigin source, IReadOnlyList<string> keyColumns, bool hasLastKey, string? whereClause, int pageSize, IReadOnlyList<string>? projection = null)
        => $"SELECT FIRST {pageSize} {SelectList(projection)} FROM {OriginExpr(source)}{BuildPageWhere(keyColumns, hasLastKey, whereClause)} ORDER BY {string.Join(", ", keyColumns.Select(QuoteIdentifier))}";

    /// <summary>
    /// rowCount is not used, and each statement carries one VALUES row.
    /// </summary>
    public override string BuildUpsert(string tableName, IReadOnlyList<string> columns, string keyColumn, int rowCount, bool updateOnMatch = true)
    {
        // keyColumn can name more than one key column; KeyList.Split separates them for the
        // MATCHING list, and UPDATE OR INSERT uses that list to decide between updating and
        // inserting.
        if (updateOnMatch)
            return $"UPDATE OR INSERT INTO {QuoteIdentifier(tableName)} ({ColumnList(columns)}) VALUES ({ValuesClause(columns.Count, 1)}) MATCHING ({ColumnList(KeyList.Split(keyColumn))})";

        // Insert-only: a plain single-row insert.
        return BuildInsert(tableName, columns, 1);
    }

    /// <summary>
    /// All rows are removed with a plain DELETE, which leaves the table definition in place.
    /// </summary>
    public override string BuildTruncate(string tableName) => $"DELETE FROM {QuoteIdentifier(tableName)}";

    // RDB$RELATIONS also lists system tables and views; filter to base tables only.
    public override string BuildGetTables() =>
        "SELECT CAST(NULL AS VARCHAR(1)) AS TABLE_SCHEMA, TRIM(RDB$RELATION_NAME) AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM RDB$RELATIONS WHERE (RDB$SYSTEM_FLAG = 0 OR RDB$SYSTEM_FLAG IS NULL) AND RDB$RELATION_TYPE = 0 ORDER BY RDB$RELATION_NAME";

    /// <summary>
    /// Each column row comes from RDB$RELATION_FIELDS joined to its domain in RDB$FIELDS, with
    /// catalog names trimmed of padding. A CASE over the domain's type code, subtype and scale
    /// yields the category, precision, scale and length columns. A column counts as nullable only
    /// when neither the column nor its domain sets a null flag. A column is marked as primary key
    /// only when the table's primary key has exactly one segment and that segment is this column,
    /// so columns of a composite key get 0. Identity, computed and ordinal position are fixed
    /// values, and rows follow RDB$FIELD_POSITION.
    /// </summary>
    public override string BuildGetColumns(string tableName) =>
        "SELECT TRIM(RDB$FIELD_NAME) AS COLUMN_NAME, TRIM(RDB$FIELD_SOURCE) AS DATA_TYPE, "
        + "CAST(CASE f.RDB$FIELD_TYPE "
        + "WHEN 7 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 0 THEN 5 WHEN f.RDB$FIELD_SUB_TYPE = 2 THEN CASE WHEN f.RDB$FIELD_SCALE = 0 THEN 5 ELSE 19 END ELSE 4 END "
        + "WHEN 8 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 0 THEN 6 WHEN f.RDB$FIELD_SUB_TYPE = 2 THEN 19 ELSE 4 END "
        + "WHEN 16 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 0 THEN CASE WHEN f.RDB$FIELD_SCALE = 0 THEN 5 ELSE 19 END ELSE 4 END "
        + "WHEN 10 THEN 6 WHEN 12 THEN 7 WHEN 24 THEN 7 WHEN 13 THEN 7 WHEN 27 THEN 15 "
        + "WHEN 14 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 1 THEN 10 ELSE 11 END ELSE 12 END AS INTEGER) AS DATA_TYPE_CATEGORY, "
        + "CAST(CASE f.RDB$FIELD_TYPE WHEN 7 THEN 2 WHEN 8 THEN 8 WHEN 16 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 2 THEN 18 ELSE 8 END "
        + "WHEN 10 THEN 8 WHEN 12 THEN 24 WHEN 24 THEN 29 WHEN 13 THEN 0 WHEN 27 THEN 0 WHEN 14 THEN CAST(f.RDB$CHARACTER_LENGTH AS INTEGER) ELSE 0 END AS INTEGER) AS NUMERIC_PRECISION, "
        + "CASE WHEN f.RDB$FIELD_TYPE = 16 AND f.RDB$FIELD_SUB_TYPE = 2 THEN 4 ELSE ABS(f.RDB$FIELD_SCALE) END AS NUMERIC_SCALE, "
        + "CAST(CASE f.RDB$FIELD_TYPE WHEN 14 THEN f.RDB$CHARACTER_LENGTH WHEN 37 THEN f.RDB$CHARACTER_LENGTH WHEN 12 THEN 10 WHEN 24 THEN 18 WHEN 13 THEN 4 WHEN 27 THEN 8 "
        + "WHEN 7 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 0 THEN 5 WHEN f.RDB$FIELD_SUB_TYPE = 2 THEN CASE WHEN f.RDB$FIELD_SCALE = 0 THEN 5 ELSE 19 END ELSE 4 END "
        + "WHEN 8 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 0 THEN 6 WHEN f.RDB$FIELD_SUB_TYPE = 2 THEN 19 ELSE 4 END "
        + "WHEN 16 THEN CASE WHEN f.RDB$FIELD_SUB_TYPE = 0 THEN CASE WHEN f.RDB$FIELD_SCALE = 0 THEN 5 ELSE 19 END ELSE 4 END "
        + "WHEN 10 THEN 6 ELSE 0 END AS INTEGER) AS MAX_LENGTH, "
        + "CAST(CASE WHEN r.RDB$NULL_FLAG IS NULL AND f.RDB$NULL_FLAG IS NULL THEN 1 ELSE 0 END AS INTEGER) AS IS_NULLABLE, "
        + "CAST(CASE WHEN COALESCE((SELECT COUNT(*) FROM RDB$RELATION_CONSTRAINTS pk JOIN RDB$INDEX_SEGMENTS pis ON pis.RDB$INDEX_NAME = pk.RDB$INDEX_NAME WHERE pk.RDB$CONSTRAINT_TYPE = 'PRIMARY KEY' AND pk.RDB$RELATION_NAME = r.RDB$RELATION_NAME), 0) = 1 "
        + "AND EXISTS (SELECT 1 FROM RDB$RELATION_CONSTRAINTS pk JOIN RDB$INDEX_SEGMENTS pis ON pis.RDB$INDEX_NAME = pk.RDB$INDEX_NAME WHERE pk.RDB$CONSTRAINT_TYPE = 'PRIMARY KEY' AND pk.RDB$RELATION_NAME = r.RDB$RELATION_NAME AND pis.RDB$FIELD_NAME = r.RDB$FIELD_NAME) THEN 1 ELSE 0 END AS INTEGER) AS IS_PRIMARY_KEY, "
        + "CAST(0 AS INTEGER) AS IS_IDENTITY, CAST(0 AS INTEGER) AS IS_COMPUTED, "
        + "CAST(1 AS INTEGER) AS ORDINAL_POSITION "
        + "FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON r.RDB$FIELD_SOURCE = f.RDB$FIELD_NAME "
        + "WHERE r.RDB$RELATION_NAME = @tableName ORDER BY r.RDB$FIELD_POSITION";

    // Single-column foreign keys only. The columns resolve through the constraints' backing indexes
    // (RDB$RELATION_CONSTRAINTS and RDB$INDEX_SEGMENTS); composite keys are left out.
    public override string BuildGetForeignKeyColumns(string tableName) =>
        "SELECT TRIM(rel.RDB$RELATION_NAME) AS TableName, TRIM(ris.RDB$FIELD_NAME) AS ColumnName, "
        + "TRIM(refRel.RDB$RELATION_NAME) AS ReferencedTable, TRIM(refSeg.RDB$FIELD_NAME) AS ReferencedColumn "
        + "FROM RDB$RELATION_CONSTRAINTS fk "
        + "JOIN RDB$INDEX_SEGMENTS ris ON ris.RDB$INDEX_NAME = fk.RDB$INDEX_NAME "
        + "JOIN RDB$REF_CONSTRAINTS ref ON ref.RDB$CONSTRAINT_NAME = fk.RDB$CONSTRAINT_NAME "
        + "JOIN RDB$RELATION_CONSTRAINTS pk ON pk.RDB$CONSTRAINT_NAME = ref.RDB$CONST_NAME_UQ "
        + "JOIN RDB$INDEX_SEGMENTS refSeg ON refSeg.RDB$INDEX_NAME = pk.RDB$INDEX_NAME "
        + "JOIN RDB$RELATIONS rel ON rel.RDB$RELATION_NAME = fk.RDB$RELATION_NAME "
        + "JOIN RDB$RELATIONS refRel ON refRel.RDB$RELATION_NAME = pk.RDB$RELATION_NAME "
        + "WHERE fk.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY' "
        + "AND COALESCE((SELECT COUNT(*) FROM RDB$INDEX_SEGMENTS c WHERE c.RDB$INDEX_NAME = fk.RDB$INDEX_NAME), 0) = 1 "
        + "AND COALESCE((SELECT COUNT(*) FROM RDB$INDEX_SEGMENTS c WHERE c.RDB$INDEX_NAME = pk.RDB$INDEX_NAME), 0) = 1 "
        + "AND fk.RDB$RELATION_NAME = @tableName";

    /// <summary>
    /// Same joins and single-segment filters as BuildGetForeignKeyColumns, but filtered on the
    /// referenced table, so this lists the keys in other tables that point at tableName.
    /// </summary>
    public override string BuildGetForeignKeyRefs(string tableName) =>
        "SELECT TRIM(rel.RDB$RELATION_NAME) AS TableName, TRIM(ris.RDB$FIELD_NAME) AS ColumnName, "
        + "TRIM(refRel.RDB$RELATION_NAME) AS ReferencedTable, TRIM(refSeg.RDB$FIELD_NAME) AS ReferencedColumn "
        + "FROM RDB$RELATION_CONSTRAINTS fk "
        + "JOIN RDB$INDEX_SEGMENTS ris ON ris.RDB$INDEX_NAME = fk.RDB$INDEX_NAME "
        + "JOIN RDB$REF_CONSTRAINTS ref ON ref.RDB$CONSTRAINT_NAME = fk.RDB$CONSTRAINT_NAME "
        + "JOIN RDB$RELATION_CONSTRAINTS pk ON pk.RDB$CONSTRAINT_NAME = ref.RDB$CONST_NAME_UQ "
        + "JOIN RDB$INDEX_SEGMENTS refSeg ON refSeg.RDB$INDEX_NAME = pk.RDB$INDEX_NAME "
        + "JOIN RDB$RELATIONS rel ON rel.RDB$RELATION_NAME = fk.RDB$RELATION_NAME "
        + "JOIN RDB$RELATIONS refRel ON refRel.RDB$RELATION_NAME = pk.RDB$RELATION_NAME "
        + "WHERE fk.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY' "
        + "AND COALESCE((SELECT COUNT(*) FROM RDB$INDEX_SEGMENTS c WHERE c.RDB$INDEX_NAME = fk.RDB$INDEX_NAME), 0) = 1 "
        + "AND COALESCE((SELECT COUNT(*) FROM RDB$INDEX_SEGMENTS c WHERE c.RDB$INDEX_NAME = pk.RDB$INDEX_NAME), 0) = 1 "
        + "AND refRel.RDB$RELATION_NAME = @tableName";

    /// <summary>
    /// Precision 1 to 18 is kept with its scale, and a missing scale becomes 0, so precision 10 and
    /// scale 2 give DECIMAL(10,2). Precision 30, or no precision, falls back to DECIMAL(38,4). Text
    /// up to 8191 becomes VARCHAR(n), and a longer, zero or missing length becomes BLOB SUB_TYPE
    /// TEXT.
    /// </summary>
    protected override string MapCategory(TypeCategory category, ColumnSchema c) => category switch
    {
        TypeCategory.Boolean  => "BOOLEAN",
        TypeCategory.Int32  => "INTEGER",
        TypeCategory.Int64    => "BIGINT",
        TypeCategory.Decimal  => (c.NumericPrecision is { } p and > 0 and <= 18) ? $"DECIMAL({p},{c.NumericScale ?? 0})" : "DECIMAL(38,4)",
        TypeCategory.Double     => "DOUBLE PRECISION",
        TypeCategory.Int16 => "SMALLINT",
        TypeCategory.DateTime => "TIMESTAMP",
        TypeCategory.Date     => "DATE",
        TypeCategory.Time     => "TIME",
        TypeCategory.Text     => (c.MaxLength is { } n and > 0 and <= 8191) ? $"VARCHAR({n})" : "BLOB SUB_TYPE TEXT",
        TypeCategory.Guid     => "CHAR(36)",
        TypeCategory.Binary   => "BLOB SUB_TYPE BINARY",
        TypeCategory.Json     => "BLOB SUB_TYPE TEXT",
        TypeCategory.UnboundedText      => "BLOB SUB_TYPE TEXT",
        _                     => "BLOB SUB_TYPE TEXT",
    };

    public override string BuildRoutineCall(RoutineInfo routine)
    {
        // Only procedures can be run here; a routine of kind Function throws
        // NotSupportedException.
        if (routine.Kind == RoutineKind.Function)
            throw new NotSupportedException("Firebird functions cannot be called as routines.");

        // RoutineArguments builds the parenthesised list only when there are parameters, and
        // routine.Name is emitted as given, without QuoteIdentifier.
        if (routine.Parameters.Count != 0)
            return $"EXECUTE PROCEDURE {routine.Name}({RoutineArguments(routine)})";

        return "EXECUTE PROCEDURE " + routine.Name;
    }
}
