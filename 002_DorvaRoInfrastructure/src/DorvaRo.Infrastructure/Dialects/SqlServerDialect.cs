/*
 * Produces SQL Server T-SQL text for a data-copy engine: keyset-paged reads, MERGE upserts from
 * inline VALUES or a staging table, OPENJSON key lookups, catalog queries over sys views, DDL type
 * mapping and procedure calls. Base-class helpers such as QuoteIdentifier, SelectList, KeyMatch,
 * ColumnList and ValuesClause supply the shared pieces, and this class fills in SQL Server syntax
 * around them. Catalog queries bind the table name as @p0 rather than inlining it. The staging
 * path runs in steps: build the staging index, count rows new to the target, then merge.
 */
using System.Globalization;
using System.Text;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.Dialects;

/// <summary>Microsoft SQL Server dialect (TSQL). Uses @-named parameters and square brackets.</summary>
public sealed class SqlServerDialect : SqlDialectBase
{
    /// <summary>
    /// LEN ignores trailing spaces, so values that differ only in trailing blanks report the same
    /// length.
    /// </summary>
    protected override string TextLength(string column) => $"LEN({column})";
    // CHECKSUM_AGG returns int (INT32 min is valid). Use SUM of CHECKSUM and compare to BIGINT on PG.
    public override string? BuildChecksum(string tableName, IReadOnlyList<string> columns) =>
        columns.Count == 0 ? null : $"SELECT COUNT(*), SUM({string.Join(" + ", columns.Select(col => $"CASE WHEN {QuoteIdentifier(col)} IS NULL THEN 0 ELSE CAST(CHECKSUM({QuoteIdentifier(col)}) AS BIGINT) END"))}) FROM {QuoteIdentifier(tableName)}";

    public override DatabaseType TargetType => DatabaseType.SqlServer;
    protected override char QuoteStartChar => '[';
    protected override char QuoteEndChar   => ']';

    /// <summary>
    /// If each row binds one parameter per column, a 6-column batch fits 100 rows under this cap.
    /// </summary>
    public override int MaxParametersPerCommand => 600; // 2100 limit, leave room

    /// <summary>
    /// TOP is applied after ORDER BY on the key, so each page holds the lowest remaining keys,
    /// which is what keyset paging relies on.
    /// </summary>
    public override string BuildSelectPage(
        DataOrigin source, string keyColumn, bool hasLastKey, string? whereClause, int pageSize,
        IReadOnlyList<string>? projection = null)
        => $"SELECT TOP {pageSize} {SelectList(projection)} FROM {OriginExpr(source)}{BuildPageWhere(keyColumn, hasLastKey, whereClause)} ORDER BY {QuoteIdentifier(keyColumn)}";

    /// <summary>
    /// The composite-key overload orders by every key column in the given order, so the page
    /// boundary follows the same column order that BuildPageWhere receives.
    /// </summary>
    public override string BuildSelectPage(
        DataOrigin source, IReadOnlyList<string> keyColumns, bool hasLastKey, string? whereClause, int pageSize,
        IReadOnlyList<string>? projection = null)
        => $"SELECT TOP {pageSize} {SelectList(projection)} FROM {OriginExpr(source)}{BuildPageWhere(keyColumns, hasLastKey, whereClause)} ORDER BY {string.Join(", ", keyColumns.Select(QuoteIdentifier))}";

    /// <summary>
    /// Merges rowCount rows of inline VALUES into the table in one statement, matching on
    /// keyColumn.
    /// </summary>
    public override string BuildUpsert(string tableName, IReadOnlyList<string> columns, string keyColumn, int rowCount, bool updateOnMatch = true)
    {
        // Key columns are excluded from SET, since the key is what the ON clause matches on.
        var updateCols = KeyList.NonKey(columns, keyColumn);

        var sb = new StringBuilder();

        sb.Append("MERGE INTO ").Append(QuoteIdentifier(tableName))
        .Append(" AS target USING (VALUES ").Append(ValuesClause(columns.Count, rowCount)).Append(") AS source (")
        .Append(ColumnList(columns)).Append(')').Append(" ON ").Append(KeyMatch("target", "source", keyColumn));

        // With no non-key columns or updateOnMatch false, WHEN MATCHED is omitted, so existing
        // rows stay untouched and only new keys are inserted.
        if (updateCols.Count > 0 & updateOnMatch)
        {
            sb.Append(" WHEN MATCHED THEN UPDATE SET ")
            .AppendJoin(", ", updateCols.Select(col => $"{QuoteIdentifier(col)} = source.{QuoteIdentifier(col)}"));
        }

        // T-SQL requires a MERGE statement to end with a semicolon, hence the trailing ";".
        sb.Append(" WHEN NOT MATCHED THEN INSERT (").Append(ColumnList(columns)).Append(") VALUES (")
        .AppendJoin(", ", columns.Select(col => $"source.{QuoteIdentifier(col)}")).Append(");");

        return sb.ToString();
    }

