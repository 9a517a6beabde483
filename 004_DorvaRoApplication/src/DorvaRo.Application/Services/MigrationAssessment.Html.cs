/*
 * Renders a finished assessment result as one self-contained HTML page, appended in a fixed order
 * into a single StringBuilder: head with the theme CSS, title and timestamp, a status banner,
 * connection and count tables, findings per level grouped by table, a type matrix, a collapsed
 * list of Ok columns, the shared legend and a footer. Every text from the result or the localizer
 * passes through HtmlEncodeText before it is written. Only fixed markup, CSS classes and numbers
 * are appended raw. It shares EngineTableKey with the assessment logic so that engine-level
 * findings show a localized heading instead of the raw key.
 */
using System.Net;
using System.Text;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services;

public static partial class MigrationAssessment
{
    /// <summary>Browser-friendly HTML digest of an assessment: overview, counts, findings
    /// grouped by level and table, a type matrix and the clean columns. Pure render — no engine.</summary>
    public static string ToHtml(MigrationAssessmentResult r, DateTime generatedAt)
    {
        var sb = new StringBuilder();
        // The title is localized with both engines' display names and is used for both the tab
        // title and the page heading.
        var title = Localizer.T("migrationAssessment.html.documentTitle",
            DatabaseTypeInfo.DisplayName(r.Source), DatabaseTypeInfo.DisplayName(r.Target));
        // The three counts are computed once and reused by the banner and the count table.
        var blockers = r.Count(AssessmentLevel.Blocker);
        var attention = r.Count(AssessmentLevel.Attention);
        var okCols = r.Count(AssessmentLevel.Ok);

        sb.Append("<!doctype html>\n<html><head><meta charset=\"utf-8\">");
        sb.Append("<title>").Append(HtmlEncodeText(title)).Append("</title><style>").Append(ReportTheme.Css).Append("</style></head><body>\n");
        sb.Append("<h1>").Append(HtmlEncodeText(title)).Append("</h1>");
        // Formatted with a fixed 24-hour pattern, as given, with no time zone conversion or offset
        // shown.
        sb.Append("<div class=\"meta\">").Append(HtmlEncodeText(generatedAt.ToString("yyyy-MM-dd HH:mm:ss"))).Append("</div>\n");

        // Only one banner is shown, chosen by severity: any blocker wins. With 0 blockers and 3
        // attention findings, the warning banner carries 3. With both at zero, the no-issues
        // banner appears. The numeric character references are appended raw, so they render as
        // symbols.
        sb.Append(blockers > 0 ? "<div class=\"banner blk\">&#x26D4; "
              + HtmlEncodeText(Localizer.T("migrationAssessment.html.bannerBlockers", blockers)) + "</div>\n"
              : attention > 0 ? "<div class=\"banner warn\">&#x26A0; "
                        + HtmlEncodeText(Localizer.T("migrationAssessment.html.bannerAttention", attention)) + "</div>\n"
                        : "<div class=\"banner ok\">&#x2713; " + HtmlEncodeText(Localizer.T("migrationAssessment.html.bannerNoIssues")) + "</div>\n");

        sb.Append("<h2>").Append(HtmlEncodeText(Localizer.T("migrationAssessment.html.connectionsHeading"))).Append("</h2><table>");
        sb.Append("<tr><th>").Append(HtmlEncodeText(Localizer.T("common.word.client"))).Append("</th><td>")
          .Append(HtmlEncodeText(DatabaseTypeInfo.DisplayName(r.Source) + " — " + r.SourceName)).Append("</td></tr>");
        sb.Append("<tr><th>").Append(HtmlEncodeText(Localizer.T("common.word.server"))).Append("</th><td>")
          .Append(HtmlEncodeText(DatabaseTypeInfo.DisplayName(r.Target))).Append("</td></tr>");
        sb.Append("<tr><th>").Append(HtmlEncodeText(Localizer.T("common.word.tables"))).Append("</th><td>")
          .Append(r.Tables.ToString()).Append("</td></tr>");
        // The localized footer text also appears as a note under the connections table.
        sb.Append("</table><div class=\"note\">").Append(HtmlEncodeText(Localizer.T("migrationAssessment.html.footer"))).Append("</div>\n");

        sb.Append("<h2>").Append(HtmlEncodeText(Localizer.T("migrationAssessment.html.rowFindings"))).Append("</h2><table class=\"kpi\">");
        // Each row is a label, a count and a CSS class. Blocker and attention cells get their
        // highlight class only when their count is above zero. The Ok row always gets its class.
        foreach (var (label, count, cls) in new[]
                 {
                     (Localizer.T("common.word.tables"), r.Tables, ""),
                     (Localizer.T("migrationAssessment.html.levelBlocker"), blockers, blockers > 0 ? "lvl-blocker" : ""),
                     (Localizer.T("migrationAssessment.html.levelAttention"), attention, attention > 0 ? "lvl-attention" : ""),
                     (Localizer.T("migrationAssessment.html.levelOk"), okCols, "lvl-ok"),
                 })
        {
            sb.Append("<tr><th>").Append(HtmlEncodeText(label)).Append("</th><td class=\"").Append(cls).Append("\">")
              .Append(count.ToString()).Append("</td></tr>");
        }
        sb.Append("</table>\n");

        // Findings per level, grouped by table.
        foreach (var level in new[] { AssessmentLevel.Blocker, AssessmentLevel.Attention })
        {
            // A level with no findings is skipped entirely, so no empty heading is written.
            var notes = r.Findings.Where(f => f.Level == level).ToList();
            if (notes.Count == 0) continue;
            sb.Append("<h2>").Append(HtmlEncodeText(LevelText(level))).Append(" (")
              .Append(notes.Count.ToString()).Append(")</h2>\n");
            // GroupBy keeps tables in order of first appearance and findings in their original
            // order. Engine-level findings form their own group under EngineTableKey.
            foreach (var g in notes.GroupBy(f => f.Table))
            {
                // Each table group gets its own sub-heading and table. TableDisplayName swaps the
                // engine key for a localized title.
                sb.Append("<h3>").Append(HtmlEncodeText(TableDisplayName(g.Key))).Append("</h3><table><tr><th>")
                  .Append(HtmlEncodeText(Localizer.T("common.word.column"))).Append("</th><th>")
                  .Append(HtmlEncodeText(Localizer.T("compare.col.clientType"))).Append("</th><th>")
                  .Append(HtmlEncodeText(Localizer.T("compare.col.serverType"))).Append("</th><th>")
                  .Append(HtmlEncodeText(Localizer.T("common.word.finding"))).Append("</th></tr>");
                foreach (var f in g)
                {
                    // Table- and engine-level findings have no column and show a dash. Their empty
                    // type strings encode to empty cells.
                    sb.Append("<tr><td>").Append(HtmlEncodeText(f.Column ?? "—")).Append("</td><td>")
                      .Append(HtmlEncodeText(f.SourceType)).Append("</td><td>")
                      .Append(HtmlEncodeText(f.TargetType)).Append("</td><td class=\"")
                      .Append(level == AssessmentLevel.Blocker ? "cell-blocker" : "cell-attention").Append("\">")
                      .Append(HtmlEncodeText(f.Note)).Append("</td></tr>");
                }
                sb.Append("</table>\n");
            }
        }

        // Type matrix: columns by type pair, worst rows on top.
        var noisyGroups = r.Findings
            .Where(f => f.Column != null)
            .GroupBy(f => (f.SourceType, f.TargetType))
            .Select(g => (Source: g.Key.SourceType, Target: g.Key.TargetType, Count: g.Count(),
                          Worst: g.Max(f => f.Level)))
            .OrderByDescending(m => m.Worst)
            .ThenByDescending(m => m.Count)
            .ToList();
        // Only findings with a column enter the matrix, so table- and engine-level notes are left
        // out. Counting is per finding, not per column. A column with two notes of the same type
        // pair adds 2 to that pair's count. Worst is the highest level value in the group, and
        // rows sort by it and then by count.
        if (noisyGroups.Count > 0)
        {
            sb.Append("<h2>").Append(HtmlEncodeText(Localizer.T("migrationAssessment.html.typeMatrixHeading")))
              .Append("</h2><table class=\"matrix\"><tr><th>")
              .Append(HtmlEncodeText(Localizer.T("compare.col.clientType"))).Append("</th><th>")
              .Append(HtmlEncodeText(Localizer.T("compare.col.serverType"))).Append("</th><th>")
              .Append(HtmlEncodeText(Localizer.T("common.word.columns"))).Append("</th><th></th></tr>");
            foreach (var m in noisyGroups)
            {
                // The last cell's class and text both come from the group's worst level. Any level
                // other than Attention or Blocker gets the ok class.
                sb.Append("<tr><td>").Append(HtmlEncodeText(m.Source)).Append("</td><td>").Append(HtmlEncodeText(m.Target))
                  .Append("</td><td class=\"num\">").Append(m.Count.ToString()).Append("</td><td class=\"")
                  .Append(m.Worst switch
                  {
                      AssessmentLevel.Attention => "cell-attention",
                      AssessmentLevel.Blocker => "cell-blocker",
                      _ => "cell-ok",
                  })
                  .Append("\">").Append(HtmlEncodeText(LevelText(m.Worst))).Append("</td></tr>");
            }
            sb.Append("</table>\n");
        }

        // Columns without findings, collapsed.
        var okFindings = r.Findings.Where(f => f.Level == AssessmentLevel.Ok).ToList();
        // Ok findings are wrapped in a details element, so the list is collapsed by default.
        if (okFindings.Count > 0)
        {
            sb.Append("<h2>").Append(HtmlEncodeText(Localizer.T("migrationAssessment.html.levelOk"))).Append(" (")
              .Append(okFindings.Count.ToString()).Append(")</h2><details><summary>")
              .Append(HtmlEncodeText(Localizer.T("migrationAssessment.html.okColumnsSummary", okFindings.Count.ToString())))
              .Append("</summary><table><tr><th>")
              .Append(HtmlEncodeText(Localizer.T("common.word.table"))).Append("</th><th>")
              .Append(HtmlEncodeText(Localizer.T("common.word.column"))).Append("</th><th>")
              .Append(HtmlEncodeText(Localizer.T("compare.col.clientType"))).Append("</th><th>")
              .Append(HtmlEncodeText(Localizer.T("compare.col.serverType"))).Append("</th></tr>");
            foreach (var f in okFindings)
            {
                // Ok rows are not grouped, so each row repeats its table name in a header cell.
                sb.Append("<tr><th>").Append(HtmlEncodeText(TableDisplayName(f.Table))).Append("</th><td>")
                  .Append(HtmlEncodeText(f.Column ?? "—")).Append("</td><td>")
                  .Append(HtmlEncodeText(f.SourceType)).Append("</td><td>")
                  .Append(HtmlEncodeText(f.TargetType)).Append("</td></tr>\n");
            }
            sb.Append("</table></details>\n");
        }

        // The legend markup comes from CompareReport and is appended to the same builder.
        CompareReport.AppendLegend(sb);

        // The footer closes the body and html elements, and the whole builder is returned as one
        // string.
        return sb.Append("<footer>").Append(HtmlEncodeText(Localizer.T("migrationAssessment.html.footer")))
                 .Append("</footer></body></html>").ToString();
    }

    /// <summary>
    /// Any level other than Attention or Blocker falls through to the Ok label.
    /// </summary>
    public static string LevelText(AssessmentLevel level) =>
        level switch
        {
            AssessmentLevel.Attention  => Localizer.T("migrationAssessment.html.levelAttention"),
            AssessmentLevel.Blocker    => Localizer.T("migrationAssessment.html.levelBlocker"),
            _                          => Localizer.T("migrationAssessment.html.levelOk"),
        };

    /// <summary>
    /// Null becomes an empty string, so callers can pass optional fields directly.
    /// WebUtility.HtmlEncode escapes markup characters such as angle brackets, ampersands and
    /// quotes.
    /// </summary>
    internal static string HtmlEncodeText(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Only the exact engine key is replaced. Real table names pass through unchanged.
    /// </summary>
    internal static string TableDisplayName(string t) =>
        t == EngineTableKey ? Localizer.T("migrationAssessment.engine.title") : t;
}
