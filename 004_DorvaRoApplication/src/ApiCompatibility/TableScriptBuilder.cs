/*
 * Builds the text of a PHP page for listing and editing one database table, using that table's
 * column schema and a SQL dialect. BuildTableScript turns each ColumnSchema into a
 * ColumnDefinition that records the input kind, the required, identity, key and binary flags, and
 * a capped length. It then works out the key, insert and update column lists and quotes them
 * through the dialect to build SQL fragments. It writes those fragments as named parameters,
 * writes the field metadata as JSON twice, and adds one form group and one cell per column. The
 * helpers only build strings and share no state.
 */
using System.Net;
using System.Text;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Resources;

namespace ApiCompatibility;

/// <summary>
/// Stateless: every member is static and works only on its arguments.
/// </summary>
internal static class TableScriptBuilder
{
    /// <summary>
    /// keyColumn may be null; columns are processed in the order given, and that order sets the
    /// field offsets, JSON order and placeholder indices.
    /// </summary>
    public static string BuildTableScript(
        ISqlDialect dialect,
        string tableName,
        string? keyColumn,
        IReadOnlyList<ColumnSchema> columns,
        ExportManifest manifest
    )
    {
        var formFields = columns.Select(column => ColumnDefinition.ForColumn(column, keyColumn)).ToList();
        // The first field flagged IsKey wins over the argument: with Id as primary key and
        // keyColumn "code" matching no column, key becomes "Id".
        var key        = formFields.FirstOrDefault(static field => field.IsKey)?.Name ?? keyColumn;
        // Identity columns are dropped from both lists, and the update list also drops the key
        // (compared ignoring case). For Id (identity, key), Name and Age, insertCols is Name, Age
        // and updateCols is Name, Age.
        var insertCols = formFields.Where(static field => !field.IsIdentity).Select(static field => field.Name).ToList();
        var updateCols = formFields.Where(field => !field.IsIdentity && !field.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).Select(static field => field.Name).ToList();

        var quotedTable   = dialect.QuoteIdentifier(tableName);
        var quotedKey     = dialect.QuoteIdentifier(key);
        // Unlike the insert and update lists, this row keeps every field, identity and key
        // included, quoted by the dialect in schema order.
        var positionalRow = string.Join(LocalizedStrings.j(), formFields.Select(field => dialect.QuoteIdentifier(field.Name)));
        var columnList    = BuildColumnList(dialect.TargetType, quotedTable, quotedKey, positionalRow);
        var insertColumns = BuildInsertColumnList(quotedTable, dialect, insertCols);
        var updateColumns = BuildUpdateSetList(quotedTable, quotedKey, dialect, updateCols);
        // Ends with the same Vw()/quotedKey/XE() tail as the update fragment, so delete and update
        // address a row through the key in the same way.
        var deleteExpr    = $"{LocalizedStrings.ve()}{quotedTable}{LocalizedStrings.Vw()}{quotedKey}{LocalizedStrings.XE()}";

        // Required is reported false for identity fields even when the column is not nullable, in
        // line with FormGroup, which gives identity fields no required attribute.
        var modelJson = JsonReport.SerializeRecords(
            formFields.Select(static field => JsonReport.BuildRecord(
                    field.Name,
                    field.DatabaseType,
                    field.Input,
                    field.IsRequired && !field.IsIdentity,
                    field.IsIdentity,
                    field.IsKey,
                    field.IsBinary,
                    field.MaxLength))
        );

        // Offsets are one-based and feed FieldId, so "First Name" and "first-name", which share
        // the slug "first-name", still get distinct ids through offsets 1 and 2.
        var formGroups = string.Join(Environment.NewLine, formFields.Select(static (field, index) => FormGroup(field, index + 1)));
        var tableCells = string.Join(Environment.NewLine, formFields.Select(static field => LocalizedStrings.anY() + Html(field.Name) + LocalizedStrings.cd()));

        var sb = new StringBuilder();

        sb.AppendLine("<?php");
        sb.AppendLine("// DorvaRo v2.3 — Generated CRUD page");
        sb.AppendLine();

        // The block is written before the page's own header lines and gets an identifier built
        // from the table name plus a fixed description string.
        ReportWriter.WriteBlock(sb, LocalizedStrings.wa(), LocalizedStrings.wB(), LocalizedStrings.wb(), manifest, "DorvaRo.Table." + tableName, "Controlled by scaffold config (anonymous).", false);

        sb.AppendLine(LocalizedStrings.wa());
        sb.AppendLine(LocalizedStrings.Xg());
        // The target-specific label from GetTypeLabel is placed between two fixed string pieces.
        sb.AppendLine($"{LocalizedStrings.XH()}{GetTypeLabel(dialect.TargetType)}{LocalizedStrings.BT()}");
        sb.AppendLine(LocalizedStrings.Xh());
        sb.AppendLine(LocalizedStrings.XI());
        sb.AppendLine(LocalizedStrings.wB());
        sb.AppendLine(LocalizedStrings.Xi());
        sb.AppendLine(LocalizedStrings.XJ());
        sb.AppendLine(LocalizedStrings.Xj());
        sb.AppendLine(LocalizedStrings.wb());
        sb.AppendLine();
        // Each value passes through Param, and therefore through Quote. The parameter names are
        // written as they are.
        Param(sb, "tableName", tableName);
        Param(sb, "keyColumn", key);
        Param(sb, "columnList", columnList);
        // Built from the same EY()/Ey() pieces as BuildColumnList, with the dialect's count
        // expression in place of the column row.
        Param(sb, "countExpr", LocalizedStrings.EY() + dialect.CountExpression + LocalizedStrings.Ey() + quotedTable);
        Param(sb, "insertColumns", insertColumns);
        Param(sb, "updateColumns", updateColumns);
        Param(sb, LocalizedStrings.Xm(), deleteExpr);
        sb.AppendLine(LocalizedStrings.wo());
        sb.AppendLine(LocalizedStrings.XN());
        sb.AppendLine(LocalizedStrings.Xn());
        // The same JSON text appears here and again after the table cells.
        sb.AppendLine(modelJson);
        sb.AppendLine(LocalizedStrings.XO());
        // These arrays hold raw column names, not dialect-quoted identifiers.
        sb.AppendLine(LocalizedStrings.Xo() + JsArray(insertCols) + LocalizedStrings.BF());
        sb.AppendLine(LocalizedStrings.XP() + JsArray(updateCols) + LocalizedStrings.BF());
        sb.AppendLine();
        // Append is used instead of AppendLine so the generated groups and cells continue directly
        // after each fixed segment.
        sb.Append(LocalizedStrings.Xp());
        sb.AppendLine(formGroups);
        sb.Append(LocalizedStrings.XQ());
        sb.AppendLine(tableCells);
        sb.Append(LocalizedStrings.Xq());
        sb.AppendLine(modelJson);
        sb.Append(LocalizedStrings.XR());

        return sb.ToString();
    }

