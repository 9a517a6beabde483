using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Presets;

/// <summary>
/// The common run report for every "click to run" screen: a self-contained HTML with a verdict,
/// the run facts (the screen's own detail lines) and the raw technical log. Screens differ only in
/// the line list they pass in; the file dialog and the write stay in the caller.
/// </summary>
public static class RunReport
{
    /// <summary>How a run names a connection profile for humans, shared with <see cref="EvidenceHtml"/>.</summary>
    public static string Label(ConnectionProfile? p) => EvidenceHtml.Label(p);

    /// <summary>The complete report (no file I/O). Null <paramref name="user"/> is passed through to
    /// <see cref="EvidenceHtml.Run"/>. An empty log gives no verdict; any log line carrying the failure
    /// mark makes the run a failure.</summary>
    public static string Build(string screen, string version, DateTime when,
        IEnumerable<string> details, string log, string? user = null)
    {
        // CRLF becomes LF so the split yields clean lines. Trimming makes a whitespace-only log
        // count as empty, which gives no verdict.
        string logText = log.Replace(Chars.CrLf, Chars.Lf).TrimEnd();
        int failedCount = logText.Length == 0 ? 0
            : logText.Split('\n').Count(l => l.Contains('✖'));
        var body = new EvidenceHtml(screen, when)
            .Verdict(logText.Length == 0 ? (bool?)null : failedCount == 0, logText.Length == 0 ? Localizer.T(LKey.RptVerdictNoResult) : failedCount == 0 ? Localizer.T(LKey.RptVerdictCompleted) : Localizer.T(LKey.RptVerdictFailed, failedCount))
            .Run(version, when, null, user);
        body.Section(Localizer.T(LKey.RptSectionRun));
        var pairs = details.Select(e =>
        {
            int i = e.IndexOf(Chars.HangingColon, StringComparison.Ordinal);
            // A detail line without the separator keeps its whole text with an empty label. When
            // it is present, the value starts two characters past the separator's start.
            return i < 0 ? ("", e) : (e[..i], e[(i + 2)..]);
        }).ToList();
        // With no detail lines, a note stands in for an empty table.
        if (pairs.Count == 0) body.Note(Localizer.T(LKey.RptRunNone)); else body.Pairs(pairs);
        body.Section(Localizer.T(LKey.RptSectionLog));
        if (logText.Length == 0) body.Note(Localizer.T(LKey.RptLogEmpty)); else body.Code(logText);
        return body.Finish();
    }
}
