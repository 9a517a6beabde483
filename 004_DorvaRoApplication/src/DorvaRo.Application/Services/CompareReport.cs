/*
 * Turns one comparison outcome into two exports: a self-contained HTML report and a flat CSV.
 * ToHtml appends everything to a single StringBuilder in order: a verdict banner, a configuration
 * table, a metrics table, one section per kind of divergence with ready-to-copy SQL, the mismatch
 * detail table, a legend and a footer. Key lists in the HTML stream from a spilled key file when
 * one exists, or else come from the in-memory sample, and are capped at MaxKeysInHtml. ToCsv
 * writes metadata, metrics, sampled keys and per-column mismatches as five-field rows. The class
 * holds no state, so calls are independent.
 */
using System.Net;
using System.Text;
using DorvaRo.Domain.Entities;
using System.Globalization;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services;

/// <summary>
/// Single-file, print-friendly HTML report of a comparison: the configuration (tables,
/// keys, mapping, options), the results summary, and every divergence with the
/// source-vs-destination key, column and both values. CSS prints cleanly.
/// </summary>
public static class CompareReport
{
    /// <summary>
    /// Cap on the divergent keys an HTML report lists in the page and in its IN(...) repro queries.
    /// </summary>
    public const int MaxKeysInHtml = 50000;

    /// <summary>Stylesheet.</summary>
    internal const string Css = "body{font-family:Segoe UI,Arial,sans-serif;margin:0;color:#1c2330;background:#f6f8fa}main{max-width:1100px;margin:0 auto;padding:24px 20px}h1{font-size:22px;margin:0 0 4px}h2{font-size:16px;margin:28px 0 8px;color:#071b2d;border-bottom:1px solid #c9d3db;padding-bottom:4px}h3{font-size:14px;margin:16px 0 6px}table{border-collapse:collapse;margin-top:6px;background:#fff}th,td{border:1px solid #c9d3db;padding:5px 9px;text-align:left;vertical-align:top}th{background:#071b2d;color:#fff;font-weight:600}tr:nth-child(even) td{background:#f6f8fa}.n{text-align:right;font-variant-numeric:tabular-nums}.note{color:#4a5e6d;font-size:12px}.bad{color:#b3261e;font-weight:600}.verdict{font-size:16px;font-weight:600;padding:10px 14px;border-radius:6px;margin:12px 0}.verdict.ok{background:#e6f4e9;color:#176c2a}.verdict.bad{background:#fbeaea;color:#b3261e}.verdict.warn{background:#fdf3e1;color:#8a5a00}.warn{color:#8a5a00;font-weight:600}.okc{color:#176c2a}details summary{cursor:pointer;color:#0b6bc2;margin:6px 0}code,pre{font-family:Cascadia Mono,Consolas,monospace;font-size:12.5px}.code{position:relative;margin:6px 0 14px}.code pre{background:#0e1f2e;color:#e6edf3;padding:14px 16px;border-radius:6px;overflow:auto;max-height:480px;margin:0;white-space:pre}.code button{position:absolute;top:8px;right:8px;background:#35b94b;color:#071b2d;border:0;border-radius:6px;padding:5px 10px;font-weight:600;cursor:pointer}.ctx td:first-child,.review td:first-child{font-weight:600;white-space:nowrap}.review{width:100%}.review td:last-child{height:28px;width:75%}.ctx pre{margin:0;white-space:pre-wrap}.explain{margin:4px 0 8px}.foot{margin-top:28px}@media print{body{background:#fff}.code button{display:none}.code pre{max-height:none;color:#000;background:#f3f3f3}}\n";