    /// <summary>
    /// The leading pieces are the same for every target. Only the tail after the key differs:
    /// PostgreSql and TimescaleDb share one, MySql has its own, and every other target uses the
    /// third.
    /// </summary>
    private static string BuildColumnList(DatabaseType targetType, string quotedTable, string quotedKey, string positionalRow)
    {
        return targetType switch
        {
            DatabaseType.PostgreSql
                or DatabaseType.TimescaleDb =>
                $"{LocalizedStrings.EY()}{positionalRow}{LocalizedStrings.Ey()}{quotedTable}{LocalizedStrings.uq()}{quotedKey}{LocalizedStrings.Xr()}",
            DatabaseType.MySql =>
                $"{LocalizedStrings.EY()}{positionalRow}{LocalizedStrings.Ey()}{quotedTable}{LocalizedStrings.uq()}{quotedKey}{LocalizedStrings.XS()}",
            _ =>
                $"{LocalizedStrings.EY()}{positionalRow}{LocalizedStrings.Ey()}{quotedTable}{LocalizedStrings.uq()}{quotedKey}{LocalizedStrings.Xs()}",
        };
    }

    /// <summary>
    /// Returns empty when there are no non-identity columns. Placeholders are numbered from zero by
    /// position, so three columns give any()0, any()1 and any()2.
    /// </summary>
    private static string BuildInsertColumnList(string quotedTable, ISqlDialect dialect, List<string> insertCols)
    {
        if (insertCols.Count == 0) return string.Empty;

        return $"{LocalizedStrings.VG()}{quotedTable}{LocalizedStrings.DK()}{string.Join(LocalizedStrings.j(), insertCols.Select(dialect.QuoteIdentifier))}{LocalizedStrings.Vg()}{string.Join(LocalizedStrings.j(), insertCols.Select(static (_, index) => $"{LocalizedStrings.any()}{index}"))}{LocalizedStrings.bg()}";
    }

