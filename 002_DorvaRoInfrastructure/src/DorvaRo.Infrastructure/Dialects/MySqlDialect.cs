using System.Text;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.Dialects;

/// <summary>
/// MySQL dialect: INSERT ... ON DUPLICATE KEY UPDATE, backtick quoting.
///
/// Also the base class for MariaDB, which is a MySQL-compatible server with a different
/// table-listing query.
/// </summary>
public class MySqlDialect : SqlDialectBase
{
    public override DatabaseType TargetType => DatabaseType.MySql;

    protected override char QuoteStartChar => '`';
    protected override char QuoteEndChar => '`';

    public override int MaxParametersPerCommand => 20000;

    public override string FormatWatermark(object value, ColumnSchema column)
    {
        if (value is not DateTime d) return base.FormatWatermark(value, column);

        return $"'{d.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)}'";
    }

    public override string BuildUpsert(string tableName, IReadOnlyList<string> columns, string keyColumn, int rowCount, bool updateOnMatch = true)
    {
        // nonKeyColumns holds the columns with every key part removed.
        var nonKeyColumns = KeyList.NonKey(columns, keyColumn);

        // With no updatable columns (the columns list is just the key), ON DUPLICATE KEY UPDATE sets the first
        // key column to itself as a no-op. updateOnMatch false uses the same no-op, so existing rows stay unchanged.
        var updateColumns = updateOnMatch && nonKeyColumns.Count > 0
            ? nonKeyColumns
            : [KeyList.Split(keyColumn)[0]];

        // BuildInsert emits a VALUES row for each of the rowCount rows, and ON DUPLICATE KEY
        // UPDATE applies to each row on its own. Example: columns (id, name) with key id produce
        // "... ON DUPLICATE KEY UPDATE `name` = VALUES(`name`)".
        var sb = new StringBuilder();
        sb.Append(BuildInsert(tableName, columns, rowCount))
          .Append(" ON DUPLICATE KEY UPDATE ")
          .Append(string.Join(", ", updateColumns.Select(c => $"{QuoteIdentifier(c)} = VALUES({QuoteIdentifier(c)})")));
        return sb.ToString();
    }

    public override string BuildGetTables() =>
        "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM `INFORMATION_SCHEMA`.`TABLES` WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE'";

    public override string BuildGetColumns(string tableName) => SqlDialectBase.InformationSchemaColumns;
    public override string BuildGetForeignKeyColumns(string tableName) => SqlDialectBase.InformationSchemaForeignKeysScoped;
    public override string BuildGetForeignKeyRefs(string tableName) => SqlDialectBase.InformationSchemaForeignKeyRefsScoped;

    /// <summary>
    /// Decimal precision is capped at 65 and scale at 30, so precision 70 with scale 40 becomes
    /// DECIMAL(65,30). Text up to 16383 characters becomes VARCHAR; anything longer or of unknown
    /// length becomes TEXT.
    /// </summary>
    protected override string MapCategory(TypeCategory category, ColumnSchema c) => category switch
    {
        TypeCategory.Boolean  => "TINYINT(1)",
        TypeCategory.Int32  => "INT",
        TypeCategory.Int64    => "BIGINT",
        TypeCategory.Decimal  => (c.NumericPrecision is > 0)
                                     ? $"DECIMAL({Math.Min(c.NumericPrecision.Value, 65)},{Math.Min(c.NumericScale ?? 0, 30)})"
                                     : "DECIMAL(38,4)",
        TypeCategory.Double     => "DOUBLE",
        TypeCategory.Int16 => "SMALLINT",
        TypeCategory.DateTime => "DATETIME",
        TypeCategory.Date     => "DATE",
        TypeCategory.Time     => "TIME",
        TypeCategory.Text     => (c.MaxLength is { } n and > 0 and <= 16383) ? $"VARCHAR({n})" : "TEXT",
        TypeCategory.Guid     => "CHAR(36)",
        TypeCategory.Binary   => "BLOB",
        TypeCategory.Json     => "JSON",
        TypeCategory.UnboundedText      => "TEXT",
        _                     => "TEXT",
    };

    /// <summary>
    /// ORDINAL_POSITION 0 holds a function's return value rather than an argument, so it is
    /// excluded. Rows with a NULL position are kept.
    /// </summary>
    public override string BuildGetRoutines() =>
        SqlDialectBase.InformationSchemaRoutines("r.ROUTINE_SCHEMA", "r.ROUTINE_SCHEMA = DATABASE() AND (p.ORDINAL_POSITION IS NULL OR p.ORDINAL_POSITION > 0)");

    // Procedures are CALLed, functions SELECTed (a function cannot be CALLed).
    public override string BuildRoutineCall(RoutineInfo routine)
        => routine.Kind != RoutineKind.Function
            ? $"CALL {routine.Name}({RoutineArguments(routine)})"
            : $"SELECT {routine.Name}({RoutineArguments(routine)})";
}
