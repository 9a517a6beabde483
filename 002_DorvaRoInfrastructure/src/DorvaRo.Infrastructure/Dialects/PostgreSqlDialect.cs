using System.Globalization;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.Dialects;

/// <summary>
/// PostgreSQL dialect. Double-quoted identifiers preserve case, so <c>"EMPLOYEES"</c> and
/// <c>"employees"</c> remain distinct.
/// <para>
/// Upsert: <c>ON CONFLICT (key) DO UPDATE SET col = EXCLUDED.col</c>, with
/// <c>DO NOTHING</c> when every column is part of the key.
/// </para>
/// </summary>
public sealed class PostgreSqlDialect : SqlDialectBase
{
    /// <summary>
    /// Order-independent table checksum: each row's columns are hashed as text and the hashes
    /// are summed across the table. Null when there are no columns to hash.
    /// </summary>
    public override string BuildChecksum(string tableName, IReadOnlyList<string> columns)
    {
        if (columns.Count == 0) return null!;
        var hashes = string.Join(
            ", ", columns.Select(c => "t." + QuoteIdentifier(c)));
        return $"SELECT COUNT(*), SUM(hashtext(ROW({hashes})::text)::bigint) FROM {QuoteIdentifier(tableName)} t";
    }
    public override DatabaseType TargetType => DatabaseType.PostgreSql;
    protected override char QuoteStartChar => '"';
    protected override char QuoteEndChar => '"';

    /// <summary>
    /// Max parameter count per SQL command; stays below PostgreSQL's limit of 32,767
    /// placeholders per statement.
    /// </summary>
    public override int MaxParametersPerCommand => 30_000;

    /// <summary>
    /// Single-table upsert: multi-row VALUES insert plus ON CONFLICT (key) DO UPDATE SET c =
    /// EXCLUDED.c. With updateOnMatch false, a key hit does nothing instead.
    /// </summary>
    public override string BuildUpsert(
        string tableName, IReadOnlyList<string> columns, string keyColumn, int rowCount,
        bool updateOnMatch = true)
    {
        var insert = BuildInsert(tableName, columns, rowCount);
        var conflict = BuildOnConflict(columns, keyColumn, updateOnMatch);
        return insert + conflict;
    }

    /// <summary>
    /// Set-based upsert from an already-loaded staging table: one INSERT ... SELECT
    /// ... ON CONFLICT regardless of row count. The caller creates and fills the staging table first.
    /// </summary>
    public string BuildUpsertFromStaging(
        string tableName, string stagingTable, IReadOnlyList<string> columns,
        string keyColumn, bool updateOnMatch)
    {
        var insert = $"INSERT INTO {QuoteIdentifier(tableName)} ({ColumnList(columns)}) "
                     + $"SELECT {ColumnList(columns)} FROM {stagingTable}";
        return insert + BuildOnConflict(columns, keyColumn, updateOnMatch);
    }

    private string BuildOnConflict(IReadOnlyList<string> columns, string keyColumn, bool updateOnMatch)
    {
        var nonKey = KeyList.NonKey(columns, keyColumn);
        var sb = new System.Text.StringBuilder(" ON CONFLICT (").Append(ColumnList(KeyList.Split(keyColumn))).Append(") ");
        if (nonKey.Count == 0 || !updateOnMatch)
            sb.Append("DO NOTHING");
        else
            sb.Append("DO UPDATE SET ").Append(string.Join(", ", nonKey.Select(
                c => QuoteIdentifier(c) + " = EXCLUDED." + QuoteIdentifier(c))));
        return sb.ToString();
    }

    public override string FormatWatermark(object value, ColumnSchema column)
    {
        if (value is DateTime dt)
        {
            // UTC watermarks carry an explicit offset so the session timezone cannot shift
            // the comparison.
            return (dt.Kind == DateTimeKind.Utc ? "TIMESTAMPTZ '" : "TIMESTAMP '")
                + dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)
                + (dt.Kind == DateTimeKind.Utc ? "+00'" : "'");
        }

