/*
 * Builds Oracle SQL text for a data migration: identifier quoting, keyset-paged SELECTs,
 * single-row MERGE upserts, catalog queries for tables, columns and foreign keys, type mapping and
 * procedure calls. The overrides here plug Oracle-specific pieces such as QuotePart, TextLength
 * and MapCategory into SqlDialectBase, which supplies QuoteIdentifier, ParamName, KeyMatch and
 * BuildPageWhere. The catalog queries expect the caller to bind :tableName, and the column query
 * also expects :schemaName.
 */
using System.Globalization;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.Dialects;

/// <summary>
/// Oracle dialect. Double-quoted identifiers, ":" binds, paging via FETCH, MERGE upserts.
/// <para>
/// Procedures are invoked through an anonymous block, <c>BEGIN proc(:1, :2); END;</c>;
/// functions are not supported as migration routines.
/// </para>
/// </summary>
public sealed class OracleDialect : SqlDialectBase
{
    public override DatabaseType TargetType => DatabaseType.OracleDatabase;

    protected override string TextLength(string column) => "DBMS_LOB.GETLENGTH(" + column + ")";

    public override string ParameterPrefix => ":";

    protected override char QuoteStartChar => '"';
    protected override char QuoteEndChar => '"';
    /// <summary>
    /// Multi-row INSERT and upsert are reported as unsupported, so code that checks these flags
    /// sends one row per statement.
    /// </summary>
    public override int MaxParametersPerCommand => 500;
    public override bool SupportsMultiRowInsert => false;
    public override bool SupportsMultiRowUpsert => false;

    /// <summary>
    /// An Oracle DATE column carries a time part, so its watermark is emitted as a full
    /// timestamp literal; every other value takes the base formatting.
    /// </summary>
    public override string FormatWatermark(object value, ColumnSchema column)
    {
        // The type name is trimmed and compared case-insensitively, so "date " or "Date" also
        // match. The literal keeps whole seconds and drops any fractional part, while TIMESTAMP
        // columns take the base formatting.
        if (value is DateTime dt && column.DataType.Trim().Equals("DATE", StringComparison.OrdinalIgnoreCase))
            return "TIMESTAMP '" + dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        return base.FormatWatermark(value, column);
    }