    /// <summary>Full HTML document string.</summary>
    public static string ToHtml(CompareOperation op, CompareResult r, DateTime generatedAt,
        string? sourceLabel = null, string? targetLabel = null)
    {
        var sb = new StringBuilder();
        var title = Localizer.T(T.ReportTitle);
        // Total divergent rows across all three kinds. Only this sum decides the verdict: 0 gives
        // the OK banner, and anything else, for example 3 + 0 + 2 = 5, gives the bad banner with
        // that count.
        var diffRows = r.MissingInDestinationCount + r.MissingInSourceCount + r.MismatchedCount;
        var keyColumn = op.KeyColumn;
        // A blank or whitespace destination key column falls back to the source key column, so
        // both sides can share one key name.
        var destKeyColumn = string.IsNullOrWhiteSpace(op.DestKeyColumn) ? op.KeyColumn : op.DestKeyColumn;

        sb.Append(H.O);
        sb.Append(HtmlEncodeText(title));
        sb.Append(H.P).Append(H.BU).Append(H.BV);
        // The timestamp is formatted with a fixed format constant and then HTML-encoded like every
        // other text value.
        sb.Append(H.BW).Append(HtmlEncodeText(title)).Append(H.Q).Append(HtmlEncodeText(generatedAt.ToString(C.GenericDateTime))).Append(H.R);

        // Verdict banner — the headline outcome before the user reads any numbers.
        sb.Append(H.S);
        sb.Append(diffRows == 0
            ? H.T + HtmlEncodeText(Localizer.T(T.ReportVerdictOk))
            : H.N + HtmlEncodeText(Localizer.T(T.ReportVerdictBad, diffRows.ToString(C.Number))));
        sb.Append(H.R);

        // Configuration: tables, keys, mapping, options.
        sb.Append(H.X).Append(HtmlEncodeText(Localizer.T(T.ReportSectionConfig))).Append(H.Y);
        sb.Append(HtmlEncodeText(Localizer.T(T.LblSourceTable))).Append(H.Z).Append(HtmlEncodeText(Localizer.T(T.LblDestinationTable))).Append(H.AO);
        // The connection row appears only when at least one label was supplied. A missing side
        // shows a dash.
        if (sourceLabel is not null || targetLabel is not null)
            Row(sb, Localizer.T(T.ReportRowConnection), HtmlEncodeText(sourceLabel ?? C.Dash), HtmlEncodeText(targetLabel ?? C.Dash));
        // FormatSide shows the SQL text when a side is a query and the table name otherwise, so a
        // query-based side never shows an empty table cell.
        Row(sb, Localizer.T(T.ReportRowTables),
            FormatSide(op.SourceKind, op.SourceTableName, op.SourceQuery, HtmlEncodeText),
            FormatSide(op.DestKind, op.DestTableNameOrDefault, op.DestQuery, HtmlEncodeText));
        Row(sb, Localizer.T(T.LblKeyColumn), H.AA + HtmlEncodeText(keyColumn) + H.AB,
            H.AA + HtmlEncodeText(destKeyColumn) + H.AB);
        // The filter row needs both the ApplyWhere flag and a non-blank clause. The destination
        // cell shows a dash.
        if (op.ApplyWhere && !string.IsNullOrWhiteSpace(op.WhereClause))
            Row(sb, Localizer.T(T.ReportRowWhere), H.AA + HtmlEncodeText(op.WhereClause) + H.AB, C.Dash);
        // The mode text depends only on CompareValues. The mapping count below counts only entries
        // whose IsMapped is true, not the whole list.
        sb.Append(H.AC).Append(HtmlEncodeText(Localizer.T(T.ReportMetric))).Append(H.AD).Append(HtmlEncodeText(Localizer.T(op.CompareValues ? T.ReportModeStandard : T.ReportModeFast)));
        if (op.ColumnMappings is { Count: > 0 } mappings)
            sb.Append(H.AE).Append(HtmlEncodeText(Localizer.T(T.ReportMappedColumns, mappings.Count(m => m.IsMapped))));
        sb.Append(H.AF);

        // Results.
        sb.Append(H.X).Append(HtmlEncodeText(Localizer.T(T.ReportSectionResults))).Append(H.AG);
        // Each metric row is highlighted only when Results flags it, which happens for the three
        // divergence counts when they are above zero.
        foreach (var (label, value, highlight) in Results(r))
            sb.Append(H.AC).Append(HtmlEncodeText(label)).Append(H.AH).Append(highlight ? H.AI : C.Empty).Append(H.AK).Append(HtmlEncodeText(value)).Append(H.AS);
        sb.Append(H.AM);

        // Keys missing in the destination exist only in the source, so the repro SQL is built just
        // for the source side, using the source key column.
        if (r.MissingInDestinationCount > 0)
            EmitKeyListSection(sb, Localizer.T(T.ReportMissingInDestCount, r.MissingInDestinationCount.ToString(C.Number)),
                Localizer.T(T.ReportMissingInDestExplain),
                EmitKeySample(r.MissingInDestinationFile, r.MissingInDestinationSample), r.MissingInDestinationCount,
                new (string, SourceKind, string?, string?, string)[]
                {
                    (Localizer.T(T.ReportSide_Source), op.SourceKind, op.SourceTableName, op.SourceQuery, keyColumn),
                }, HtmlEncodeText);

        // Keys missing in the source exist only in the destination, so only the destination query
        // is built, and it uses destKeyColumn.
        if (r.MissingInSourceCount > 0)
            EmitKeyListSection(sb, Localizer.T(T.ReportMissingInSourceCount, r.MissingInSourceCount.ToString(C.Number)),
                Localizer.T(T.ReportMissingInSourceExplain),
                EmitKeySample(r.MissingInSourceFile, r.MissingInSourceSample), r.MissingInSourceCount,
                new (string, SourceKind, string?, string?, string)[]
                {
                    (Localizer.T(T.ReportSide_Destination), op.DestKind, op.DestTableNameOrDefault, op.DestQuery, destKeyColumn),
                }, HtmlEncodeText);

        if (r.MismatchedCount > 0)
        {
            // Mismatched keys exist on both sides, so SQL is emitted for source and destination.
            // The keys come from the mismatch sample or from the spilled file.
            EmitKeyListSection(sb, Localizer.T(T.ReportMismatchedCount, r.MismatchedCount.ToString(C.Number)),
                Localizer.T(T.ReportMismatchedExplain),
                EmitKeySample(r.MismatchedFile, r.MismatchSample.Select(m => m.Key).ToList()),
                r.MismatchedCount,
                new (string, SourceKind, string?, string?, string)[]
                {
                    (Localizer.T(T.ReportSide_Source), op.SourceKind, op.SourceTableName, op.SourceQuery, keyColumn),
                    (Localizer.T(T.ReportSide_Destination), op.DestKind, op.DestTableNameOrDefault, op.DestQuery, destKeyColumn),
                }, HtmlEncodeText);
            // The note appears when the detail table below holds fewer mismatches than were
            // counted, for example 1,000 sampled out of 4,000.
            if (r.MismatchSample.Count < r.MismatchedCount)
                sb.Append(SampleNote(r.MismatchSample.Count, r.MismatchedCount, HtmlEncodeText));
            sb.Append(H.AN).Append(HtmlEncodeText(Localizer.T(T.LblKeyColumn))).Append(H.Z)
              .Append(HtmlEncodeText(Localizer.T(T.ReportColumn))).Append(H.Z)
              .Append(HtmlEncodeText(Localizer.T(T.ReportSourceValue))).Append(H.Z)
              .Append(HtmlEncodeText(Localizer.T(T.ReportDestinationValue))).Append(H.AO);
            foreach (var m in r.MismatchSample)
            {
                // A mismatch with no column details still gets one row with an empty column name
                // and null values, so its key is not dropped from the table.
                var cols = m.Columns.Count > 0 ? m.Columns : new[] { new ColumnMismatch(C.Empty, null, null) };
                foreach (var c in cols)
                    sb.Append(H.AP).Append(HtmlEncodeText(m.Key)).Append(H.AQ)
                      .Append(HtmlEncodeText(c.ColumnName)).Append(H.AR)
                      .Append(HtmlEncodeText(c.SourceValue)).Append(H.AR)
                      .Append(HtmlEncodeText(c.DestinationValue)).Append(H.AS);
            }
            sb.Append(H.AM);
        }

        // The legend and the footer close the document after all optional sections, whatever the
        // verdict.
        AppendLegend(sb);
        // The encoded text goes through FormatCodeBlock, which replaces its apostrophes.
        sb.Append(H.AT).Append(HtmlEncodeText(Localizer.T(T.ReportFooter))).Append(H.AU).Append(FormatCodeBlock(HtmlEncodeText(Localizer.T(T.BtnPrint)))).Append(H.AV);
        return sb.ToString();
    }