        return base.FormatWatermark(value, column);
    }

    public static string CountingInserts(string upsertSql) =>
        "WITH rows_inserted AS (" + upsertSql + " RETURNING (xmax = 0) AS inserted) SELECT COUNT(*) FILTER (WHERE inserted)::BIGINT FROM rows_inserted";

    public override string BuildGetTables() =>
        "SELECT table_schema AS TABLE_SCHEMA, table_name AS TABLE_NAME, table_type AS TABLE_TYPE FROM information_schema.tables WHERE table_schema = 'public' ORDER BY table_name";

    public override string BuildGetColumns(string tableName) =>
        "SELECT c.column_name AS COLUMN_NAME, c.data_type AS DATA_TYPE, c.udt_name AS DECLARED_TYPE, "
        + "COALESCE(c.character_maximum_length, CASE WHEN c.data_type IN ('text', 'bytea') THEN 10485760 ELSE NULL END) "
        + "AS MAX_LENGTH, c.numeric_precision AS NUMERIC_PRECISION, c.numeric_scale AS NUMERIC_SCALE, "
        + "CASE WHEN c.is_nullable = 'YES' THEN 1 ELSE 0 END AS IS_NULLABLE, "
        + "CASE WHEN EXISTS (SELECT 1 FROM information_schema.table_constraints tc JOIN information_schema.key_column_usage k "
        + "ON k.constraint_name = tc.constraint_name AND k.table_schema = tc.table_schema AND k.table_name = tc.table_name "
        + "WHERE tc.constraint_type = 'PRIMARY KEY' AND tc.table_schema = c.table_schema AND tc.table_name = c.table_name "
        + "AND k.column_name = c.column_name) THEN 1 ELSE 0 END AS IS_PRIMARY_KEY, "
        + "CASE WHEN c.is_identity = 'YES' OR c.column_default LIKE 'nextval(%' THEN 1 ELSE 0 END AS IS_IDENTITY, "
        + "c.column_default AS COLUMN_DEFAULT, c.ordinal_position AS ORDINAL_POSITION "
        + "FROM information_schema.columns c WHERE c.table_schema = 'public' AND c.table_name = @tableName "
        + "ORDER BY c.ordinal_position";

    public override string BuildGetForeignKeyColumns(string tableName) =>
        "SELECT kcu.column_name AS pk_column FROM information_schema.table_constraints tc "
        + "JOIN information_schema.key_column_usage kcu ON kcu.constraint_name = tc.constraint_name "
        + "AND kcu.constraint_schema = tc.constraint_schema WHERE tc.constraint_type = 'FOREIGN KEY' "
        + "AND tc.table_schema = @s AND tc.table_name = @tbl";

    public override string BuildGetIndexes(string tableName) =>
        "SELECT i.relname AS index_name, ix.indexrelid::regclass::text AS index_definition, "
        + "ix.indisprimary AS is_primary, ix.indisunique AS is_unique, "
        + "table_attribute.attname AS index_column "
        + "FROM pg_index ix JOIN pg_class i ON i.oid = ix.indexrelid "
        + "CROSS JOIN LATERAL generate_subscripts(ix.indkey, 1) AS keys(position_number) "
        + "JOIN pg_attribute table_attribute ON table_attribute.attrelid = ix.indrelid "
        + "AND table_attribute.attnum = ix.indkey[keys.position_number] "
        + "WHERE ix.indrelid = format('%I.%I', @s::text, @tbl::text)::regclass AND NOT ix.indisprimary "
        + "ORDER BY is_unique DESC, index_name, keys.position_number";

    public override string BuildCanCreateTable() =>
        "SELECT has_schema_privilege(current_user, 'public', 'CREATE')";

    public override string BuildGetForeignKeyRefs(string tableName) =>
        "SELECT kcu1.column_name AS pk_column, kcu2.column_name AS ref_column, kcu2.table_name AS ref_table "
        + "FROM information_schema.table_constraints tc "
        + "JOIN information_schema.key_column_usage kcu1 ON tc.constraint_name = kcu1.constraint_name AND tc.constraint_schema = kcu1.constraint_schema "
        + "JOIN information_schema.referential_constraints rc ON tc.constraint_name = rc.constraint_name AND tc.constraint_schema = rc.constraint_schema "
        + "JOIN information_schema.key_column_usage kcu2 ON rc.unique_constraint_name = kcu2.constraint_name AND rc.unique_constraint_schema = kcu2.constraint_schema AND kcu1.position_in_unique_constraint = kcu2.ordinal_position "
        + "WHERE tc.constraint_type = 'FOREIGN KEY' AND tc.table_schema = @s AND tc.table_name = @tbl";

    protected override string MapCategory(TypeCategory category, ColumnSchema c) => category switch
    {
        TypeCategory.Boolean      => "BOOLEAN",
        TypeCategory.Int16 => "SMALLINT",
        TypeCategory.Int32      => "INTEGER",
        TypeCategory.Int64   => "BIGINT",
        TypeCategory.Decimal      => c.NumericPrecision is > 0 ? $"NUMERIC({c.NumericPrecision},{c.NumericScale ?? 0})" : "NUMERIC",
        TypeCategory.Double        => "DOUBLE PRECISION",
        TypeCategory.DateTime     => "TIMESTAMP",
        TypeCategory.Date         => "DATE",
        TypeCategory.Time         => "TIME",
        TypeCategory.Guid         => "UUID",
        TypeCategory.Text         => c.MaxLength is > 0 and <= 10_485_760 ? $"VARCHAR({c.MaxLength})" : "TEXT",
        TypeCategory.Binary       => "BYTEA",
        TypeCategory.Json         => "JSONB",
        _                         => "TEXT"
    };

    public override string BuildGetRoutines() =>
        SqlDialectBase.InformationSchemaRoutines("'public'", "r.routine_schema = 'public'");

    /// <summary>
    /// A name is a safe bare identifier only when it has no uppercase letters: Postgres folds bare
    /// names to lowercase, so an uppercase name must stay quoted.
    /// </summary>
    protected override bool IsPlainIdentifier(string identifier) =>
        base.IsPlainIdentifier(identifier) && !identifier.Any(char.IsUpper);

    /// <summary>
    /// Functions run through SELECT, everything else through CALL; each argument is cast to
    /// its parameter's catalog type.
    /// </summary>
    public override string BuildRoutineCall(RoutineInfo routine)
    {
        var arguments = string.Join(", ", routine.Parameters.Select((p, i) => ParamName(i) + Cast(p.DataType)));
        return routine.Kind == RoutineKind.Function
            ? "SELECT " + routine.Name + "(" + arguments + ")"
            : "CALL " + routine.Name + "(" + arguments + ")";
    }

    // A bare bind is untyped; the catalog's own type name is passed to a cast, falling back
    // to varchar when the name is empty, "null" or holds unexpected characters.
    private static string Cast(string dataType)
    {
        var d = dataType.Trim();
        if (d.Length == 0 || d.Equals("null", StringComparison.OrdinalIgnoreCase)
                          || !d.All(ch => char.IsLetterOrDigit(ch) || ch is '_' or ' ' or '(' or ')' or ',' or '*' or '+'))
            return "::varchar";
        return "::" + d;
    }
}