    /// <summary>
    /// The seven fraction digits keep full 100 ns DateTime ticks, the invariant culture keeps
    /// separators fixed whatever the locale, and the DATETIME2(7) cast stops the literal being
    /// rounded as datetime. Other values fall back to the base formatting.
    /// </summary>
    public override string FormatWatermark(object value, ColumnSchema column)
        => value is DateTime dt ? $"CAST('{dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture)}' AS DATETIME2(7))" : base.FormatWatermark(value, column);

    /// <summary>
    /// COUNT_BIG returns bigint, so counts above the int range of about 2.1 billion do not
    /// overflow.
    /// </summary>
    public override string CountExpression => "COUNT_BIG(*)";

    /// <summary>Source rows whose key is absent from the target.</summary>
    public string BuildCountNewInStaging(string targetTable, string stagingTable, string keyColumn)
        => $"SELECT COUNT_BIG(*) FROM {stagingTable} AS source WHERE NOT EXISTS (SELECT 1 FROM {QuoteIdentifier(targetTable)} AS target WHERE {KeyMatch("target", "source", keyColumn)})";

    // --- Bulk import via OPENJSON ---------------------------------------------------
    // One JSON param (the whole key chunk) replaces a multi-row inline VALUES list.

    /// <summary>Inner base-type expression (e.g. <c>nvarchar(50)</c>) for an OPENJSON WITH column.</summary>
    public static string? JsonWithType(string baseType, short maxLength, byte precision, byte scale)
        => baseType.ToLowerInvariant() switch
        {
            "int"            => baseType.ToLowerInvariant(),
            "bigint"         => baseType.ToLowerInvariant(),
            "smallint"       => baseType.ToLowerInvariant(),
            "tinyint"        => baseType.ToLowerInvariant(),
            "bit"            => baseType.ToLowerInvariant(),
            "float" or "real" => baseType.ToLowerInvariant(),
            "decimal" or "numeric" => $"decimal({precision},{scale})",
            "money"          => "money",
            "smallmoney"     => "smallmoney",
            "datetime" or "smalldatetime" or "date" => "datetime2",
            "datetime2"      => $"datetime2({scale})",
            "datetimeoffset" => $"datetimeoffset({scale})",
            "time"           => $"time({scale})",
            "char" or "varchar" => $"varchar({(maxLength == -1 ? "max" : (maxLength / 1).ToString(CultureInfo.InvariantCulture))})",
            "nchar" or "nvarchar" => $"nvarchar({(maxLength == -1 ? "max" : (maxLength / 2).ToString(CultureInfo.InvariantCulture))})",
            "uniqueidentifier" => "uniqueidentifier",
            _                => null,
        };

    /// <summary>
    /// Build an OPENJSON source for the key chunk: a single <c>?</c> param that takes the
    /// JSON payload as its Value. <c>columns</c> is [(name, typeExpr)] in the order of keys.
    /// </summary>
    public string BuildJsonSource(IReadOnlyList<(string Name, string TypeExpr)> columns)
        => $"OPENJSON(?) WITH ({string.Join(", ", columns.Select(FormatJsonColumn))}) AS j";

    /// <summary>
    /// The JSON path escapes backslashes and quotes and turns dots into underscores, so a column
    /// "a.b" reads '$."a_b"' and the payload must use that key, while the output column keeps the
    /// quoted name "a.b".
    /// </summary>
    private string FormatJsonColumn((string Name, string TypeExpr) column)
        => $"{QuoteIdentifier(column.Name)} {column.TypeExpr} '$.\"{column.Name.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace(".", "_")}\"'";

    /// <summary>
    /// Takes the rows whose single key appears in the OPENJSON source. The source must expose a
    /// column with the same name as keyColumn.
    /// </summary>
    public string BuildSelectByJsonKeys(string tableName, string keyColumn, string jsonSource, IReadOnlyList<string> projection)
        => $"SELECT {SelectList(projection)} FROM {QuoteIdentifier(tableName)} WHERE {QuoteIdentifier(keyColumn)} IN (SELECT {QuoteIdentifier(keyColumn)} FROM {jsonSource})";