    /// <summary>
    /// Appends a legend table with one row for each of the four keys. Text is encoded with
    /// WebUtility directly, which is the same as HtmlEncodeText for non-null input.
    /// </summary>
    internal static void AppendLegend(StringBuilder sb)
    {
        sb.Append(H.X).Append(WebUtility.HtmlEncode(Localizer.T(T.ReportDiffReport))).Append(H.AW);
        foreach (var key in new[] { H.AX, H.BX, H.AY, H.AZ })
            sb.Append(H.AC).Append(WebUtility.HtmlEncode(Localizer.T(key))).Append(H.BA);
        sb.Append(H.AM);
    }

    /// <summary>
    /// The input is expected to be HTML-encoded already. Only apostrophes are replaced before the
    /// text is wrapped in the two constant fragments.
    /// </summary>
    internal static string FormatCodeBlock(string s)
        => H.BC + s.Replace(C.Apostrophe, H.BE) + H.BF;

    /// <summary>
    /// Only the label is encoded here. The source and destination cells are appended as given, so
    /// callers must pass markup they have already encoded.
    /// </summary>
    private static void Row(StringBuilder sb, string label, string source, string destination)
        => sb.Append(H.AC).Append(WebUtility.HtmlEncode(label)).Append(H.AR)
          .Append(source).Append(H.AR).Append(destination).Append(H.AS);

