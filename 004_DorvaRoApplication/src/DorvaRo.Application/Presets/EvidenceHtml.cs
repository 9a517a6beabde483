using System.Globalization;
using System.Net;
using System.Text;
using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Presets;

/// <summary>
/// The self-contained HTML evidence of a run, written top to bottom: title and date, a verdict
/// badge, the run facts (version, times, user, machine), then sections of label/value pairs,
/// notes, tables and copyable code blocks. Same stylesheet as the compare report; prints cleanly.
/// </summary>
public sealed class EvidenceHtml
{
    private const string Stamp = "yyyy-MM-dd HH:mm:ss";

    private readonly StringBuilder _sb = new();

    public EvidenceHtml(string title, DateTime when)
    {
        _sb.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>").Append(E(title))
           .Append("</title>\n<style>").Append(CompareReport.Css).Append("</style>\n<script>")
           .Append("function copyCode(b){var t=b.parentNode.querySelector('pre').innerText;if(navigator.clipboard){navigator.clipboard.writeText(t);}}")
           .Append("</script>\n</head>\n<body>\n<main>\n<h1>").Append(E(title)).Append("</h1>\n<div class=\"note\">")
           .Append(E(when.ToString(Stamp, CultureInfo.InvariantCulture))).Append("</div>\n");
    }

    /// <summary>How a run names a connection profile for humans: name, engine and environment.</summary>
    public static string Label(ConnectionProfile? p) => p is null ? "—" : p.ToString();

    /// <summary>The verdict badge: green when <paramref name="ok"/> is true, red when false, amber when
    /// there is no verdict (null).</summary>
    public EvidenceHtml Verdict(bool? ok, string text)
    {
        var (cls, mark) = ok switch { true => ("ok", "&#x2714; "), false => ("bad", "&#x2716; "), null => ("warn", "&#x25CF; ") };
        _sb.Append("<div class=\"verdict ").Append(cls).Append("\">").Append(mark).Append(E(text)).Append("</div>\n");
        return this;
    }

    /// <summary>The run facts: version, start, end and duration (when ended), the user (the
    /// current one when null), the machine, and any extra pairs.</summary>
    public EvidenceHtml Run(string version, DateTime start, DateTime? end = null, string? user = null,
        IReadOnlyList<(string Label, string Value)>? extra = null)
    {
        var facts = new List<(string, string)>
        {
            (Localizer.T(LKey.RptRunVersion), version),
            (Localizer.T(LKey.RptRunStarted), start.ToString(Stamp, CultureInfo.InvariantCulture)),
        };
        if (end is { } finished)
        {
            facts.Add((Localizer.T(LKey.RptRunFinished), finished.ToString(Stamp, CultureInfo.InvariantCulture)));
            facts.Add((Localizer.T(LKey.RptRunDuration), (finished - start).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)));
        }
        facts.Add((Localizer.T(LKey.RptRunUser), user ?? Environment.UserName));
        facts.Add((Localizer.T(LKey.RptRunMachine), Environment.MachineName));
        if (extra is not null)
            facts.AddRange(extra);
        return Pairs(facts);
    }

    public EvidenceHtml Section(string title)
    {
        _sb.Append("<h2>").Append(E(title)).Append("</h2>\n");
        return this;
    }

    public EvidenceHtml Note(string text)
    {
        _sb.Append("<p class=\"note\">").Append(E(text)).Append("</p>\n");
        return this;
    }

    /// <summary>Label/value rows; a row with an empty label spans both columns.</summary>
    public EvidenceHtml Pairs(IEnumerable<(string Label, string Value)> pairs)
    {
        _sb.Append("<table class=\"ctx\">\n");
        foreach (var (label, value) in pairs)
            _sb.Append(label.Length == 0
                ? "<tr><td colspan=\"2\">" + E(value)
                : "<tr><td>" + E(label) + "</td><td>" + E(value)).Append("</td></tr>\n");
        _sb.Append("</table>\n");
        return this;
    }

    public EvidenceHtml Pairs(params (string Label, string Value)[] pairs) => Pairs((IEnumerable<(string, string)>)pairs);

    /// <summary>A table with a header row; rows <paramref name="highlight"/> picks are marked.</summary>
    public EvidenceHtml Table(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows,
        Func<IReadOnlyList<string>, bool>? highlight = null)
    {
        _sb.Append("<table>\n<tr>");
        foreach (var h in headers)
            _sb.Append("<th>").Append(E(h)).Append("</th>");
        _sb.Append("</tr>\n");
        foreach (var row in rows)
        {
            _sb.Append(highlight?.Invoke(row) == true ? "<tr class=\"bad\">" : "<tr>");
            foreach (var cell in row)
                _sb.Append("<td>").Append(E(cell)).Append("</td>");
            _sb.Append("</tr>\n");
        }
        _sb.Append("</table>\n");
        return this;
    }

    /// <summary>A preformatted block with a copy button.</summary>
    public EvidenceHtml Code(string text)
    {
        _sb.Append("<div class=\"code\"><button type=\"button\" onclick=\"copyCode(this)\">").Append(E(Localizer.T(LKey.RptCopy)))
           .Append("</button><pre>").Append(E(text)).Append("</pre></div>\n");
        return this;
    }

    /// <summary>The footer and the end of the document; the complete page.</summary>
    public string Finish()
        => _sb.Append("<p class=\"foot note\">").Append(E(Localizer.T(LKey.RptFooter))).Append("</p>\n</main>\n</body>\n</html>\n").ToString();

    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
}
