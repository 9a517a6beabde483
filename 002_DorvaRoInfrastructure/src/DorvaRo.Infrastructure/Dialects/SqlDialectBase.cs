/*
 * Builds dialect-specific SQL text from table names, column lists and row counts. Values go into
 * numbered parameters, except watermark literals and column defaults, which are written inline.
 * Every identifier passes through QuoteIdentifier and every placeholder comes from ParamName, so
 * each builder fixes the order in which a caller must bind values: row by row for VALUES lists and
 * key tuples, set values before key values for updates, and the ExpandSeekColumns order for keyset
 * paging. A subclass supplies the quote characters, the type mapping, the upsert statement and the
 * catalog queries. Optional queries such as checksums or index listing return null here until a
 * subclass overrides them.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using System.Text;

namespace DorvaRo.Infrastructure.Dialects;

public abstract class SqlDialectBase : ISqlDialect
{
    public abstract DatabaseType TargetType { get; }

    public virtual string ParameterPrefix => "@";

    public virtual int MaxParametersPerCommand => 2000;

    public virtual bool SupportsMultiRowInsert => true;

    public virtual bool SupportsMultiRowUpsert => true;

    protected abstract char QuoteStartChar { get; }

    protected abstract char QuoteEndChar { get; }

    /// <summary>
    /// Splits on '.' and quotes each part separately, so with double quotes schema.my table becomes
    /// "schema"."my table". Null or blank input is returned unchanged.
    /// </summary>
    public string QuoteIdentifier(string identifier) =>
        string.IsNullOrWhiteSpace(identifier)
            ? identifier
            : string.Join(".", identifier.Split('.').Select(QuotePart));

    /// <summary>
    /// Trims the part and leaves it alone if it already carries valid quoting, so quoting twice
    /// changes nothing. Otherwise it wraps the part and doubles each embedded end character, so
    /// with double quotes a"b becomes "a""b".
    /// </summary>
    protected virtual string QuotePart(string part)
    {
        part = part.Trim();
        return IsSafelyQuoted(part, QuoteStartChar, QuoteEndChar)
            ? part
            : $"{QuoteStartChar}{part.Replace(QuoteEndChar.ToString(), new string(QuoteEndChar, 2))}{QuoteEndChar}";
    }

    /// <summary>
    /// Accepts a part only if it starts and ends with the quote characters and every end character
    /// between them belongs to a doubled pair. With double quotes, "a""b" passes because the pair
    /// at indexes 2 and 3 is skipped together, while "a"b" fails at index 2. A lone quote character
    /// fails the length check.
    /// </summary>
    protected static bool IsSafelyQuoted(string part, char start, char end)
    {
        if (part.Length < 2 || part[0] != start || part[^1] != end)
        {
            return false;
        }

        for (int i = 1; i < part.Length - 1; i++)
        {
            if (part[i] != end)
            {
                continue;
            }

            if (i + 1 < part.Length - 1 && part[i + 1] == end)
            {
                i++;
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    public virtual string ParamName(int index) => $"{ParameterPrefix}p{index}";

    public string LastKeyParam => $"{ParameterPrefix}lastKey";

    /// <summary>
    /// A query source is wrapped as a derived table aliased x, with trailing semicolons removed so
    /// the parenthesised text stays valid; a table name is quoted instead.
    /// </summary>
    protected string OriginExpr(DataOrigin source) => source.IsQuery
        ? $"({source.Text.Trim().TrimEnd(';').Trim()}) x"
        : QuoteIdentifier(source.Text);

    public virtual string CountExpression => "count(*)";

    public virtual string BuildCount(DataOrigin source, string whereClause) =>
        $"select {CountExpression} from {OriginExpr(source)}{(string.IsNullOrWhiteSpace(whereClause) ? "" : $" where {whereClause}")}";

    public virtual string BuildMax(DataOrigin source, string column, string whereClause) =>
        $"select max({QuoteIdentifier(column)}) from {OriginExpr(source)}{(string.IsNullOrWhiteSpace(whereClause) ? "" : $" where {whereClause}")}";

    /// <summary>
    /// Dates become quoted literals with seven fractional digits in the invariant culture, for
    /// example '2001-02-03 04:05:06.0000000'; all other values go to FormatWatermarkScalar.
    /// </summary>
    public virtual string FormatWatermark(object? value, ColumnSchema column) => value switch
    {
        DateTime date => $"'{date.ToString("yyyy-MM-dd HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture)}'",
        _ => FormatWatermarkScalar(value),
    };

    /// <summary>
    /// Strings get their single quotes doubled inside the literal. Numeric types are formatted
    /// invariantly, so the decimal separator is a dot. Any other type throws NotSupportedException
    /// carrying the type name.
    /// </summary>
    protected static string FormatWatermarkScalar(object? value) => value switch
    {
        string text => $"'{text.Replace("'", "''")}'",
        byte or sbyte or short or ushort or int or uint or long or ulong or decimal or double or float => ((IFormattable)value).ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => throw new NotSupportedException(value.GetType().Name),
    };

    public virtual string BuildSelectAll(DataOrigin source, string whereClause, IReadOnlyList<string>? projection = null) =>
        $"select {SelectList(projection)} from {OriginExpr(source)}{(string.IsNullOrWhiteSpace(whereClause) ? "" : $" where {whereClause}")}";

    protected string BuildPageWhere(string keyColumn, bool hasLastKey, string? whereClause)
    {
        var predicates = new List<string>();
        if (!string.IsNullOrWhiteSpace(whereClause))
        {
            predicates.Add($"({whereClause})");
        }

        if (hasLastKey)
        {
            predicates.Add($"{QuoteIdentifier(keyColumn)} > {LastKeyParam}");
        }

        return predicates.Count == 0 ? "" : $" where {string.Join(" and ", predicates)}";
    }

    public virtual string BuildSelectPage(DataOrigin source, string keyColumn, bool hasLastKey, string? whereClause, int pageSize, IReadOnlyList<string>? projection = null) =>
        $"select {SelectList(projection)} from {OriginExpr(source)}{BuildPageWhere(keyColumn, hasLastKey, whereClause)} order by {QuoteIdentifier(keyColumn)} limit {pageSize}";

    protected string BuildSeekPredicate(IReadOnlyList<string> keyColumns)
    {
        var disjuncts = new List<string>();
        int offset = 0;
        for (int i = 0; i < keyColumns.Count; i++)
        {
            var conjuncts = new List<string>();
            for (int j = 0; j < i; j++)
            {
                conjuncts.Add($"{QuoteIdentifier(keyColumns[j])} = {ParamName(offset++)}");
            }

            conjuncts.Add($"{QuoteIdentifier(keyColumns[i])} > {ParamName(offset++)}");
            disjuncts.Add(string.Join(" and ", conjuncts));
        }

        return $"({string.Join(" or ", disjuncts.Select(d => $"({d})"))})";
    }

    public static IReadOnlyList<object> ExpandSeekValues(IReadOnlyList<object> lastKey) =>
        ExpandSeekColumns(lastKey.Count).Select(i => lastKey[i]).ToList();

    /// <summary>
    /// Emits 0, then 0 1, then 0 1 2, and so on, giving one entry per seek parameter; three key
    /// columns give 0, 0, 1, 0, 1, 2.
    /// </summary>
    public static IReadOnlyList<int> ExpandSeekColumns(int keyCount)
    {
        var columns = new List<int>();
        for (int i = 0; i < keyCount; i++)
        {
            for (int j = 0; j <= i; j++)
            {
                columns.Add(j);
            }
        }

        return columns;
    }

    protected string BuildPageWhere(IReadOnlyList<string> keyColumns, bool hasLastKey, string? whereClause)
    {
        var predicates = new List<string>();
        if (!string.IsNullOrWhiteSpace(whereClause))
        {
            predicates.Add($"({whereClause})");
        }

        if (hasLastKey)
        {
            predicates.Add(BuildSeekPredicate(keyColumns));
        }

        return predicates.Count == 0 ? "" : $" where {string.Join(" and ", predicates)}";
    }

    /// <summary>
    /// The order by lists the key columns in the same order as the seek predicate, which is what
    /// lets the lexicographic comparison resume at the right row.
    /// </summary>
    public virtual string BuildSelectPage(DataOrigin source, IReadOnlyList<string> keyColumns, bool hasLastKey, string? whereClause, int pageSize, IReadOnlyList<string>? projection = null) =>
        $"select {SelectList(projection)} from {OriginExpr(source)}{BuildPageWhere(keyColumns, hasLastKey, whereClause)} order by {string.Join(", ", keyColumns.Select(QuoteIdentifier))} limit {pageSize}";

    public virtual string BuildSelectByKeys(string tableName, string keyColumn, int keyCount, IReadOnlyList<string>? projection = null)
    {
        var keys = KeyList.Split(keyColumn);
        if (keys.Count > 1)
        {
            var tuples = Enumerable.Range(0, Math.Max(1, keyCount)).Select(row =>
                $"({string.Join(" and ", keys.Select((k, column) => $"{QuoteIdentifier(k)} = {ParamName((row * keys.Count) + column)}"))})");
            return $"select {SelectList(projection)} from {QuoteIdentifier(tableName)} where {string.Join(" or ", tuples)}";
        }

        var parameters = string.Join(", ", Enumerable.Range(0, Math.Max(1, keyCount)).Select(ParamName));
        return $"select {SelectList(projection)} from {QuoteIdentifier(tableName)} where {QuoteIdentifier(keyColumn)} in ({parameters})";
    }

    /// <summary>
    /// Builds a join condition such as t.a = s.a and t.b = s.b, inserting left and right as given
    /// and quoting only the key parts.
    /// </summary>
    protected string KeyMatch(string left, string right, string keyColumn) =>
        string.Join(" and ", KeyList.Split(keyColumn).Select(k => $"{left}.{QuoteIdentifier(k)} = {right}.{QuoteIdentifier(k)}"));

    protected string ColumnList(IEnumerable<string> columns) => string.Join(", ", columns.Select(QuoteIdentifier));

    /// <summary>
    /// A null or empty projection selects every column.
    /// </summary>
    protected string SelectList(IReadOnlyList<string>? projection) => projection is { Count: > 0 }
        ? ColumnList(projection)
        : "*";

    protected string ValuesClause(int columnCount, int rowCount)
    {
        var sb = new StringBuilder();
        for (int row = 0; row < rowCount; row++)
        {
            if (row > 0)
            {
                sb.Append(", ");
            }

            sb.Append('(');
            for (int column = 0; column < columnCount; column++)
            {
                if (column > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(ParamName((row * columnCount) + column));
            }

            sb.Append(')');
        }

        return sb.ToString();
    }

    public virtual string BuildInsert(string tableName, IReadOnlyList<string> columns, int rowCount) =>
        $"insert into {QuoteIdentifier(tableName)} ({ColumnList(columns)}) values {ValuesClause(columns.Count, rowCount)}";

    public abstract string BuildUpsert(string tableName, IReadOnlyList<string> columns, string keyColumn, int rowCount, bool updateOnMatch = true);

    public virtual string BuildUpdateByKey(string tableName, IReadOnlyList<string> columns, string keyColumn)
    {
        string sets = string.Join(", ", columns.Select((c, i) => $"{QuoteIdentifier(c)} = {ParamName(i)}"));
        string where = string.Join(" and ", KeyList.Split(keyColumn).Select((k, i) => $"{QuoteIdentifier(k)} = {ParamName(columns.Count + i)}"));
        return $"update {QuoteIdentifier(tableName)} set {sets} where {where}";
    }

    public virtual string BuildTruncate(string tableName) => $"truncate table {QuoteIdentifier(tableName)}";

    public abstract string BuildGetTables();

    public abstract string BuildGetColumns(string tableName);

    public virtual string? BuildGetForeignKeyColumns(string tableName) => null;

    public virtual string? BuildGetForeignKeyRefs(string tableName) => null;

    public virtual string? BuildChecksum(string tableName, IReadOnlyList<string> columns) => null;

    /// <summary>
    /// Starts with the row count and appends whatever expressions ColumnTotals.Exprs returns for
    /// each column's category. The NumericSum and TextLength hooks are passed in so a dialect can
    /// change how sums and lengths are written.
    /// </summary>
    public virtual string BuildColumnTotals(string tableName, IReadOnlyList<(string Name, TypeCategory Category)> columns) =>
        $"select count(*){string.Concat(columns.SelectMany(c => ColumnTotals.Exprs(c.Category, QuoteIdentifier(c.Name), NumericSum, TextLength)).Select(e => $", {e}"))} from {QuoteIdentifier(tableName)}";

    protected virtual string NumericSum(string column) => $"sum({column})";

    protected virtual string TextLength(string column) => $"length({column})";

    public virtual string? BuildGetIndexes(string tableName) => null;

    public virtual string? BuildCanCreateTable() => null;

    public virtual string BuildCreateIndex(string tableName, IndexInfo index) =>
        $"create {(index.Unique ? "unique " : "")}index {QuoteIdentifier(index.Name)} on {QuoteIdentifier(tableName)} ({ColumnList(index.Columns)})";

    public virtual string BuildAddForeignKey(string tableName, ForeignKeyRef fk, string constraintName) =>
        $"alter table {QuoteIdentifier(tableName)} add constraint {QuoteIdentifier(constraintName)} foreign key ({QuoteIdentifier(fk.ColumnName)}) references {QuoteIdentifier(fk.RefTable)} ({QuoteIdentifier(fk.RefColumn)})";

    /// <summary>
    /// Reduces a catalog default to text every dialect can accept, or to null so the default is
    /// dropped. Outer parentheses are peeled repeatedly, so ((0)) becomes 0, and a cast after a
    /// quoted literal is cut, so 'abc'::text becomes 'abc'. Quoted strings, optionally N-prefixed,
    /// and plain decimal numbers are kept, and the listed current-time functions become
    /// current_timestamp. Anything else returns null.
    /// </summary>
    public static string? PortableDefault(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var value = raw.Trim();
        while (value.Length > 1 && value[0] == '(' && value[^1] == ')')
        {
            value = value[1..^1].Trim();
        }

        int cast = value.LastIndexOf("::", StringComparison.Ordinal);
        if (cast > 0 && value[..cast].EndsWith('\''))
        {
            value = value[..cast];
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(value, @"^N?'(?:[^']|'')*'$"))
        {
            return value;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(value, @"^-?\d+(\.\d+)?$"))
        {
            return value.TrimStart('N');
        }

        return System.Text.RegularExpressions.Regex.IsMatch(value, @"^(current_timestamp|sysdate|getdate\(\)|now\(\)|datetime\('now'\))$", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "current_timestamp" : null;
    }

    /// <summary>
    /// Identity columns never get a default. Every column line except the last ends with a comma,
    /// and the last one gets a comma only when a primary key line follows, so no comma ever
    /// precedes the closing parenthesis.
    /// </summary>
    public virtual string BuildCreateTable(string tableName, IReadOnlyList<ColumnSchema> columns, string keyColumn)
    {
        var sb = new StringBuilder();
        sb.Append("create table ").Append(QuoteIdentifier(tableName)).AppendLine(" (");
        for (int i = 0; i < columns.Count; i++)
        {
            var c = columns[i];
            sb.Append("  ").Append(QuoteIdentifier(c.ColumnName)).Append(' ').Append(MapDataType(c));
            if (!c.IsIdentity)
            {
                var defaultValue = PortableDefault(c.DefaultValue);
                if (defaultValue is not null)
                {
                    // Only portable literals/current_timestamp can traverse
                    // Oracle/PostgreSQL/MySQL/SQLite/SQL Server dialects.
                    sb.Append(" default ").Append(defaultValue);
                }
            }

            if (!c.IsNullable)
            {
                sb.Append(" not null");
            }

            if (i < columns.Count - 1 || !string.IsNullOrWhiteSpace(keyColumn))
            {
                sb.Append(',');
            }

            sb.AppendLine();
        }

        if (!string.IsNullOrWhiteSpace(keyColumn))
        {
            sb.Append("  primary key (").Append(ColumnList(KeyList.Split(keyColumn))).AppendLine(")");
        }

        sb.Append(')');
        return sb.ToString();
    }

    /// <summary>
    /// Categorizes the column through ColumnType, then lets the subclass choose the concrete type
    /// name for that category.
    /// </summary>
    public string MapDataType(ColumnSchema column) => MapCategory(Categorize(column), column);

    public virtual string? BuildSetIdentityInsert(string tableName, bool enable) => null;

    public static TypeCategory Categorize(ColumnSchema column) => ColumnType.Categorize(column);

    protected abstract string MapCategory(TypeCategory category, ColumnSchema column);

    public virtual string? BuildGetRoutines() => null;

    protected string RoutineArguments(RoutineInfo routine) =>
        string.Join(", ", Enumerable.Range(0, routine.Parameters.Count).Select(ParamName));

    public virtual string BuildRoutineCall(RoutineInfo routine) =>
        $"call {routine.Name}({RoutineArguments(routine)})";

    /// <summary>
    /// The first character must be a letter or underscore and the rest letters, digits, #, $ or _.
    /// Anything else, including a dotted name, goes through QuoteIdentifier in QuoteIfNeeded.
    /// </summary>
    protected virtual bool IsPlainIdentifier(string identifier) =>
        identifier.Length > 0
        && (char.IsLetter(identifier[0]) || identifier[0] == '_')
        && identifier.All(c => char.IsLetterOrDigit(c) || c == '#' || c == '$' || c == '_');

    public string QuoteIfNeeded(string identifier) =>
        IsPlainIdentifier(identifier) ? identifier : QuoteIdentifier(identifier);

    /// <summary>The columns of the table named by @tableName in the current database (MySQL/MariaDB), under the names the provider reads.</summary>
    public const string InformationSchemaColumns =
        "SELECT c.COLUMN_NAME, c.DATA_TYPE, c.COLUMN_TYPE AS DECLARED_TYPE, c.CHARACTER_MAXIMUM_LENGTH AS MAX_LENGTH, "
        + "c.NUMERIC_PRECISION, c.NUMERIC_SCALE, CASE WHEN c.IS_NULLABLE = 'YES' THEN 1 ELSE 0 END AS IS_NULLABLE, "
        + "CASE WHEN c.COLUMN_KEY = 'PRI' THEN 1 ELSE 0 END AS IS_PRIMARY_KEY, "
        + "CASE WHEN c.EXTRA LIKE '%auto_increment%' THEN 1 ELSE 0 END AS IS_IDENTITY, c.COLUMN_DEFAULT, c.ORDINAL_POSITION "
        + "FROM INFORMATION_SCHEMA.COLUMNS c WHERE c.TABLE_SCHEMA = DATABASE() AND c.TABLE_NAME = @tableName ORDER BY c.ORDINAL_POSITION";

    /// <summary>The ANSI INFORMATION_SCHEMA.COLUMNS view alone, for engines that only have that.</summary>
    public const string InformationSchemaColumnsBase =
        "SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH AS MAX_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, "
        + "CASE WHEN IS_NULLABLE = 'YES' THEN 1 ELSE 0 END AS IS_NULLABLE, 0 AS IS_PRIMARY_KEY, 0 AS IS_IDENTITY, ORDINAL_POSITION "
        + "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName ORDER BY ORDINAL_POSITION";

    /// <summary>The columns of @tbl that hold a foreign key, in the current database.</summary>
    public const string InformationSchemaForeignKeysScoped =
        "SELECT COLUMN_NAME AS pk_column FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE "
        + "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tbl AND REFERENCED_TABLE_NAME IS NOT NULL";

    /// <summary>Each foreign key column of @tbl with the table and column it references, in the current database.</summary>
    public const string InformationSchemaForeignKeyRefsScoped =
        "SELECT COLUMN_NAME AS pk_column, REFERENCED_TABLE_NAME AS ref_table, REFERENCED_COLUMN_NAME AS ref_column "
        + "FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tbl AND REFERENCED_TABLE_NAME IS NOT NULL";

    /// <summary>
    /// The left join keeps a routine without parameters as one row with null parameter columns. The
    /// ordering groups each routine's rows by specific_name, in parameter order. schemaColumn and
    /// filter are inserted into the SQL text unchanged.
    /// </summary>
    protected static string InformationSchemaRoutines(string schemaColumn, string filter) =>
        $"select {schemaColumn} as schema_name, r.specific_name, r.routine_name as name, r.routine_type as kind, p.ordinal_position, p.parameter_mode, p.parameter_name, p.data_type "
        + "from information_schema.routines r left join information_schema.parameters p on p.specific_schema = r.routine_schema and p.specific_name = r.specific_name "
        + $"where {filter} order by r.routine_name, r.specific_name, p.ordinal_position";
}