    private static string FormatSide(SourceKind kind, string? table, string? query,
        Func<string?, string> encode)
        => kind == SourceKind.Query
            ? H.BG + encode(query) + H.BH
            : H.AA + encode(table) + H.AB;

    /// <summary>
    /// With no temp file, or a path that no longer exists, the in-memory sample is converted to SQL
    /// literals and Machine is false. Otherwise the literals are read lazily from the file and
    /// Machine is true.
    /// </summary>
    private static (IEnumerable<string> Keys, bool Machine) EmitKeySample(
        string? tempFile, IReadOnlyList<string> inMemory)
    {
        if (tempFile is null || !File.Exists(tempFile))
            return (inMemory.Select(SqlKeyLiteral.For), false);
        // Stream the key list straight from the spilled file.
        return (DivergentKeysFile.ReadLiterals(tempFile), true);
    }

    /// <summary>
    /// Writes the heading and explanation, then at most MaxKeysInHtml keys. It builds one SQL
    /// statement per side from that same capped list.
    /// </summary>
    private static void EmitKeyListSection(
        StringBuilder sb, string heading, string explanation,
        (IEnumerable<string> Keys, bool Machine) keys, long totalCount,
        (string Side, SourceKind Kind, string? Table, string? Query, string KeyColumn)[] sides,
        Func<string?, string> encode)
    {
        sb.Append(H.X).Append(encode(heading)).Append(H.BI)
          .Append(encode(explanation)).Append(H.R);
        // Cap the keys materialised in the page and in the IN(...) repro strings.
        var shown = keys.Keys.Take(MaxKeysInHtml).ToList();
        // This compares the capped list with the full count. The message wording depends on
        // whether the keys came from the file (the listing was cut by the cap) or from the
        // in-memory sample (the sample already held fewer keys than the total).
        if (shown.Count < totalCount)
            sb.Append(H.BJ).Append(encode(keys.Machine
                    ? Localizer.T(T.ReportTruncatedListing, ((long)shown.Count).ToString(C.Number), totalCount.ToString(C.Number))
                    : Localizer.T(T.ReportTruncatedAllDivs, ((long)shown.Count).ToString(C.Number), totalCount.ToString(C.Number))))
              .Append(H.R);
        foreach (var (side, kind, table, query, keyColumn) in sides)
        {
            // The same shown list feeds every side, so source and destination statements name
            // identical keys. The second tuple element is not used.
            var (inClause, _) = DivergentKeysFile.InClause(keyColumn, shown);
            // For a query side, surrounding whitespace and then trailing semicolons are removed so
            // the query can be embedded. For example, "SELECT * FROM t; " becomes "SELECT * FROM
            // t". A table side uses the table name directly.
            var sqlText = kind == SourceKind.Query
                ? H.BK + (query ?? C.Empty).Trim().TrimEnd(';') + H.BM + inClause + H.BN
                : H.BO + table + H.BP + inClause + H.BN;
            // Line feeds in the SQL are replaced before encoding, and the encoded result goes into
            // the copyable code block.
            sb.Append(H.BQ).Append(encode(side)).Append(H.BR)
              .Append(encode(Localizer.T(T.ReportCopySql))).Append(H.BS)
              .Append(encode(sqlText.Replace(C.LineFeed, H.BP))).Append(H.BT);
        }
    }

