/*
 * Turns a table's column schema into one generated script or form text and writes it, UTF-8 with a
 * byte-order mark, to the stream it was given. WriteColumnsAsync is the only method that produces
 * output. It picks a key column, then dispatches on the template kind. Php and Node go to external
 * builders. HtmlForm and every other kind are assembled here from LocalizedStrings fragments, with
 * one markup block per column from GenerateTypeScriptProperty. Rows are not consumed, so callers
 * are expected to write the columns once, then flush, then dispose.
 */
using System.Data.Common;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Resources;

namespace DataExport;

/// <summary>
/// Satisfies IRowWriter but works only from schema; the whole output depends on the column list and
/// the constructor arguments.
/// </summary>
internal sealed class ScriptWriter3 : IRowWriter, IAsyncDisposable
{
    /// <summary>
    /// Created without leaveOpen, so disposing this writer also closes the stream passed to the
    /// constructor.
    /// </summary>
    private readonly StreamWriter _writer;
    private readonly TemplateKind _lang;
    /// <summary>
    /// Trimmed, possibly dot-qualified object name; it is used raw in headers, JSON-quoted in the
    /// CRUD class and HTML-encoded in route and action strings.
    /// </summary>
    private readonly string _table;
    /// <summary>
    /// Identifier built from the last dot segment of _table plus a fixed suffix; used as the
    /// generated class name.
    /// </summary>
    private readonly string _class;
    /// <summary>
    /// Trimmed caller key; GenerateTypeScriptCode consults it only when no column is flagged as
    /// primary key.
    /// </summary>
    private readonly string _keyColumn;
    private readonly ISqlDialect _dialect;
    private readonly ExportManifest _context;

    /// <summary>
    /// Reports false so callers can skip streaming data; WriteRowAsync would discard any rows
    /// anyway.
    /// </summary>
    public bool NeedsRows => false;

