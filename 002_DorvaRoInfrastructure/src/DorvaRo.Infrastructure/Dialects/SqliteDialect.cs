using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.Dialects;

public sealed class SqliteDialect : SqlDialectBase
{
    public override DatabaseType TargetType => DatabaseType.Sqlite;

    protected override char QuoteStartChar => '"';

    protected override char QuoteEndChar => '"';

    /// <summary>
    /// Casting to text first means numbers and blobs are measured as text, the same as every other
    /// value.
    /// </summary>
    protected override string TextLength(string column) => $"length(cast({column} as text))";

    public override int MaxParametersPerCommand => 900;

    public override string FormatWatermark(object? value, ColumnSchema column) => value switch
    {
        DateTime date => $"'{date.ToString("yyyy-MM-dd HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture)}'",
        _ => base.FormatWatermark(value, column),
    };

    public override bool SupportsMultiRowInsert => false;

    public override bool SupportsMultiRowUpsert => false;

    /// <summary>
    /// Builds the insert with BuildInsert and adds on conflict over the key parts. When every
    /// column is a key part, or updateOnMatch is false, a conflicting row is left as it is.
    /// Otherwise each non-key column takes its incoming value through excluded, for example "name"
    /// = excluded."name".
    /// </summary>
    public override string BuildUpsert(string tableName, IReadOnlyList<string> columns, string keyColumn, int rowCount, bool updateOnMatch = true)
    {
        var nonKeys = KeyList.NonKey(columns, keyColumn);
        var sb = new System.Text.StringBuilder();
        sb.Append(BuildInsert(tableName, columns, rowCount))
            .Append(" on conflict(").Append(ColumnList(KeyList.Split(keyColumn))).Append(')');
        if (nonKeys.Count == 0 || !updateOnMatch)
        {
            sb.Append(" do nothing");
        }
        else
        {
            sb.Append(" do update set ").Append(string.Join(", ", nonKeys.Select(
                c => $"{QuoteIdentifier(c)} = excluded.{QuoteIdentifier(c)}")));
        }

        return sb.ToString();
    }

    /// <summary>
    /// SQLite has no truncate statement, so every row is deleted instead.
    /// </summary>
    public override string BuildTruncate(string tableName) => $"delete from {QuoteIdentifier(tableName)}";

    public override string BuildGetTables() => "select null as TABLE_SCHEMA, name as TABLE_NAME, 'BASE TABLE' as TABLE_TYPE from sqlite_master where type = 'table' and name not like 'sqlite_%'";

    /// <summary>
    /// pk holds a column's position within the primary key, so a column counts as identity only
    /// when it is the sole key column and declared integer, the form SQLite treats as an alias for
    /// the rowid. notnull is inverted into IS_NULLABLE, and the zero-based cid becomes a one-based
    /// position.
    /// </summary>
    public override string BuildGetColumns(string tableName) =>
        "select p.name as COLUMN_NAME, p.type as DATA_TYPE, null as MAX_LENGTH, null as NUMERIC_PRECISION, null as NUMERIC_SCALE, "
        + "case when p.\"notnull\" = 1 then 0 else 1 end as IS_NULLABLE, case when p.pk > 0 then 1 else 0 end as IS_PRIMARY_KEY, "
        + "case when p.pk = 1 and lower(p.type) = 'integer' and (select count(*) from pragma_table_info(@tableName) k where k.pk > 0) = 1 then 1 else 0 end as IS_IDENTITY, p.dflt_value as COLUMN_DEFAULT, "
        + "p.cid + 1 as ORDINAL_POSITION from pragma_table_info(@tableName) p order by p.cid";

    public override string? BuildGetForeignKeyColumns(string tableName) =>
        "select f.\"from\" as pk_column from pragma_foreign_key_list(@tbl) f";

    /// <summary>
    /// SQLite's alter table cannot add a constraint, so an empty statement is returned.
    /// </summary>
    public override string BuildAddForeignKey(string tableName, ForeignKeyRef fk, string constraintName) => string.Empty;

    /// <summary>
    /// Drops rows whose "to" is null, which SQLite reports when a foreign key names no parent
    /// column and so refers to the parent's primary key.
    /// </summary>
    public override string? BuildGetForeignKeyRefs(string tableName) =>
        "select \"from\" as pk_column, \"table\" as ref_table, \"to\" as ref_column from pragma_foreign_key_list(@tbl) where \"to\" is not null";

    /// <summary>
    /// Decimals, times, booleans and unmatched categories are stored as text, so decimal values are
    /// not rounded through a floating-point type.
    /// </summary>
    protected override string MapCategory(TypeCategory category, ColumnSchema c) => category switch
    {
        TypeCategory.Int16 or TypeCategory.Int32 or TypeCategory.Int64 => "integer",
        TypeCategory.Double => "real",
        TypeCategory.Decimal or TypeCategory.Time => "text",
        TypeCategory.Boolean => "text",
        TypeCategory.Binary => "blob",
        _ => "text",
    };

    public override string BuildRoutineCall(RoutineInfo routine) =>
        throw new NotSupportedException("SQLite has no stored procedures.");
}