    protected override string QuotePart(string part)
    {
        // Trimming comes first so that surrounding spaces affect neither the quoted check nor the
        // character test.
        part = part.Trim();
        // Already quoted - keep as-is, else the doubling rule below turns each quote into two
        // and breaks the statement.
        if (IsSafelyQuoted(part, '"', '"'))
            return part;
        // Oracle folds unquoted identifiers to UPPERCASE; a name made only of letters, digits,
        // '_', '$' and '#' is emitted UPPERCASE, anything else stays a quoted identifier verbatim.
        if (part.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '$' && c != '#'))
            return '"' + part.Replace("\"", "\"\"") + '"';
        // Every plain name loses its case here: "order_id" and "OrderId" both come out unquoted as
        // ORDER_ID and ORDERID. A name like "Order Id" contains a space, so it went out quoted
        // above with its case kept.
        return part.ToUpperInvariant();
    }

    /// <summary>
    /// The row offset is always 0 because BuildPageWhere places the last-key predicate in the WHERE
    /// clause, and FETCH NEXT caps the page at pageSize rows.
    /// </summary>
    public override string BuildSelectPage(DataOrigin source, string keyColumn, bool hasLastKey,
        string whereClause, int pageSize, IReadOnlyList<string>? projection = null)
        => $"SELECT {SelectList(projection)} FROM {OriginExpr(source)}"
           + BuildPageWhere(keyColumn, hasLastKey, whereClause)
           + $" ORDER BY {QuoteIdentifier(keyColumn)} OFFSET 0 ROWS FETCH NEXT {pageSize} ROWS ONLY";

    // Keyset predicate + multi-column ORDER BY.
    public override string BuildSelectPage(DataOrigin source, IReadOnlyList<string> keyColumns, bool hasLastKey,
        string? whereClause, int pageSize, IReadOnlyList<string>? projection = null)
        => $"SELECT {SelectList(projection)} FROM {OriginExpr(source)}"
           + BuildPageWhere(keyColumns, hasLastKey, whereClause)
           + $" ORDER BY {string.Join(", ", keyColumns.Select(QuoteIdentifier))}"
           + $" OFFSET 0 ROWS FETCH NEXT {pageSize} ROWS ONLY";

    /// <summary>
    /// rowCount is not used, so the statement always covers one row. This matches
    /// SupportsMultiRowUpsert being false.
    /// </summary>
    public override string BuildUpsert(string tableName, IReadOnlyList<string> columns,
        string keyColumn, int rowCount, bool updateOnMatch = true)
    {
        var nonKey = KeyList.NonKey(columns, keyColumn);
        // Parameter i is aliased to column i, so bound values must follow the order of the columns
        // list.
        var sel = string.Join(", ", columns.Select((c, i) => ParamName(i) + " AS " + QuoteIdentifier(c)));
        var sb = new System.Text.StringBuilder();
        // Selecting from dual turns the bound parameters into a one-row source s, which is matched
        // against target d on the key.
        sb.Append("MERGE INTO ").Append(QuoteIdentifier(tableName)).Append(" d USING (SELECT ").Append(sel)
          .Append(" FROM dual) s ON (").Append(KeyMatch("d.", "s.", keyColumn)).Append(')');
        // If the key is the only column, or updateOnMatch is false, there is no UPDATE branch, so
        // matched rows are left unchanged and only new keys are inserted.
        if (nonKey.Count > 0 && updateOnMatch)
            sb.Append(" WHEN MATCHED THEN UPDATE SET ")
              .Append(string.Join(", ", nonKey.Select(c => "d." + QuoteIdentifier(c) + " = s." + QuoteIdentifier(c))));
        sb.Append(" WHEN NOT MATCHED THEN INSERT (").Append(ColumnList(columns)).Append(") VALUES (")
          .Append(string.Join(", ", columns.Select(c => "s." + QuoteIdentifier(c)))).Append(')');
        return sb.ToString();
    }

    /// <summary>
    /// TABLE_TYPE is a constant because ALL_TABLES holds only tables. Sorting is by table name
    /// alone, so tables with the same name in different owners end up next to each other.
    /// </summary>
    public override string BuildGetTables() =>
        "SELECT t.OWNER AS TABLE_SCHEMA, t.TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM ALL_TABLES t WHERE t.OWNER NOT IN " +
        "('SYS','SYSTEM','XDB','DBSNMP','OUTLN','ORDSYS','APPQOSSYS','WMSYS','OJVMSYS','CTXSYS','MDSYS','EXFSYS') " +
        "ORDER BY t.TABLE_NAME";

    /// <summary>
    /// If :schemaName is null, NVL compares OWNER with itself, so every owner matches. CHAR_LENGTH
    /// gives the length in characters, not bytes.
    /// </summary>
    public override string BuildGetColumns(string tableName) =>
        "SELECT c.COLUMN_NAME AS Name, c.DATA_TYPE AS DataType, c.CHAR_LENGTH AS MaxLength, " +
        "c.DATA_PRECISION AS NumericPrecision, c.DATA_SCALE AS NumericScale, " +
        "CASE WHEN c.NULLABLE = 'Y' THEN 1 ELSE 0 END AS IsNullable " +
        "FROM ALL_TAB_COLUMNS c WHERE c.TABLE_NAME = :tableName AND c.OWNER = NVL(:schemaName, c.OWNER) ORDER BY c.COLUMN_ID";

    /// <summary>
    /// The user_ views only cover tables owned by the connected user. The table name comes from the
    /// :tableName bind, not from the argument.
    /// </summary>
    public override string BuildGetForeignKeyColumns(string tableName) =>
        "SELECT column_name FROM user_cons_columns " +
        "WHERE constraint_name IN (SELECT constraint_name FROM user_constraints WHERE constraint_type = 'R' " +
        "AND table_name = :tableName)";

    /// <summary>
    /// Joining on position pairs each column of a composite foreign key with the referenced column
    /// in the same position. "Column" is quoted so the alias keeps its exact case.
    /// </summary>
    public override string BuildGetForeignKeyRefs(string tableName) =>
        "SELECT cc.column_name AS \"Column\", rc.table_name AS RefTable, rcc.column_name AS RefColumn " +
        "FROM user_constraints c JOIN user_cons_columns cc ON cc.constraint_name = c.constraint_name " +
        "JOIN user_constraints rc ON rc.constraint_name = c.r_constraint_name " +
        "JOIN user_cons_columns rcc ON rcc.constraint_name = rc.constraint_name AND rcc.position = cc.position " +
        "WHERE c.constraint_type = 'R' AND c.table_name = :tableName";

    /// <summary>
    /// A Decimal precision of 1 to 38 is kept: precision 12 with no scale gives NUMBER(12,0), and a
    /// null, 0 or 40 gives NUMBER(19,6). A Text length of 1 to 2000 gives NVARCHAR2(n), while 4000
    /// or an unknown length gives NCLOB.
    /// </summary>
    protected override string MapCategory(TypeCategory category, ColumnSchema c) => category switch
    {
        TypeCategory.Boolean      => "NUMBER(1)",
        TypeCategory.Int16 => "NUMBER(5)",
        TypeCategory.Int32      => "NUMBER(10)",
        TypeCategory.Int64   => "NUMBER(19)",
        TypeCategory.Decimal      => c.NumericPrecision is > 0 and <= 38 ? $"NUMBER({c.NumericPrecision},{c.NumericScale ?? 0})" : "NUMBER(19,6)",
        TypeCategory.Double        => "BINARY_DOUBLE",
        TypeCategory.DateTime     => "TIMESTAMP",
        TypeCategory.Date         => "DATE",
        TypeCategory.Time         => "TIMESTAMP",
        TypeCategory.Guid         => "RAW(16)",
        TypeCategory.Text         => c.MaxLength is > 0 and <= 2000 ? $"NVARCHAR2({c.MaxLength})" : "NCLOB",
        TypeCategory.Binary       => "BLOB",
        TypeCategory.Json         => "NCLOB",
        _                         => "NCLOB"
    };

    /// <summary>
    /// Procedures run inside an anonymous PL/SQL block; functions are rejected.
    /// </summary>
    public override string BuildRoutineCall(RoutineInfo routine)
    {
        // A function is rejected before any SQL is built.
        if (routine.Kind == RoutineKind.Function)
            throw new NotSupportedException("Oracle migration routines must be procedures (BEGIN proc(...); END; cannot return a function result).");
        // The routine name is inserted exactly as given, without quoting. With no parameters the
        // call is BEGIN name(); END;
        return routine.Parameters.Count > 0
            ? $"BEGIN {routine.Name}({RoutineArguments(routine)}); END;"
            : "BEGIN " + routine.Name + "(); END;";
    }
}