    public ScriptWriter3(
        Stream stream,
        TemplateKind lang,
        string objectName,
        string keyColumn,
        ISqlDialect dialect,
        ExportManifest context)
    {
        // The NewLine setting affects only WriteLine calls on this writer; the generated text is
        // built with StringBuilder.AppendLine and Environment.NewLine, and is written with
        // WriteAsync.
        _writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)) { NewLine = LocalizedStrings.Bi() };
        _lang = lang;
        _table = string.IsNullOrWhiteSpace(objectName) ? LocalizedStrings.aJo() : objectName.Trim();
        // Keeps only the text after the last dot, e.g. "sales.order_items" gives "order_items",
        // which ToPascal turns into "Order_items" if Sanitize leaves it unchanged, before the
        // suffix is added.
        var name = _table.Contains('.') ? _table[(_table.LastIndexOf('.') + 1)..] : _table;
        _class = ToPascal(name) + LocalizedStrings.aJP();
        // A null key column becomes LocalizedStrings.h(); any other value is trimmed.
        _keyColumn = keyColumn?.Trim() ?? LocalizedStrings.h();
        _dialect = dialect;
        _context = context;
    }

    /// <summary>
    /// The full text is generated in memory and written in one WriteAsync call; ct is not passed to
    /// the write.
    /// </summary>
    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
    {
        // Despite its name, this call produces the output for every template kind, not only
        // TypeScript.
        var typescriptCode = GenerateTypeScriptCode(columns);
        await _writer.WriteAsync(typescriptCode).ConfigureAwait(false);
    }

    private string GenerateTypeScriptCode(IReadOnlyList<ColumnSchema> columns)
    {
        // Key precedence is the first column flagged IsPrimaryKey, then a non-empty _keyColumn,
        // then the first column's name, then LocalizedStrings.ed() when there are no columns; e.g.
        // columns [Id, Name] with no flags and an empty key give "Id".
        var keyCol = columns.FirstOrDefault(c => c.IsPrimaryKey)?.ColumnName
                     ?? (!string.IsNullOrEmpty(_keyColumn) ? _keyColumn : columns.Count > 0 ? columns[0].ColumnName : LocalizedStrings.ed());

        // Any kind not listed, including future enum values, falls through to the built-in CRUD
        // generator.
        return _lang switch
        {
            TemplateKind.Php => TableScriptBuilder.BuildTableScript(_dialect, _table, keyCol, columns, _context),
            TemplateKind.Node => SchemaScriptBuilder.BuildTableScript(_dialect, _table, keyCol, columns, _context),
            TemplateKind.HtmlForm => GenerateHtmlFormCode(columns),
            _ => GenerateTypeScriptCrudCode(columns, keyCol)
        };
    }

    private string GenerateTypeScriptCrudCode(IReadOnlyList<ColumnSchema> columns, string key)
    {
        // Matches the key name case-insensitively; when the key is not among the columns (a caller
        // key or the ed() fallback), this is false.
        var keyIsIdentity = columns.FirstOrDefault(c => c.ColumnName.Equals(key, StringComparison.OrdinalIgnoreCase))?.IsIdentity ?? false;
        // Ordinals start at 1 so field ids match the visible column order; all per-column blocks
        // become one string element.
        var tsProperties = string.Join(Environment.NewLine, columns.Select((c, i) => GenerateTypeScriptProperty(c, i + 1)));
        // HTML-encoded before being placed in route strings, e.g. "a&b" becomes "a&amp;b".
        var routeBase = HtmlEncodeAttr(_table);

        var sb = new StringBuilder();
        // ReportWriter.WriteBlock writes into sb first, so whatever it emits comes before every
        // block appended below.
        ReportWriter.WriteBlock(sb, LocalizedStrings.aJp(), LocalizedStrings.md(), LocalizedStrings.aJQ(), _context, LocalizedStrings.aJq() + _table, LocalizedStrings.aJR(), false);

        // tsProperties is passed as a single element, so AppendLine adds one line break after it,
        // while its inner blocks are already separated by Environment.NewLine.
        AppendLines(sb,
            LocalizedStrings.aJr(), LocalizedStrings.aJS(), LocalizedStrings.aJs(), LocalizedStrings.aJT(), LocalizedStrings.aJt(),
            LocalizedStrings.aJU() + routeBase + LocalizedStrings.aJu(),
            LocalizedStrings.aJV(), LocalizedStrings.aJv(), LocalizedStrings.aJW(), LocalizedStrings.aJw(),
            LocalizedStrings.aJX(), LocalizedStrings.aJx(), LocalizedStrings.aJY(), LocalizedStrings.aJy(),
            LocalizedStrings.aJZ(), LocalizedStrings.aJz(), LocalizedStrings.ajA(), LocalizedStrings.aja(),
            LocalizedStrings.ajB(), LocalizedStrings.ajb(), LocalizedStrings.ajC(), LocalizedStrings.ajc(),
            LocalizedStrings.ajD() + routeBase + LocalizedStrings.ajd(),
            LocalizedStrings.ajE(), LocalizedStrings.aje(), LocalizedStrings.ajF(),
            tsProperties,
            LocalizedStrings.ajf(), LocalizedStrings.ajG(), LocalizedStrings.ajg(), LocalizedStrings.ajH(),
            LocalizedStrings.ajh(), LocalizedStrings.ajf(), LocalizedStrings.ajI(), LocalizedStrings.aji(),
            LocalizedStrings.ajJ(),
            string.Empty);

        // JsonStr yields quoted, escaped literals; bool.ToString gives "True" or "False",
        // lowercased here to "true" or "false" for script syntax.
        AppendLines(sb,
            LocalizedStrings.ajj(),
            LocalizedStrings.ajK() + _class + LocalizedStrings.xo(),
            LocalizedStrings.ajk(), LocalizedStrings.ajL(), LocalizedStrings.ajl(),
            LocalizedStrings.ajM() + JsonStr(_table) + LocalizedStrings.BF(),
            LocalizedStrings.ajm() + JsonStr(key) + LocalizedStrings.BF(),
            LocalizedStrings.ajN() + keyIsIdentity.ToString().ToLowerInvariant() + LocalizedStrings.BF(),
            LocalizedStrings.ajn(),
            string.Empty);

        // Each block ends with string.Empty, which AppendLine turns into a blank separator line.
        AppendLines(sb,
            LocalizedStrings.ajO(), LocalizedStrings.ajo(), LocalizedStrings.ajP(), LocalizedStrings.ajp(),
            LocalizedStrings.ajQ(), LocalizedStrings.ajq(), LocalizedStrings.ajR(), LocalizedStrings.ajr(),
            LocalizedStrings.ajS(), LocalizedStrings.ajs(), LocalizedStrings.ajT(), LocalizedStrings.ajt(),
            LocalizedStrings.ajn(),
            string.Empty);

        AppendLines(sb,
            LocalizedStrings.ajU(), LocalizedStrings.aju(), LocalizedStrings.ajV(), LocalizedStrings.ajv(),
            LocalizedStrings.ajW(), LocalizedStrings.ajw(), LocalizedStrings.ajX(),
            LocalizedStrings.ajn(),
            string.Empty);

        AppendLines(sb,
            LocalizedStrings.ajx(), LocalizedStrings.ajY(), LocalizedStrings.ajy(), LocalizedStrings.ajZ(),
            LocalizedStrings.ajn(),
            string.Empty);

        AppendLines(sb,
            LocalizedStrings.ajz(), LocalizedStrings.aKA(),
            LocalizedStrings.ajn(),
            string.Empty);

        AppendLines(sb,
            LocalizedStrings.aKa(), LocalizedStrings.ajY(), LocalizedStrings.aKB(), LocalizedStrings.ajZ(),
            LocalizedStrings.ajn(),
            string.Empty);

        AppendLines(sb,
            LocalizedStrings.aKb(), LocalizedStrings.ajY(), LocalizedStrings.aKC(), LocalizedStrings.ajZ(),
            LocalizedStrings.ajn(),
            string.Empty);

        AppendLines(sb,
            LocalizedStrings.aKc(), LocalizedStrings.aKD(), LocalizedStrings.aKd(), LocalizedStrings.aKE(),
            LocalizedStrings.aKe(), LocalizedStrings.aKF(), LocalizedStrings.aKE(),
            LocalizedStrings.ajn(), LocalizedStrings.xS(),
            string.Empty);

        // The derived class name is spliced in here as well as in the class declaration block
        // above, so both stay in step.
        AppendLines(sb,
            LocalizedStrings.aKf() + _class + LocalizedStrings.aKG(),
            LocalizedStrings.aKg(), LocalizedStrings.aKH(),
            string.Empty);

        AppendLines(sb,
            LocalizedStrings.aKh(), LocalizedStrings.aKI(), LocalizedStrings.aKi(), LocalizedStrings.aKJ(),
            LocalizedStrings.aKj(), LocalizedStrings.aKK(), LocalizedStrings.aKk(), LocalizedStrings.aKL(),
            LocalizedStrings.aKl(), LocalizedStrings.ajn(), LocalizedStrings.aKM(), LocalizedStrings.xS(),
            string.Empty);

        // This final block has no trailing string.Empty, so the output ends with a single line
        // break after its last fragment.
        AppendLines(sb,
            LocalizedStrings.aKm(), LocalizedStrings.aKN(), LocalizedStrings.aKn(), LocalizedStrings.aKO(),
            LocalizedStrings.aKo(), LocalizedStrings.aKP(), LocalizedStrings.aKp(), LocalizedStrings.aKQ(),
            LocalizedStrings.aKq());

        return sb.ToString();
    }

    /// <summary>
    /// Shares the opening fragments and the per-column markup with the CRUD generator but swaps in
    /// form-action strings and a different set of closing blocks.
    /// </summary>
    private string GenerateHtmlFormCode(IReadOnlyList<ColumnSchema> columns)
    {
        var htmlFormFields = string.Join(Environment.NewLine, columns.Select((c, i) => GenerateTypeScriptProperty(c, i + 1)));
        var formActionUrl = HtmlEncodeAttr(_table);

        var sb = new StringBuilder();
        // Same header call as the CRUD path, with a different title prefix and description
        // fragment.
        ReportWriter.WriteBlock(sb, LocalizedStrings.aJp(), LocalizedStrings.md(), LocalizedStrings.aJQ(), _context, LocalizedStrings.aKR() + _table, LocalizedStrings.aKr(), false);

        AppendLines(sb,
            LocalizedStrings.aJr(), LocalizedStrings.aJS(), LocalizedStrings.aJs(), LocalizedStrings.aJT(), LocalizedStrings.aJt(),
            LocalizedStrings.aKS() + formActionUrl + LocalizedStrings.aKs(),
            LocalizedStrings.aJV(), LocalizedStrings.aJv(), LocalizedStrings.aJW(), LocalizedStrings.aJw(),
            LocalizedStrings.aJX(), LocalizedStrings.aJx(), LocalizedStrings.aJY(), LocalizedStrings.aJy(),
            LocalizedStrings.aJZ(), LocalizedStrings.aJz(), LocalizedStrings.ajA(), LocalizedStrings.aja(),
            LocalizedStrings.ajB(), LocalizedStrings.ajb(), LocalizedStrings.ajC(), LocalizedStrings.ajc(),
            LocalizedStrings.aKT() + formActionUrl + LocalizedStrings.aKt(),
            LocalizedStrings.ajE(), LocalizedStrings.aje(), LocalizedStrings.ajF(),
            htmlFormFields,
            LocalizedStrings.ajf(), LocalizedStrings.ajG(), LocalizedStrings.aKU(), LocalizedStrings.aKu(),
            LocalizedStrings.aKV(), LocalizedStrings.ajf(), LocalizedStrings.ajI(), LocalizedStrings.aji(),
            LocalizedStrings.aKv(),
            string.Empty);

        AppendLines(sb,
            LocalizedStrings.ajj(), LocalizedStrings.aKW(), LocalizedStrings.aKw(), LocalizedStrings.aKX(),
            LocalizedStrings.aKx(), LocalizedStrings.aKY(),
            string.Empty);

        AppendLines(sb,
            LocalizedStrings.aKy(), LocalizedStrings.aKZ(), LocalizedStrings.xS(),
            string.Empty);

        AppendLines(sb,
            LocalizedStrings.aKz(), LocalizedStrings.aKI(), LocalizedStrings.akA(), LocalizedStrings.aKJ(),
            LocalizedStrings.aKj(), LocalizedStrings.aka(), LocalizedStrings.aKL(), LocalizedStrings.aKl(),
            LocalizedStrings.ajn(), LocalizedStrings.aKM(), LocalizedStrings.xS(),
            string.Empty);

        AppendLines(sb,
            LocalizedStrings.akB(), LocalizedStrings.akb(), LocalizedStrings.akC(), LocalizedStrings.akc(),
            LocalizedStrings.aKp(), LocalizedStrings.aKQ(), LocalizedStrings.aKq());

        return sb.ToString();
    }

    /// <summary>
    /// A null element still appends a bare line break, because StringBuilder.AppendLine(null)
    /// writes only the terminator.
    /// </summary>
    private static void AppendLines(StringBuilder sb, params string[] lines)
    {
        foreach (var line in lines)
        {
            sb.AppendLine(line);
        }
    }

    /// <summary>
    /// Builds one column's block as an opening line, a label line, an indented control line and a
    /// closing line. The control is picked by testing the normalized data type against several type
    /// lists in order. If none match, it falls back to text-area rules and then to a name-based
    /// input type.
    /// </summary>
    private static string GenerateTypeScriptProperty(ColumnSchema column, int ordinal)
    {
        var fieldId = BuildFieldId(column.ColumnName, ordinal);
        var displayType = HtmlEncodeAttr(column.DisplayType);
        var columnName = HtmlEncodeAttr(column.ColumnName);
        // True for NOT NULL or primary-key columns unless they are identity; e.g. an identity
        // primary key gives false, a nullable non-key column gives false, and a NOT NULL varchar
        // gives true.
        var isOptional = (!column.IsNullable || column.IsPrimaryKey) && !column.IsIdentity;
        var opt = isOptional ? LocalizedStrings.XY() : LocalizedStrings.h();
        var idAttr = column.IsIdentity ? LocalizedStrings.akD() : LocalizedStrings.h();
        // Emitted only for lengths 1 to 10000; null, 0, -1 or 20000 produce LocalizedStrings.h().
        var maxLength = column.MaxLength is > 0 and <= 10_000
            ? LocalizedStrings.Xy() + column.MaxLength!.Value + LocalizedStrings.BT()
            : LocalizedStrings.h();
        // Upper-cases the type and drops size arguments, e.g. "nvarchar(50)" becomes "NVARCHAR"; a
        // null type starts from LocalizedStrings.h().
        var normDataType = (column.DataType ?? LocalizedStrings.h()).Trim().ToUpperInvariant();
        var paren = normDataType.IndexOf('(');
        // Requires paren > 0, so a type starting with "(" is kept whole instead of becoming empty.
        if (paren > 0)
        {
            normDataType = normDataType[..paren].Trim();
        }

        var attrs = isOptional ? LocalizedStrings.akE() : LocalizedStrings.akd();
        var labelLine = LocalizedStrings.ake() + fieldId + LocalizedStrings.aj() + columnName + LocalizedStrings.akF() + displayType + attrs + LocalizedStrings.xh();
        // inputCore leaves out the opt fragment; only the first type branch uses it, so that
        // branch's markup does not depend on isOptional.
        var inputCore = LocalizedStrings.Xw() + fieldId + LocalizedStrings.XX() + columnName + LocalizedStrings.akf() + HtmlEncodeAttr(column.DataType) + LocalizedStrings.BT() + idAttr;
        var input = inputCore + opt;

        string attrLine;
        // The branches are ordered and the first match wins; a type listed in two groups gets the
        // earlier group's markup.
        if (IsAnyOf(normDataType, LocalizedStrings.tz(), LocalizedStrings.tT(), LocalizedStrings.Ud()))
        {
            attrLine = LocalizedStrings.xA() + inputCore + LocalizedStrings.xa();
        }
        else if (IsAnyOf(normDataType,
                     LocalizedStrings.tx(), LocalizedStrings.tY(), LocalizedStrings.ty(), LocalizedStrings.tZ(),
                     LocalizedStrings.tS(), LocalizedStrings.ts(), LocalizedStrings.UD(), LocalizedStrings.tu(),
                     LocalizedStrings.UF(), LocalizedStrings.Uf(), LocalizedStrings.Uh(), LocalizedStrings.UI(),
                     LocalizedStrings.UK(), LocalizedStrings.Uk()))
        {
            attrLine = LocalizedStrings.xA() + input + LocalizedStrings.akG();
        }
        else if (IsAnyOf(normDataType,
                     LocalizedStrings.Ua(), LocalizedStrings.UO(), LocalizedStrings.UQ(), LocalizedStrings.tt(),
                     LocalizedStrings.tU(), LocalizedStrings.UE(), LocalizedStrings.Ui(), LocalizedStrings.UJ(),
                     LocalizedStrings.UL(), LocalizedStrings.Ul(), LocalizedStrings.UN(), LocalizedStrings.UP()))
        {
            attrLine = LocalizedStrings.xA() + input + LocalizedStrings.akg();
        }
        else if (IsAnyOf(normDataType, LocalizedStrings.UB()))
        {
            attrLine = LocalizedStrings.xA() + input + LocalizedStrings.akH();
        }
        else if (IsAnyOf(normDataType, LocalizedStrings.Ub(), LocalizedStrings.Us(), LocalizedStrings.UT()))
        {
            attrLine = LocalizedStrings.xA() + input + LocalizedStrings.akh();
        }
        else if (IsAnyOf(normDataType,
                     LocalizedStrings.tV(), LocalizedStrings.UG(), LocalizedStrings.Ug(), LocalizedStrings.Up(),
                     LocalizedStrings.Uq(), LocalizedStrings.UR(), LocalizedStrings.Ur(), LocalizedStrings.US()))
        {
            attrLine = LocalizedStrings.xA() + input + LocalizedStrings.akI();
        }
        else if (IsAnyOf(normDataType,
                     LocalizedStrings.UA(), LocalizedStrings.Ue(), LocalizedStrings.tW(), LocalizedStrings.tX(),
                     LocalizedStrings.tw(), LocalizedStrings.UH(), LocalizedStrings.Uj(), LocalizedStrings.UM(),
                     LocalizedStrings.Um(), LocalizedStrings.Un()))
        {
            attrLine = LocalizedStrings.xA() + input + LocalizedStrings.aki();
        }
        else if (ShouldBeInputText(column, normDataType))
        {
            attrLine = LocalizedStrings.xE() + input + LocalizedStrings.xe() + maxLength + LocalizedStrings.xF();
        }
        else
        {
            // Last resort: the input type comes from the column name, not the data type.
            attrLine = LocalizedStrings.xA() + input + LocalizedStrings.xf() + MapHtmlInputType(column.ColumnName) + LocalizedStrings.BT() + maxLength + LocalizedStrings.gP();
        }

        // Lines are joined with Environment.NewLine, matching the separators used by string.Join
        // in the callers.
        return LocalizedStrings.akJ() + Environment.NewLine + labelLine + Environment.NewLine + LocalizedStrings.Co() + attrLine + Environment.NewLine + LocalizedStrings.ajf();
    }

    private static bool IsAnyOf(string value, params string[] candidates)
    {
        // Exact ordinal comparison, so candidates only match because the value has already been
        // upper-cased and stripped of its size arguments.
        return candidates.Contains(value);
    }

    private static bool ShouldBeInputText(ColumnSchema column, string? normalizedDataType)
    {
        // Any of eight listed types qualifies at once, whatever its length.
        if (normalizedDataType == LocalizedStrings.Wf() || normalizedDataType == LocalizedStrings.Wg() ||
            normalizedDataType == LocalizedStrings.Wl() || normalizedDataType == LocalizedStrings.WL() ||
            normalizedDataType == LocalizedStrings.Wd() || normalizedDataType == LocalizedStrings.WE() ||
            normalizedDataType == LocalizedStrings.Wh() || normalizedDataType == LocalizedStrings.WN())
            return true;
        // Any column longer than 500 qualifies regardless of type; e.g. length 1000 gets this
        // branch, and its maxLength attribute is still emitted because 1000 is at most 10000.
        if (column.MaxLength is > 500)
            return true;
        // For the WG type only, a column qualifies when its name contains any of five fragments,
        // compared case-insensitively.
        return normalizedDataType == LocalizedStrings.WG() &&
               (column.ColumnName.Contains(LocalizedStrings.xJ(), StringComparison.OrdinalIgnoreCase) ||
                column.ColumnName.Contains(LocalizedStrings.xj(), StringComparison.OrdinalIgnoreCase) ||
                column.ColumnName.Contains(LocalizedStrings.kb(), StringComparison.OrdinalIgnoreCase) ||
                column.ColumnName.Contains(LocalizedStrings.xK(), StringComparison.OrdinalIgnoreCase) ||
                column.ColumnName.Contains(LocalizedStrings.xk(), StringComparison.OrdinalIgnoreCase));
    }

    private static string MapHtmlInputType(string columnName)
    {
        // Checks run in order, so a name containing both the dF fragment and the Gy fragment maps
        // to dF; all comparisons ignore case.
        if (columnName.Contains(LocalizedStrings.dF(), StringComparison.OrdinalIgnoreCase))
            return LocalizedStrings.dF();
        if (columnName.Contains(LocalizedStrings.Gy(), StringComparison.OrdinalIgnoreCase) ||
            columnName.Contains(LocalizedStrings.xL(), StringComparison.OrdinalIgnoreCase))
            return LocalizedStrings.Gy();
        return LocalizedStrings.nY();
    }

    private static string BuildFieldId(string segment, int ordinal)
    {
        // Each non-letter or non-digit becomes "-" and runs are not collapsed, e.g. "Order  Date"
        // gives "order--date"; Unicode letters are kept, and edge dashes are trimmed.
        var kebab = new string(segment.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '-').ToArray()).Trim('-');
        // A name with no letters or digits, e.g. "__", trims to empty and uses
        // LocalizedStrings.kq(); the ordinal keeps such ids distinct.
        return LocalizedStrings.xM() + ordinal + LocalizedStrings.ff() + (string.IsNullOrEmpty(kebab) ? LocalizedStrings.kq() : kebab);
    }

    private static string HtmlEncodeAttr(string? value)
    {
        // WebUtility.HtmlEncode escapes characters such as <, >, & and quotes; null is replaced by
        // LocalizedStrings.h() before encoding.
        return System.Net.WebUtility.HtmlEncode(value ?? LocalizedStrings.h());
    }

    private static string JsonStr(string? value) => System.Text.Json.JsonSerializer.Serialize(value ?? LocalizedStrings.h());

    private static string ToPascal(string value)
    {
        var sanitized = IdentifierNames.Sanitize(value);
        // Only the first character is upper-cased, so "order_items" gives "Order_items"; an empty
        // sanitized result uses LocalizedStrings.akj().
        return sanitized.Length == 0 ? LocalizedStrings.akj() : char.ToUpperInvariant(sanitized[0]) + sanitized[1..];
    }

    /// <summary>
    /// Rows are ignored; output comes only from the schema.
    /// </summary>
    public Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken ct) =>
        Task.CompletedTask;

    /// <summary>
    /// Pushes the buffered generated text into the underlying stream.
    /// </summary>
    public Task FlushAsync(CancellationToken ct) => _writer.FlushAsync(ct);

    public async ValueTask DisposeAsync()
    {
        // Disposal flushes any remaining text and closes the stream the writer wraps.
        await _writer.DisposeAsync().ConfigureAwait(false);
    }
}