    /// <summary>
    /// Returns empty when only key and identity columns exist. For Name, Age each column is paired
    /// with its zero-based index, giving 0 and 1, and the key fragment follows the joined list.
    /// </summary>
    private static string BuildUpdateSetList(string quotedTable, string quotedKey, ISqlDialect dialect, List<string> updateCols)
    {
        if (updateCols.Count == 0) return string.Empty;

        return $"{LocalizedStrings.VZ()}{quotedTable}{LocalizedStrings.Vz()}{string.Join(LocalizedStrings.j(), updateCols.Select((name, index) => $"{dialect.QuoteIdentifier(name)}{LocalizedStrings.anZ()}{index}"))}{LocalizedStrings.Vw()}{quotedKey}{LocalizedStrings.XE()}";
    }

    /// <summary>
    /// Iris and Cache share one label, and any target not listed falls to XW().
    /// </summary>
    private static string GetTypeLabel(DatabaseType targetType)
    {
        return targetType switch
        {
            DatabaseType.SqlServer => LocalizedStrings.XT(),
            DatabaseType.OracleDatabase    => LocalizedStrings.Xt(),
            DatabaseType.PostgreSql => LocalizedStrings.XU(),
            DatabaseType.TimescaleDb  => LocalizedStrings.Xu(),
            DatabaseType.MySql     => LocalizedStrings.XV(),
            DatabaseType.Iris
                or DatabaseType.Cache => LocalizedStrings.Xv(),
            _ => LocalizedStrings.XW(),
        };
    }

    /// <summary>
    /// Picks the control markup by comparing field.Input with the exact values InferInput returns,
    /// so those two methods must stay in step.
    /// </summary>
    private static string FormGroup(ColumnDefinition field, int columnOffset)
    {
        var fieldId    = FieldId(field.Name, columnOffset);
        var name       = Html(field.Name);
        var dataType   = Html(field.DatabaseType);
        var attributes = $"{LocalizedStrings.Xw()}{fieldId}{LocalizedStrings.XX()}{name}{LocalizedStrings.Xx()}{name}{LocalizedStrings.BT()}";
        // Identity fields have already returned by this point in practice; the check mirrors the
        // JSON record rule.
        var required   = field.IsRequired && !field.IsIdentity ? LocalizedStrings.XY() : string.Empty;
        // ForColumn has already limited MaxLength to null or 1 to 10000; the pattern also rejects
        // null. Only the Xd() branch and the fallback emit it.
        var maxLength  = field.MaxLength is > 0 ? $"{LocalizedStrings.Xy()}{field.MaxLength}{LocalizedStrings.BT()}" : string.Empty;

        // Identity fields get only the shared attributes, with no required flag, length, label
        // text or wrapper.
        if (field.IsIdentity)
            return LocalizedStrings.XZ() + attributes + LocalizedStrings.Xz();

        string input;
        if (field.Input == LocalizedStrings.XC())
            input = LocalizedStrings.xA() + attributes + LocalizedStrings.xa();
        else if (field.Input == LocalizedStrings.KE())
            input = $"{LocalizedStrings.xA()}{attributes}{LocalizedStrings.xB()}{required}{LocalizedStrings.gP()}";
        else if (field.Input == LocalizedStrings.tl())
            input = $"{LocalizedStrings.xA()}{attributes}{LocalizedStrings.xb()}{required}{LocalizedStrings.gP()}";
        else if (field.Input == LocalizedStrings.JR())
            input = $"{LocalizedStrings.xA()}{attributes}{LocalizedStrings.xC()}{required}{LocalizedStrings.gP()}";
        else if (field.Input == LocalizedStrings.Db())
            input = $"{LocalizedStrings.xA()}{attributes}{LocalizedStrings.xc()}{required}{LocalizedStrings.gP()}";
        else if (field.Input == LocalizedStrings.Xc())
            input = $"{LocalizedStrings.xA()}{attributes}{LocalizedStrings.xD()}{required}{LocalizedStrings.gP()}";
        else if (field.Input == LocalizedStrings.XD())
            input = $"{LocalizedStrings.xA()}{attributes}{LocalizedStrings.xd()}{required}{LocalizedStrings.gP()}";
        else if (field.Input == LocalizedStrings.Xd())
            input = $"{LocalizedStrings.xE()}{attributes}{LocalizedStrings.xe()}{maxLength}{required}{LocalizedStrings.xF()}";
        else
            input = $"{LocalizedStrings.xA()}{attributes}{LocalizedStrings.xf()}{ControlAttribute(field.Name)}{LocalizedStrings.BT()}{maxLength}{required}{LocalizedStrings.gP()}";

        // IsRequired includes nullable primary keys, so those are marked as required too.
        var requiredMark = field.IsRequired ? LocalizedStrings.KD() : LocalizedStrings.kg();

        return $"{LocalizedStrings.xG()}{Environment.NewLine}{LocalizedStrings.xg()}{fieldId}{LocalizedStrings.aj()}{name}{LocalizedStrings.xH()}{dataType}{LocalizedStrings.aG()}{requiredMark}{LocalizedStrings.xh()}{Environment.NewLine}{LocalizedStrings.xI()}{input}{Environment.NewLine}{LocalizedStrings.xi()}";
    }

