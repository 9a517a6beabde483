/*
 * Builds IRIS SQL in which every parameter is a bare positional '?', so the values must be bound
 * in the order their placeholders appear in the text. Page queries collect the caller's filter and
 * a keyset bound into one predicate list and add TOP n with a key ORDER BY. Upserts take one row
 * per statement, either UPDATE OR INSERT or an insert guarded by NOT EXISTS. Table and column
 * discovery use INFORMATION_SCHEMA, and MapCategory turns logical categories into IRIS DDL.
 */
using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.Dialects;

/// <summary>
/// InterSystems IRIS / Caché dialect.
///
/// Uses ANSI double-quoted identifiers, "SELECT TOP n" page queries, positional '?' parameters and a
/// native upsert; rows are written one at a time.
/// </summary>
public sealed class IrisDialect : SqlDialectBase
{
    private readonly DatabaseType _type;

    /// <summary>
    /// The constructor stores the target type and TargetType reports it, so the same dialect can
    /// serve whichever DatabaseType the caller passes; it defaults to Iris.
    /// </summary>
    public IrisDialect(DatabaseType type = DatabaseType.Iris) => _type = type;

    public override DatabaseType TargetType => _type;
    protected override char QuoteStartChar => '"';
    protected override char QuoteEndChar => '"';

    public override int MaxParametersPerCommand => 1000;

    public override bool SupportsMultiRowInsert => false;
    public override bool SupportsMultiRowUpsert => false;

    public override string FormatWatermark(object value, ColumnSchema column)
    {
        if (value is not DateTime d) return base.FormatWatermark(value, column);

        return $"'{d.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)}'";
    }

    public override string ParameterPrefix => "?"; // IRIS native '?'

    /// <summary>
    /// The index is ignored, so nothing in the text ties a placeholder to a value except its
    /// position.
    /// </summary>
    public override string ParamName(int index) => "?"; // IRIS native '?'

    public override string BuildSelectPage(DataOrigin source, string keyColumn, bool hasLastKey, string? whereClause, int pageSize, IReadOnlyList<string>? projection = null)
    {
        // TOP takes the page size as a literal; the keyset bound is the only parameter.
        var preds = new List<string>();
        // The caller's filter is wrapped in parentheses so an OR inside it cannot combine with the
        // keyset bound. For example, a = 1 OR b = 2 becomes (a = 1 OR b = 2) AND key > ?.
        if (!string.IsNullOrWhiteSpace(whereClause)) preds.Add($"({whereClause})");
        if (hasLastKey) preds.Add($"{QuoteIdentifier(keyColumn)} > ?");

        // With no filter and no last key, the WHERE keyword is left out entirely.
        var where = preds.Count == 0 ? "" : " WHERE " + string.Join(" AND ", preds);
        return $"SELECT TOP {pageSize} {SelectList(projection)} FROM {OriginExpr(source)}{where} ORDER BY {QuoteIdentifier(keyColumn)}";
    }

    public override string BuildSelectPage(DataOrigin source, IReadOnlyList<string> keyColumns, bool hasLastKey, string? whereClause, int pageSize, IReadOnlyList<string>? projection = null)
    {
        var preds = new List<string>();
        if (!string.IsNullOrWhiteSpace(whereClause)) preds.Add($"({whereClause})");
        // BuildSeekPredicate supplies the bound for a composite key, and the ORDER BY below lists
        // the key columns in the same order.
        if (hasLastKey) preds.Add(BuildSeekPredicate(keyColumns));

        var where = preds.Count == 0 ? "" : " WHERE " + string.Join(" AND ", preds);
        return $"SELECT TOP {pageSize} {SelectList(projection)} FROM {OriginExpr(source)}{where} ORDER BY {string.Join(", ", keyColumns.Select(QuoteIdentifier))}";
    }

    public override string BuildUpsert(string tableName, IReadOnlyList<string> columns, string keyColumn, int rowCount, bool updateOnMatch = true)
    {
        var table = QuoteIdentifier(tableName);
        var colList = ColumnList(columns);

        // This branch does not use rowCount and binds exactly one VALUES row.
        if (updateOnMatch)
            return $"UPDATE OR INSERT {table} ({colList}) VALUES ({ValuesClause(columns.Count, 1)}";

        // Insert-if-absent: the bound row is selected as a derived table and inserted only when no row
        // with the same key exists.
        var paramCols = string.Join(", ", columns.Select(c => $"? AS {QuoteIdentifier(c)}"));
        // With columns Id and Name, the parameters are selected as a derived row n (? AS Id, ? AS
        // Name) and its columns are read back as n.Id and n.Name. The values bind in the order of
        // the columns list.
        var nameCols = string.Join(", ", columns.Select(c => $"n.{QuoteIdentifier(c)}"));
        // The insert runs only when KeyMatch finds no existing row t whose key equals the key of
        // n, so an existing row stays untouched.
        return
            $"INSERT INTO {table} ({colList}) SELECT {nameCols} FROM (SELECT {paramCols}) AS n "
            + $"WHERE NOT EXISTS (SELECT 1 FROM {table} AS t WHERE {KeyMatch("t.", "n.", keyColumn)})";
    }

    /// <summary>
    /// Only base tables in the DATA schema are listed.
    /// </summary>
    public override string BuildGetTables() =>
        "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'DATA' AND TABLE_TYPE = 'BASE TABLE'";

    // IRIS exposes the ANSI INFORMATION_SCHEMA.COLUMNS view.
    public override string BuildGetColumns(string tableName) => SqlDialectBase.InformationSchemaColumnsBase;

    // Map a logical category to IRIS / Caché DDL.
    protected override string MapCategory(TypeCategory category, ColumnSchema c) => category switch
    {
        TypeCategory.Boolean  => "BIT",
        TypeCategory.Int32  => "INTEGER",
        TypeCategory.Int64    => "BIGINT",
        TypeCategory.Decimal  => (c.NumericPrecision is { } p and > 0)
                                     ? $"DECIMAL({p},{c.NumericScale ?? 0})"
                                     : "DECIMAL(38,4)",
        TypeCategory.Double     => "DOUBLE",
        TypeCategory.Int16 => "SMALLINT",
        TypeCategory.DateTime => "DATETIME",
        TypeCategory.Date     => "DATE",
        TypeCategory.Time     => "TIME",
        TypeCategory.Text     => (c.MaxLength is { } n and > 0 and <= 32000) ? $"VARCHAR({n})" : "LONGVARCHAR",
        TypeCategory.Guid     => "VARCHAR(36)",
        TypeCategory.Binary   => "LONGVARBINARY",
        TypeCategory.Json     => "LONGVARCHAR",
        TypeCategory.UnboundedText      => "LONGVARCHAR",
        // Unrecognized types fall back to LONGVARCHAR.
        _                     => "LONGVARCHAR",
    };
}