    /// <summary>
    /// The CSV holds only in-memory samples. Keys spilled to a file are not listed, so the key rows
    /// can be fewer than the counts.
    /// </summary>
    public static string ToCsv(CompareOperation op, CompareResult r, DateTime generatedAt)
    {
        // The builder starts with the header row, and every later row has exactly five fields.
        var sb = new StringBuilder(C.CsvHeader);
        Line(C.CsvRowMeta, C.CsvKeyGenerado, null, generatedAt.ToString(C.GenericDateTime));
        Line(C.CsvRowMeta, C.CsvKeyOrigen, null, op.SourceTableName);
        Line(C.CsvRowMeta, C.CsvKeyDestino2, null, op.DestTableNameOrDefault);
        Line(C.CsvRowMeta, C.CsvKeyClaveColumn, null, op.KeyColumn);
        // machine: true makes counts culture-invariant with no grouping, so 12345 is written as
        // "12345" and parses back in any locale.
        foreach (var (metric, value, _) in Results(r, machine: true))
            Line(C.CsvRowResultado, metric, null, value);
        foreach (var key in r.MissingInDestinationSample)
            Line(C.CsvRowFaltanEnDestino, key, null, null);
        foreach (var key in r.MissingInSourceSample)
            Line(C.CsvRowFaltanEnOrigen, key, null, null);
        foreach (var m in r.MismatchSample)
        {
            // This is the same empty-column fallback as in the HTML detail table, so a mismatch
            // without column details still yields one row.
            var cols = m.Columns.Count > 0 ? m.Columns : new[] { new ColumnMismatch(C.Empty, null, null) };
            foreach (var c in cols)
                Line(C.CsvRowMismatch, m.Key, c.ColumnName, c.SourceValue, c.DestinationValue);
        }
        return sb.ToString();

        // A local function that writes into the enclosing sb. Every field goes through Csv, so
        // quoting and formula-prefixing apply to all five fields, nulls included.
        void Line(string kind, string? key, string? column = null, string? sourceValue = null, string? destinationValue = null)
            => sb.Append(Csv(kind)).Append(',')
                .Append(Csv(key)).Append(',')
                .Append(Csv(column)).Append(',')
                .Append(Csv(sourceValue)).Append(',')
                .Append(Csv(destinationValue)).Append(C.LineFeed);
    }

    /// <summary>
    /// Seven fixed metrics, in display order. Counts follow the machine flag, while the duration
    /// always uses invariant culture with a fixed format.
    /// </summary>
    private static IEnumerable<(string Label, string Value, bool Highlight)> Results(CompareResult r, bool machine = false) =>
    [
        (Localizer.T(T.ReportSourceRows), N(r.SourceTotal, machine), false),
        (Localizer.T(T.ReportDestRows), N(r.DestinationTotal, machine), false),
        (Localizer.T(T.ReportMatched), N(r.MatchedCount, machine), false),
        (Localizer.T(T.ReportMissingInDestination), N(r.MissingInDestinationCount, machine), r.MissingInDestinationCount > 0),
        (Localizer.T(T.ReportMissingInSource), N(r.MissingInSourceCount, machine), r.MissingInSourceCount > 0),
        (Localizer.T(T.ReportMismatched), N(r.MismatchedCount, machine), r.MismatchedCount > 0),
        (Localizer.T(T.ReportCompareDuration), r.Duration.TotalSeconds.ToString(Invariant.NumberF3, System.Globalization.CultureInfo.InvariantCulture), false),
    ];

    /// <summary>Single-line note above a truncated key-list/detail table.</summary>
    private static string SampleNote(long shown, long total, Func<string?, string> encode)
        => H.BJ + encode(Localizer.T(T.ReportTruncatedAll, shown.ToString(C.Number), total.ToString(C.Number))) + H.R;

    /// <summary>
    /// Quote-and-escape one CSV field, Excel-friendly: a value starting with a formula
    /// trigger (= + - @ tab CR) gets a leading apostrophe so Excel shows the text
    /// instead of evaluating it, since key columns are arbitrary data that may start
    /// with any character.
    /// </summary>
    private static string Csv(string? field)
    {
        // A null field becomes the empty constant, which has length 0, so the prefix check below
        // is skipped for it.
        var s = field ?? C.Empty;
        // For example, "=1+1" becomes "'=1+1". It contains no comma, quote or line break, so it is
        // returned unquoted.
        if (s.Length > 0 && s[0] is '\t' or '\r' or '+' or '-' or '=' or '@')
            s = C.Apostrophe + s;
        // Quoting is needed only when the value contains a comma, a double quote, LF or CR. For
        // example, "a,b" becomes a quoted field, with inner quotes replaced by the escaping
        // constant.
        return s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r')
            ? C.DoubleQuote + s.Replace(C.DoubleQuote, C.Byt) + C.DoubleQuote
            : s;
    }

    /// <summary>
    /// Null becomes the empty constant before encoding, so callers can pass nullable values
    /// straight in.
    /// </summary>
    internal static string HtmlEncodeText(string? s) => WebUtility.HtmlEncode(s ?? C.Empty);

    /// <summary>
    /// Display mode uses the shared number format. Machine mode uses invariant culture, for example
    /// 1234567 becomes "1234567".
    /// </summary>
    private static string N(long n, bool machine = false)
        => machine ? n.ToString(CultureInfo.InvariantCulture) : n.ToString(C.Number);
}