    /// <summary>
    /// DatabaseType here is the column's display string, not the DatabaseType enum used elsewhere
    /// in this class.
    /// </summary>
    private sealed record ColumnDefinition(
        string Name,
        string DatabaseType,
        string Input,
        bool IsRequired,
        bool IsIdentity,
        bool IsKey,
        bool IsBinary,
        int? MaxLength)
    {
        /// <summary>
        /// A field is required if it is not nullable or is a primary key. It is a key if it is a
        /// primary key or its name matches keyColumn ignoring case, so more than one field can be
        /// IsKey. MaxLength is kept only in 1 to 10000: 255 stays, while 0, -1 and 65535 become
        /// null.
        /// </summary>
        public static ColumnDefinition ForColumn(ColumnSchema column, string? keyColumn)
        {
            return new ColumnDefinition(
                column.ColumnName,
                column.DisplayType,
                InferInput(column),
                !column.IsNullable || column.IsPrimaryKey,
                column.IsIdentity,
                column.IsPrimaryKey || column.ColumnName.Equals(keyColumn, StringComparison.OrdinalIgnoreCase),
                IsBinaryInput(column),
                column.MaxLength is > 0 and <= 10000 ? column.MaxLength : null);
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins. The binary test runs before the multiline
    /// test, so a binary type never becomes a textarea-style input, and anything unmatched falls to
    /// nY().
    /// </summary>
    private static string InferInput(ColumnSchema column)
    {
        var type = BaseType(column.DataType);

        if (IsOneOf(type, LocalizedStrings.tz(), LocalizedStrings.tT(), LocalizedStrings.Ud()))
            return LocalizedStrings.XC();

        if (IsOneOf(type, LocalizedStrings.tx(), LocalizedStrings.tY(), LocalizedStrings.ty(), LocalizedStrings.tZ(), LocalizedStrings.tS(), LocalizedStrings.ts(), LocalizedStrings.UD(),
                LocalizedStrings.tu(), LocalizedStrings.UF(), LocalizedStrings.Uf(), LocalizedStrings.Uh(), LocalizedStrings.UI(), LocalizedStrings.UK(), LocalizedStrings.Uk()))
            return LocalizedStrings.KE();

        if (IsOneOf(type, LocalizedStrings.Ua(), LocalizedStrings.tt(), LocalizedStrings.tU(), LocalizedStrings.UE(), LocalizedStrings.Ui(), LocalizedStrings.UJ(), LocalizedStrings.UL(),
                LocalizedStrings.Ul(), LocalizedStrings.UP(), LocalizedStrings.UN(), LocalizedStrings.UO(), LocalizedStrings.UQ()))
            return LocalizedStrings.tl();

        if (type == LocalizedStrings.UB())
            return LocalizedStrings.JR();

        if (IsOneOf(type, LocalizedStrings.Ub(), LocalizedStrings.Us(), LocalizedStrings.UT()))
            return LocalizedStrings.Db();

        if (IsOneOf(type, LocalizedStrings.tV(), LocalizedStrings.UG(), LocalizedStrings.Ug(), LocalizedStrings.Up(), LocalizedStrings.Uq(), LocalizedStrings.UR(),
                LocalizedStrings.Ur(), LocalizedStrings.US()))
            return LocalizedStrings.Xc();

        if (IsBinaryInput(column))
            return LocalizedStrings.XD();

        if (IsMultilineColumn(column, type))
            return LocalizedStrings.Xd();

        return LocalizedStrings.nY();
    }

    /// <summary>
    /// Shared by InferInput and by ForColumn's IsBinary flag, so both agree for the same column.
    /// </summary>
    private static bool IsBinaryInput(ColumnSchema column)
    {
        var type = BaseType(column.DataType);

        return IsOneOf(type, LocalizedStrings.UM(), LocalizedStrings.Um(), LocalizedStrings.tW(), LocalizedStrings.tX(), LocalizedStrings.tw(),
            LocalizedStrings.Uj(), LocalizedStrings.UH(), LocalizedStrings.UA(), LocalizedStrings.Un(), LocalizedStrings.Ue());
    }

    /// <summary>
    /// Listed types, or a raw MaxLength over 500 (before the 10000 cap, so 20000 counts), are
    /// always multiline. Otherwise the type must equal WG() and the name must contain one of the
    /// words, so "footnotes" or "context" also qualify.
    /// </summary>
    private static bool IsMultilineColumn(ColumnSchema column, string type)
    {
        var isTextish = IsOneOf(type, LocalizedStrings.Wf(), LocalizedStrings.Wg(), LocalizedStrings.Wl(), LocalizedStrings.WL(), LocalizedStrings.Wd(),
            LocalizedStrings.WE(), LocalizedStrings.WN(), LocalizedStrings.Wh());

        if (isTextish || column.MaxLength is > 500)
            return true;

        var hasTextishName = column.ColumnName.Contains("comment", StringComparison.OrdinalIgnoreCase)
                          || column.ColumnName.Contains("note", StringComparison.OrdinalIgnoreCase)
                          || column.ColumnName.Contains("description", StringComparison.OrdinalIgnoreCase)
                          || column.ColumnName.Contains("remarks", StringComparison.OrdinalIgnoreCase)
                          || column.ColumnName.Contains("text", StringComparison.OrdinalIgnoreCase);

        return type == LocalizedStrings.WG() && hasTextishName;
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, so candidates only match in the upper case that
    /// BaseType produces.
    /// </summary>
    private static bool IsOneOf(string value, params string[] candidates) => candidates.Contains(value);

    /// <summary>
    /// Null becomes empty. The value is trimmed and upper-cased, and text before the first '(' is
    /// kept, so " varchar (50) " becomes "VARCHAR"; a value starting with '(' is kept whole.
    /// </summary>
    private static string BaseType(string type)
    {
        var value = (type ?? string.Empty).Trim().ToUpperInvariant();
        var paren = value.IndexOf('(');
        return paren > 0 ? value[..paren].Trim() : value;
    }

    /// <summary>
    /// Email is checked first, so a name like "email_password" yields "email".
    /// </summary>
    private static string ControlAttribute(string name)
    {
        if (name.Contains("email", StringComparison.OrdinalIgnoreCase))
            return "email";

        if (name.Contains("password", StringComparison.OrdinalIgnoreCase) || name.Contains("secret", StringComparison.OrdinalIgnoreCase))
            return "password";

        return LocalizedStrings.nY();
    }

    private static void Param(StringBuilder sb, string name, string value)
    {
        sb.AppendLine(LocalizedStrings.xl() + name + LocalizedStrings.CU() + Quote(value) + LocalizedStrings.BF());
    }

    private static string JsArray(IEnumerable<string> values)
        => LocalizedStrings.hd() + string.Join(LocalizedStrings.j(), values.Select(Quote)) + LocalizedStrings.Fc();

    /// <summary>
    /// Wraps the value in aZ() on both sides after two replacements run in order. The second
    /// replacement acts on the output of the first, so swapping them changes the result.
    /// </summary>
    private static string Quote(string value)
        => LocalizedStrings.aZ() + value.Replace(LocalizedStrings.cK(), LocalizedStrings.vr()).Replace(LocalizedStrings.aZ(), LocalizedStrings.az()) + LocalizedStrings.aZ();

    /// <summary>
    /// Lower-cases letters, turns any other character into '-', and trims dashes at the ends while
    /// keeping inner runs. "User Name!" at offset 3 gives slug "user-name", and "$$" gives an empty
    /// slug, so kq() is used.
    /// </summary>
    private static string FieldId(string name, int index)
    {
        var slug = new string(name.Select(static c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray()).Trim('-');
        return $"{LocalizedStrings.xM()}{index}{LocalizedStrings.ff()}{(string.IsNullOrEmpty(slug) ? LocalizedStrings.kq() : slug)}";
    }

    /// <summary>
    /// Null is treated as empty before HTML encoding.
    /// </summary>
    private static string Html(string value) => WebUtility.HtmlEncode(value ?? string.Empty);
}