    /// <summary>MERGE INTO targetTable USING stagingTable ON keyColumn WHEN MATCHED THEN UPDATE ... (when updateOnMatch) WHEN NOT MATCHED THEN INSERT.</summary>
    public string BuildMergeFromStaging(string targetTable, string stagingTable, IReadOnlyList<string> columns, string keyColumn, bool updateOnMatch)
    {
        // As in BuildUpsert, only non-key columns are updated on a match.
        var updateCols = KeyList.NonKey(columns, keyColumn);
        var sb = new StringBuilder();
        // stagingTable is inserted as given, unquoted, so it must already be valid SQL text, such
        // as a temp-table name.
        sb.Append("MERGE INTO ").Append(QuoteIdentifier(targetTable))
        .Append(" AS target USING ").Append(stagingTable)
        .Append(" AS source ON ").Append(KeyMatch("target", "source", keyColumn));
        // Leaving out WHEN MATCHED turns the merge into insert-only for keys absent from the
        // target.
        if (updateCols.Count > 0 & updateOnMatch)
        { 
            sb.Append(" WHEN MATCHED THEN UPDATE SET ")
            .AppendJoin(", ", updateCols.Select(col => $"{QuoteIdentifier(col)} = source.{QuoteIdentifier(col)}"));
        }

        // The INSERT copies all columns, key included, from the staging row.
        sb.Append(" WHEN NOT MATCHED THEN INSERT (").Append(ColumnList(columns)).Append(") VALUES (")
        .AppendJoin(", ", columns.Select(col => $"source.{QuoteIdentifier(col)}")).Append(");");

        return sb.ToString();
    }

    /// <summary>Index on the staging table's key column. Backs the MERGE ON match (a
    /// scan/spool otherwise) and the staging count / staging-reads.</summary>
    public string BuildStagingKeyIndex(string stagingTable, string keyColumn)
    {
        // Dots become underscores so the index name is one identifier, e.g. staging "dbo.stg_x"
        // with key "id" gives ix_dbo_stg_x_id.
        var safe = ("ix_" + stagingTable).Replace(".", "_");
        // Only the first column of a composite key is indexed.
        keyColumn = KeyList.Split(keyColumn)[0];
        var safeKey = keyColumn.Replace(".", "_");
        return $"CREATE NONCLUSTERED INDEX {safe}_{safeKey} ON {stagingTable} ({QuoteIdentifier(keyColumn)});";
    }

    /// <summary>
    /// is_ms_shipped = 0 drops tables shipped with SQL Server. Every row is labelled 'BASE TABLE'
    /// because sys.tables holds only user tables.
    /// </summary>
    public override string       BuildGetTables()
        => """
            SELECT s.name AS TABLE_SCHEMA
                 , t.name AS TABLE_NAME
                 , 'BASE TABLE' AS TABLE_TYPE
            FROM sys.tables    t
            JOIN sys.schemas   s ON t.schema_id = s.schema_id
            WHERE t.is_ms_shipped = 0
            ORDER BY s.name, t.name
            """;
    /// <summary>
    /// Matches by table name alone, so tables with the same name in different schemas return their
    /// columns together. max_length is in bytes, -1 for max, which is why JsonWithType halves it
    /// for nchar and nvarchar.
    /// </summary>
    public override string BuildGetColumns(string tableName)
        => """
            SELECT c.name                                                          AS col_name
                 , TYPE_NAME(c.user_type_id)                                        AS type_name
                 , c.max_length
                 , c.precision                                                      AS num_precision
                 , c.scale                                                          AS num_scale
                 , c.is_nullable
                 , c.is_identity
                 , CAST(OBJECT_DEFINITION(c.default_object_id) AS NVARCHAR(4000))   AS default_def
                 , COLUMNPROPERTY(c.object_id, c.name, 'IsComputed')               AS is_computed
            FROM sys.columns c
            JOIN sys.tables  t ON c.object_id = t.object_id
            WHERE t.name = @p0
            ORDER BY c.column_id
            """;
    /// <summary>
    /// Returns one row per column taking part in any foreign key, so a column in two keys appears
    /// twice.
    /// </summary>
    public override string BuildGetForeignKeyColumns(string tableName)
        => """
            SELECT COL_NAME(fc.parent_object_id, fc.parent_column_id) AS col_name
            FROM sys.foreign_key_columns fc
            JOIN sys.tables t ON fc.parent_object_id = t.object_id
            WHERE t.name = @p0
            """;
    /// <summary>
    /// Included columns are filtered out, and STRING_AGG orders key columns by key_ordinal, giving
    /// a comma list such as "a, b" per index.
    /// </summary>
    public override string BuildGetIndexes(string tableName)
        => """
            SELECT i.name                       AS index_name
                 , i.is_primary_key
                 , i.is_unique
                 , i.type_desc                  AS index_type
                 , STRING_AGG(c.name, ', ') WITHIN GROUP (ORDER BY ic.key_ordinal) AS columns
            FROM sys.indexes          i
            JOIN sys.index_columns    ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
            JOIN sys.columns          c  ON ic.object_id = c.object_id  AND ic.column_id = c.column_id
            JOIN sys.tables           t  ON i.object_id  = t.object_id
            WHERE t.name = @p0 AND ic.is_included_column = 0
            GROUP BY i.name, i.is_primary_key, i.is_unique, i.type_desc
            """;
    /// <summary>
    /// Returns one row only when CREATE TABLE permission is held, otherwise an empty result.
    /// </summary>
    public override string BuildCanCreateTable() => "SELECT CAST(1 AS BIT) WHERE HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'CREATE TABLE') = 1";
    /// <summary>
    /// Both aggregates order by constraint_column_id, so the nth local column pairs with the nth
    /// referenced column in the built FOREIGN KEY text.
    /// </summary>
    public override string BuildGetForeignKeyRefs(string tableName)
        => """
            SELECT t.name AS table_name
                 , fk.name AS constraint_name
                 , 'FOREIGN KEY (' + STRING_AGG(pc.name, ', ') WITHIN GROUP (ORDER BY fkc.constraint_column_id) + ') REFERENCES ' + OBJECT_NAME(fk.referenced_object_id) + '(' + STRING_AGG(rc.name, ', ') WITHIN GROUP (ORDER BY fkc.constraint_column_id) + ')' AS definition
            FROM sys.foreign_keys fk
            JOIN sys.foreign_key_columns fkc ON fk.object_id = fkc.constraint_object_id
            JOIN sys.tables t ON fk.parent_object_id = t.object_id
            JOIN sys.columns pc ON fkc.parent_object_id = pc.object_id AND fkc.parent_column_id = pc.column_id
            JOIN sys.columns rc ON fkc.referenced_object_id = rc.object_id AND fkc.referenced_column_id = rc.column_id
            WHERE t.name = @p0
            GROUP BY t.name, fk.name, fk.referenced_object_id
            """;
    /// <summary>
    /// ON lets explicit values go into an identity column, and SQL Server allows this for only one
    /// table per session at a time.
    /// </summary>
    public override string BuildSetIdentityInsert(string tableName, bool enable)
        => $"SET IDENTITY_INSERT {QuoteIdentifier(tableName)} {(enable ? "ON" : "OFF")}";

