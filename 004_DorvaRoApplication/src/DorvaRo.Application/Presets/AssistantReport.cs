/*
 * Builds the HTML evidence report for an automation run by chaining EvidenceHtml calls: a verdict
 * and run header, then the source and target pairs, then a per-table results table with counts,
 * then the log file and CLI command, then the event lines. Each row is classified by its result
 * text, and that classification drives the counts, the verdict and the row highlighting.
 */
using DorvaRo.Application.Services;
using DorvaRo.Localization;

namespace DorvaRo.Application.Presets;

/// <summary>
/// The report an automation hands to its notifications as evidence: the intent, the
/// outcome (planned / transferred / skipped, with a verdict badge) and the run log.
/// </summary>
public static class AssistantReport
{
    public static string Build(AssistantReportData d)
    {
        var skipped = d.Rows.Count(r => Issue(r.Result));
        var done = d.Rows.Count(r => Transferred(r.Result));
        // The verdict stays null while End is unset. Once the run has ended, it passes only when
        // no row was skipped.
        var evidence = new EvidenceHtml(Localizer.T(LocText.ReportTitle), d.Start)
            .Verdict(d.End is not null ? (skipped == 0) : null, d.Summary)
            .Run(d.AppVersion, d.Start, d.End, d.User, [(Localizer.T(LocText.ReportGoal), d.Goal)])
           .Section(Localizer.T(LocText.ReportBackup));
        var source = new List<(string, string)> { (Localizer.T(LocText.RcSource), EvidenceHtml.Label(d.Source)) };
        if (d.Target is not null) source.Add((Localizer.T(LocText.RcTarget), EvidenceHtml.Label(d.Target)));
        source.AddRange(d.Options);
        evidence.Pairs(source);
        // The fourth count holds rows that are neither transferred nor issues. For example, 10
        // rows with 6 done and 1 skipped gives 3. Column 2 is the result, which Issue checks to
        // highlight a row.
        evidence.Section(Localizer.T(LocText.ReportTables))
            .Note(Localizer.T(LocText.ReportCounts, d.Rows.Count, done, skipped, d.Rows.Count - done - skipped))
            .Table([Localizer.T(LocText.RcSource), Localizer.T(LocText.RcTarget), Localizer.T(LocText.AsstColResult)], d.Rows.Select<AssistantReportRow, IReadOnlyList<string>>(r => [r.Source, r.Target, r.Result]), row => Issue(row[2]));
        var log = new List<(string, string)> { (Localizer.T(LocText.AsstReportLog), d.File ?? Path.GetFileName(FilePaths.AutomationLog())) };
        if (d.CliCommand is not null) log.Add((Localizer.T(LocText.AsstReportCli), d.CliCommand));
        evidence.Section(Localizer.T(LocText.AsstReportRun)).Pairs(log);
        evidence.Section(Localizer.T(LocText.AsstReportEvents));
        // When there are no log lines, only the automation log's file name is shown.
        if (d.Log.Count == 0) evidence.Note(Path.GetFileName(FilePaths.AutomationLog()));
        else evidence.Code(string.Join('\n', d.Log));
        return evidence.Finish();
    }

    /// <summary>
    /// A result that starts with ✖ or ≠ counts as an issue, that is, as skipped.
    /// </summary>
    private static bool Issue(string result) => result.StartsWith('✖') || result.StartsWith('≠');
    /// <summary>
    /// A result is transferred only if it is not an issue, is not blank after trimming, and differs
    /// from AppCatalogRegistry.s_AppCatalog_t(301).
    /// </summary>
    private static bool Transferred(string result) => !Issue(result) && result.Trim() is { Length: > 0 } s && s != AppCatalogRegistry.s_AppCatalog_t(301);
}
