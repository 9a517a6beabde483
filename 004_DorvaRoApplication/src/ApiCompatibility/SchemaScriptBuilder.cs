/*
 * Generates a text script describing one database table. Each ColumnSchema becomes a
 * ColumnDefinition, a key column is chosen, and the code builds the dialect-quoted statements held
 * in pagedSelect, selectById, insertSql, updateSql and deleteSql. Those statements, the key and a
 * JSON array of column records are written as JSON string properties into a fixed template in a
 * StringBuilder. ColumnMapper carries the dialect, the configured key and the chosen key as shared
 * mutable state, so its fields must be set in the order the builder method uses. Input kinds come
 * from matching normalized type names against fixed lists.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Resources;
using System.Text;
using System.Text.Json.Nodes;

namespace ApiCompatibility;

internal static class SchemaScriptBuilder
{
    /// <summary>
    /// Returns the whole script as one string. Every statement is built from the same quotedTable
    /// and quotedKey, so changing the key choice changes all of them together.
    /// </summary>
    public static string BuildTableScript(ISqlDialect dialect, string tableName, string? configuredKey, IReadOnlyList<ColumnSchema> columns, ExportManifest manifest)
    {
        // configuredKey must be set here because CreateColumnDefinition reads it while ToList on
        // the next line runs the mapping once. The key field stays unset until it is assigned
        // below.
        var mapper = new ColumnMapper { dialect = dialect, configuredKey = configuredKey };
        var definitions = columns.Select(mapper.CreateColumnDefinition).ToList();
        // A definition is flagged Key when the schema marks it primary or its name equals
        // configuredKey ignoring case. The first such column in schema order wins.
        var key = definitions.FirstOrDefault(PredicateCache.Instance.IsPrimaryKey)?.Name;
        if (key is null)
        {
            // Fallback chain when no column is flagged: a non-blank configuredKey is used even if
            // no column has that name. Otherwise the first column's name is used, or a fixed
            // string when there are no columns at all.
            key = string.IsNullOrWhiteSpace(mapper.configuredKey) ? definitions.FirstOrDefault()?.Name ?? LocalizedStrings.ed() : mapper.configuredKey;
        }

        // Must come before the updatable filter, because IsEditableColumn compares each name
        // against key.
        mapper.key = key;
        // Identity columns are left out of insertSql, since only non-identity columns get a name
        // and a placeholder.
        var insertable = definitions.Where(PredicateCache.Instance.IsNotIdentity).ToList();
        var updatable = definitions.Where(mapper.IsEditableColumn).ToList();
        var slug = ToSlug(tableName);
        var quotedTable = mapper.dialect.QuoteIdentifier(tableName);
        var quotedKey = mapper.dialect.QuoteIdentifier(mapper.key);
        var columnList = string.Join(LocalizedStrings.j(), definitions.Select(mapper.QuoteColumnName));
        // The same columnList feeds both pagedSelect and selectById, so both return columns in
        // schema order.
        var pagedSelect = BuildColumnScript(mapper.dialect.TargetType, quotedTable, quotedKey, columnList);
        var selectById = LocalizedStrings.EY() + columnList + LocalizedStrings.Ey() + quotedTable
            + LocalizedStrings.Vw() + quotedKey + LocalizedStrings.vL();

        string insertSql;
        // For example, columns Id (identity) and Name give one quoted name and one placeholder. A
        // table whose columns are all identity falls to the else branch.
        if (insertable.Count != 0)
        {
            insertSql = LocalizedStrings.VG() + quotedTable + LocalizedStrings.DK()
                + string.Join(LocalizedStrings.j(), insertable.Select(mapper.QuoteColumnIdentifier))
                + LocalizedStrings.Vg()
                + string.Join(LocalizedStrings.j(), insertable.Select(PredicateCache.Instance.GetPlaceholder))
                + LocalizedStrings.bg();
        }
        else
        {
            // With nothing insertable, this form uses only the table and the key, with no column
            // list or placeholders.
            insertSql = LocalizedStrings.VG() + quotedTable + LocalizedStrings.wA() + quotedKey;
        }

        // updatable excludes identity columns and the key. A table holding only those gets the
        // fixed fallback string in place of a statement.
        var updateSql = updatable.Count != 0
            ? LocalizedStrings.VZ() + quotedTable + LocalizedStrings.Vz()
                + string.Join(LocalizedStrings.j(), updatable.Select(mapper.QuoteColumnWithSuffix))
                + LocalizedStrings.Vw() + quotedKey + LocalizedStrings.vL()
            : LocalizedStrings.h();
        var deleteSql = LocalizedStrings.ve() + quotedTable + LocalizedStrings.Vw() + quotedKey + LocalizedStrings.vL();
        // Each record comes from PredicateCache.ToJsonObject, so a column's required flag is false
        // whenever it is an identity column.
        var columnsJson = JsonReport.SerializeRecords(definitions.Select(PredicateCache.Instance.ToJsonObject));

        var builder = new StringBuilder();
        // Receives the manifest and a label that ends with the raw, unquoted table name.
        ReportWriter.WriteBlock(builder, LocalizedStrings.wa(), LocalizedStrings.wB(), LocalizedStrings.wb(), manifest, LocalizedStrings.wC() + tableName, LocalizedStrings.wc(), false);
        builder.AppendLine(LocalizedStrings.wa());
        builder.AppendLine(LocalizedStrings.wD());
        builder.AppendLine(LocalizedStrings.wd() + DatabaseTypeInfo.DisplayName(mapper.dialect.TargetType) + LocalizedStrings.wE());
        builder.AppendLine(LocalizedStrings.we());
        builder.AppendLine(LocalizedStrings.wF() + GetColumnTypeName(mapper.dialect.TargetType) + LocalizedStrings.BT());
        builder.AppendLine(LocalizedStrings.wf());
        builder.AppendLine(LocalizedStrings.wG());
        builder.AppendLine(LocalizedStrings.wg());
        builder.AppendLine(LocalizedStrings.wH());
        builder.AppendLine(LocalizedStrings.wh());
        builder.AppendLine(LocalizedStrings.wb());
        builder.AppendLine(LocalizedStrings.wI());
        builder.AppendLine(LocalizedStrings.wi());
        builder.AppendLine(LocalizedStrings.wJ());
        builder.AppendLine();
        // Statement values go through JsonQuote so quotes and backslashes inside SQL stay valid
        // inside the JSON string literal.
        builder.AppendLine(LocalizedStrings.wj() + JsonQuote(LocalizedStrings.wK() + slug) + LocalizedStrings.BF());
        builder.AppendLine(LocalizedStrings.wk() + JsonQuote(mapper.key) + LocalizedStrings.BF());
        builder.AppendLine(LocalizedStrings.wL() + JsonQuote(pagedSelect) + LocalizedStrings.BF());
        builder.AppendLine(LocalizedStrings.wl() + JsonQuote(selectById) + LocalizedStrings.BF());
        builder.AppendLine(LocalizedStrings.wM() + JsonQuote(insertSql) + LocalizedStrings.BF());
        builder.AppendLine(LocalizedStrings.wm() + JsonQuote(updateSql) + LocalizedStrings.BF());
        builder.AppendLine(LocalizedStrings.wN() + JsonQuote(deleteSql) + LocalizedStrings.BF());
        // The row count expression is appended without JsonQuote, so the text from
        // GetRowCountExpression goes into the output exactly as returned.
        builder.AppendLine(LocalizedStrings.wn() + GetRowCountExpression(mapper.dialect.TargetType) + LocalizedStrings.BF());
        // columnsJson is already serialized JSON and is inserted as-is.
        builder.AppendLine(LocalizedStrings.wO() + columnsJson + LocalizedStrings.BF());
        builder.AppendLine(LocalizedStrings.wo());
        builder.AppendLine(LocalizedStrings.wP());
        builder.AppendLine(LocalizedStrings.wp());
        builder.AppendLine(LocalizedStrings.wQ());
        builder.AppendLine(LocalizedStrings.wq());
        builder.AppendLine(LocalizedStrings.wR());
        builder.AppendLine(LocalizedStrings.wr());
        builder.AppendLine(LocalizedStrings.wS());
        builder.AppendLine();
        builder.Append(LocalizedStrings.ws());

        // Runs over the complete text, including the manifest block and every quoted value, and
        // replaces each occurrence of the marker with a property built from the dialect's count
        // expression and the quoted table.
        return builder.ToString().Replace(
            LocalizedStrings.wT(),
            LocalizedStrings.wt() + JsonQuote(LocalizedStrings.EY() + mapper.dialect.CountExpression + LocalizedStrings.wU() + quotedTable) + LocalizedStrings.BF());
    }

    /// <summary>
    /// SqlServer and OracleDatabase share one suffix and MariaDb has its own. Every other type,
    /// including MySql and PostgreSql, takes the default suffix after the same column, table and
    /// key prefix.
    /// </summary>
    internal static string BuildColumnScript(DatabaseType databaseType, string table, string key, string columnList)
    {
        return databaseType switch
        {
            DatabaseType.SqlServer => LocalizedStrings.EY() + columnList + LocalizedStrings.Ey() + table + LocalizedStrings.uq() + key + LocalizedStrings.wu(),
            DatabaseType.OracleDatabase => LocalizedStrings.EY() + columnList + LocalizedStrings.Ey() + table + LocalizedStrings.uq() + key + LocalizedStrings.wu(),
            DatabaseType.MariaDb => LocalizedStrings.EY() + columnList + LocalizedStrings.Ey() + table + LocalizedStrings.uq() + key + LocalizedStrings.wV(),
            _ => LocalizedStrings.EY() + columnList + LocalizedStrings.Ey() + table + LocalizedStrings.uq() + key + LocalizedStrings.wv(),
        };
    }

    /// <summary>
    /// SqlServer and OracleDatabase share a result. MariaDb has its own, and every other type gets
    /// the default.
    /// </summary>
    private static string GetRowCountExpression(DatabaseType databaseType)
    {
        return databaseType switch
        {
            DatabaseType.SqlServer or DatabaseType.OracleDatabase => LocalizedStrings.wW(),
            DatabaseType.MariaDb => LocalizedStrings.ww(),
            _ => LocalizedStrings.wX()
        };
    }

    /// <summary>
    /// Sqlite and Firebird map to the same name, and any type not listed gets the default.
    /// </summary>
    internal static string GetColumnTypeName(DatabaseType databaseType)
    {
        return databaseType switch
        {
            DatabaseType.SqlServer => LocalizedStrings.wx(),
            DatabaseType.PostgreSql => LocalizedStrings.wY(),
            DatabaseType.MySql => LocalizedStrings.wy(),
            DatabaseType.OracleDatabase => LocalizedStrings.wz(),
            DatabaseType.MariaDb => LocalizedStrings.XA(),
            DatabaseType.Sqlite or DatabaseType.Firebird => LocalizedStrings.Xa(),
            _ => LocalizedStrings.XB()
        };
    }

    /// <summary>
    /// Serializing a string produces a JSON string literal with its surrounding quotes and escapes,
    /// using the serializer's default encoder.
    /// </summary>
    private static string JsonQuote(string value) => System.Text.Json.JsonSerializer.Serialize(value);

    /// <summary>
    /// Uses only the text after the last dot, maps each character that is not a letter or digit to
    /// a dash, lowercases the rest and trims outer dashes. For example, "dbo.Order Items" gives
    /// "order-items", and "dbo.__" trims to nothing and takes the fallback string.
    /// </summary>
    private static string ToSlug(string name)
    {
        string slug = new string(
            (name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..] : name)
            .Select(PredicateCache.Instance.SanitizeChar).ToArray()).Trim('-');
        return slug.Length == 0 ? LocalizedStrings.Xb() : slug;
    }

    /// <summary>
    /// Checks run in order and the first match wins, so a type listed in an earlier group never
    /// reaches the large-text or length checks.
    /// </summary>
    private static string GetInputKind(ColumnSchema column)
    {
        var normalized = NormalizeType(column.DataType);
        if (IsOneOf(normalized, LocalizedStrings.tz(), LocalizedStrings.tT(), LocalizedStrings.Ud()))
        {
            return LocalizedStrings.XC();
        }

        if (IsOneOf(normalized,
                LocalizedStrings.tx(), LocalizedStrings.tY(), LocalizedStrings.ty(), LocalizedStrings.tZ(),
                LocalizedStrings.tS(), LocalizedStrings.ts(), LocalizedStrings.UD(), LocalizedStrings.tu(),
                LocalizedStrings.UF(), LocalizedStrings.Uf(), LocalizedStrings.Uh(), LocalizedStrings.UI(),
                LocalizedStrings.UK(), LocalizedStrings.Uk()))
        {
            return LocalizedStrings.KE();
        }

        if (IsOneOf(normalized,
                LocalizedStrings.Ua(), LocalizedStrings.tt(), LocalizedStrings.tU(), LocalizedStrings.UE(),
                LocalizedStrings.Ui(), LocalizedStrings.UJ(), LocalizedStrings.UL(), LocalizedStrings.Ul(),
                LocalizedStrings.UN(), LocalizedStrings.UO()))
        {
            return LocalizedStrings.tl();
        }

        if (normalized == LocalizedStrings.UB())
        {
            return LocalizedStrings.JR();
        }

        if (IsOneOf(normalized, LocalizedStrings.Ub(), LocalizedStrings.Us(), LocalizedStrings.UT()))
        {
            return LocalizedStrings.Db();
        }

        if (IsOneOf(normalized,
                LocalizedStrings.tV(), LocalizedStrings.UG(), LocalizedStrings.Ug(), LocalizedStrings.Up(),
                LocalizedStrings.Uq(), LocalizedStrings.UR()))
        {
            return LocalizedStrings.Xc();
        }

        // This check precedes the length rule, so large-text types keep their own kind even when
        // MaxLength is over 500.
        if (IsLargeText(column))
        {
            return LocalizedStrings.XD();
        }

        // An unlisted type with MaxLength 1000 gets the first kind. With MaxLength null or 500,
        // only the type list decides.
        return column.MaxLength is > 500
            || IsOneOf(normalized,
                LocalizedStrings.WG(), LocalizedStrings.Wf(), LocalizedStrings.Wl(),
                LocalizedStrings.Wd(), LocalizedStrings.Wg(), LocalizedStrings.Wh())
            ? LocalizedStrings.Xd()
            : LocalizedStrings.nY();
    }

    /// <summary>
    /// The same result also sets the Binary flag in CreateColumnDefinition, so both uses change
    /// together.
    /// </summary>
    private static bool IsLargeText(ColumnSchema column)
    {
        var normalized = NormalizeType(column.DataType);
        return IsOneOf(normalized,
            LocalizedStrings.Uj(), LocalizedStrings.UH(), LocalizedStrings.UA(), LocalizedStrings.Un(),
            LocalizedStrings.UM(), LocalizedStrings.Um(), LocalizedStrings.tW(), LocalizedStrings.tX(),
            LocalizedStrings.tw(), LocalizedStrings.Ue());
    }

    /// <summary>
    /// Null becomes a fallback string. The text is then trimmed, uppercased and cut at the first
    /// parenthesis: " decimal (10,2)" becomes "DECIMAL". A parenthesis at index 0 leaves the string
    /// whole.
    /// </summary>
    private static string NormalizeType(string? type)
    {
        var normalized = (type ?? LocalizedStrings.h()).Trim().ToUpperInvariant();
        var index = normalized.IndexOf('(');
        return index <= 0 ? normalized : normalized[..index].Trim();
    }

    /// <summary>
    /// Exact ordinal match, so candidates must already be in the uppercase form that NormalizeType
    /// produces.
    /// </summary>
    private static bool IsOneOf(string value, params string[] candidates) => Array.IndexOf(candidates, value) >= 0;

    private sealed record ColumnDefinition(string Name, string DatabaseType, string Input, bool Required, bool Identity, bool Key, bool Binary, int? MaxLength);

    /// <summary>
    /// A single shared instance whose methods are passed as delegates to the LINQ calls above. It
    /// holds no state.
    /// </summary>
    private sealed class PredicateCache
    {
        public static readonly PredicateCache Instance = new PredicateCache();
        internal bool IsPrimaryKey(ColumnDefinition column) => column.Key;
        internal bool IsNotIdentity(ColumnDefinition column) => !column.Identity;
        /// <summary>
        /// Ignores the column and returns the same placeholder for each one, so the placeholder
        /// count always equals the insertable column count.
        /// </summary>
        internal string GetPlaceholder(ColumnDefinition column) => LocalizedStrings.gI();
        internal JsonObject ToJsonObject(ColumnDefinition column)
            => JsonReport.BuildRecord(column.Name, column.DatabaseType, column.Input, column.Required && !column.Identity, column.Identity, column.Key, column.Binary, column.MaxLength);
        internal char SanitizeChar(char value) => !char.IsLetterOrDigit(value) ? '-' : char.ToLowerInvariant(value);
    }

    /// <summary>
    /// Mutable holder read by the delegates in BuildTableScript. Its dialect and configuredKey must
    /// be set before mapping, and key before IsEditableColumn.
    /// </summary>
    private sealed class ColumnMapper
    {
        public ISqlDialect dialect = null!;
        public string? configuredKey;
        public string key = null!;
        /// <summary>
        /// Required is true for non-nullable or primary-key columns. MaxLength is kept only in the
        /// range 1 to 10000, so -1 or 20000 become null.
        /// </summary>
        internal ColumnDefinition CreateColumnDefinition(ColumnSchema column) => new ColumnDefinition(
                column.ColumnName,
                column.DisplayType,
                GetInputKind(column),
                !column.IsNullable || column.IsPrimaryKey,
                column.IsIdentity,
                column.IsPrimaryKey || column.ColumnName.Equals(configuredKey, StringComparison.OrdinalIgnoreCase),
                IsLargeText(column),
                column.MaxLength is > 0 and <= 10000 ? column.MaxLength : null);
        internal bool IsEditableColumn(ColumnDefinition column) => !column.Identity && !column.Name.Equals(key, StringComparison.OrdinalIgnoreCase);
        internal string QuoteColumnName(ColumnDefinition column) => dialect.QuoteIdentifier(column.Name);
        internal string QuoteColumnIdentifier(ColumnDefinition column) => dialect.QuoteIdentifier(column.Name);
        /// <summary>
        /// Appends the same suffix that follows the quoted key in the single-key conditions built
        /// above.
        /// </summary>
        internal string QuoteColumnWithSuffix(ColumnDefinition column) => dialect.QuoteIdentifier(column.Name) + LocalizedStrings.vL();
    }
}