    /// <summary>
    /// Decimal precision is capped at 38, SQL Server's maximum, and scale at the capped precision,
    /// e.g. precision 50 and scale 40 give DECIMAL(38,38). A missing or zero precision gives
    /// NUMERIC(18,4).
    /// </summary>
    protected override string MapCategory(TypeCategory category, ColumnSchema c) => category switch
    {
        TypeCategory.Int16         => "SMALLINT",
        TypeCategory.Int32              => "INT",
        TypeCategory.Int64           => "BIGINT",
        TypeCategory.Boolean              => "BIT",
        TypeCategory.Decimal              => c.NumericPrecision is > 0
                                                ? $"DECIMAL({Math.Min(c.NumericPrecision.Value, 38)},{Math.Min(c.NumericScale ?? 0, Math.Min(c.NumericPrecision.Value, 38))})"
                                                : "NUMERIC(18,4)",
        TypeCategory.Double               => "FLOAT",
        TypeCategory.Text            => (c.MaxLength is > 0 and <= 4000 ? $"NVARCHAR({c.MaxLength})" : "NVARCHAR(MAX)"),
        TypeCategory.UnboundedText                 => "NVARCHAR(MAX)",
        TypeCategory.DateTime => "DATETIMEOFFSET",
        TypeCategory.Date                 => "DATE",
        TypeCategory.Time                 => "TIME",
        TypeCategory.Guid                 => "UNIQUEIDENTIFIER",
        _                                 => "NVARCHAR(MAX)",
    };

    /// <summary>
    /// The type codes select procedures and scalar, inline, table-valued and CLR aggregate
    /// functions.
    /// </summary>
    public override string BuildGetRoutines() => SqlDialectBase.InformationSchemaRoutines("ROUTINE_SCHEMA", "'P', 'FN', 'IF', 'TF', 'AF'");

    public override string BuildRoutineCall(RoutineInfo routine)
    {
        // Table-valued functions are not rejected here, only routines of kind Function.
        if (routine.Kind == RoutineKind.Function)
            throw new NotSupportedException("SQL Server scalar functions are per-row only and cannot be run as a source.");
        if (routine.Parameters.Count == 0) return "EXEC " + routine.Name;
        // T-SQL rejects positional arguments after a named one, so names are used only when every
        // parameter has one, e.g. "id" and "@n" give "@id = …, @n = …" with the missing @ added.
        var named = routine.Parameters.All(p => p.Name.Length > 0);
        return "EXEC " + routine.Name + " " + string.Join(", ", routine.Parameters.Select((p, i) =>
            named ? (p.Name.StartsWith('@') ? p.Name : "@" + p.Name) + " = " + ParamName(i) : ParamName(i)));
    }
}
