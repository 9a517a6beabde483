/*
 * Turns the outcome of comparing one table across two connections into display text, as a list of
 * lines each tagged with a DiffLineKind. ForCompare maps a compare operation, both connection
 * profiles and the compare result into a DiffReportData. Lines then renders that record in a fixed
 * order: the Header block, an aligned block of counts, samples of missing keys, the mismatch
 * lines, an optional select hint and a closing rule. Header and RuleLine are public, so callers
 * can also emit the header or the separator on their own.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services;

/// <param name="Title">Report title shown in the header line.</param>
/// <param name="Clock">Completion timing of both sides, shown next to their row totals.</param>
/// <param name="SelectHint">Hint on isolating the differences; <c>null</c>/empty when there is none.</param>
public sealed record DiffReportData(
    string Title, string Table, string Key, string Source, string Target, DiffClock Clock,
    long SourceTotal, long TargetTotal,
    long MissingInTarget, long MissingInSource,
    IReadOnlyList<string> MissingInTargetSample, IReadOnlyList<string> MissingInSourceSample,
    long? Mismatched = null, IReadOnlyList<string>? MismatchLines = null, string? SelectHint = null);

/// <summary>
/// The diff report text. Lines are tagged so each frontend colours them its own way:
/// Hint = hint note, Head = header, Warn = missing rows and mismatches, Rule = separator,
/// Plain = rest.
/// </summary>
public static class DiffReport
{
    /// <summary>
    /// Target line width: the header's star fill and the rule are sized from it.
    /// </summary>
    private const int Width = 100;
    private const int KeysPerLine = 10;

    /// <summary>
    /// Built once when the class is first used; with Width 100 it carries 94 dashes after the
    /// prefix.
    /// </summary>
    private static readonly string Rule = $"{Localizer.T("diff.hints.line_start")}{new string('-', Width - 6)}";

    /// <summary>
    /// Output always opens with the Header lines and closes with a blank line and the rule,
    /// whatever the counts are.
    /// </summary>
    public static IReadOnlyList<(string Text, DiffLineKind Kind)> Lines(DiffReportData d)
    {
        var lines = new List<(string, DiffLineKind)>();
        void Add(string text, DiffLineKind kind = DiffLineKind.Plain) => lines.Add((text, kind));
        // One current time is read here and reused, so every row without its own completion time
        // shows the same stamp.
        var len = DateTime.Now;
        lines.AddRange(Header(d.Title, d.Table, d.Key, d.Source, d.Target));

        // Which counts are out of step - the divergence count is the sum of the two gaps.
        var divergences = d.MissingInTarget + d.MissingInSource;
        // A side with no completion time in the clock falls back to the current time read above.
        var counts = new List<(string Label, long Value, DateTime At, DiffLineKind Kind)>
        {
            (Localizer.T("diff.row.source"), d.SourceTotal, d.Clock.SourceDone ?? len, DiffLineKind.Plain),
            (Localizer.T("diff.row.destination"), d.TargetTotal, d.Clock.TargetDone ?? len, DiffLineKind.Plain),
            (Localizer.T("diff.row.divergences"), divergences, len, divergences == 0 ? DiffLineKind.Ok : DiffLineKind.Warn),
        };
        // The mismatches row appears only when a mismatch count was given; ForCompare passes null
        // when values were not compared.
        if (d.Mismatched is { } mm)
            counts.Add((Localizer.T("diff.row.mismatches"), mm, len, mm == 0 ? DiffLineKind.Ok : DiffLineKind.Warn));

        // Labels are padded to the longest one so the colons line up; the list always has at least
        // three rows, so Max never sees an empty list.
        var nameWidth = counts.Max(c => c.Label.Length);
        // Counts use thousands separators and are right-aligned in 13 characters, e.g. 1234567
        // shows as "1,234,567" with leading spaces.
        foreach (var (label, value, at, kind) in counts)
            Add($"{Localizer.T("diff.hints.count_start")}{label.PadRight(nameWidth)} : {value,13:N0} : {at:dd.MM.yyyy HH:mm:ss}", kind);

        // Sample adds nothing when its total is zero, so a side with no missing rows leaves no
        // trace.
        Sample(lines, Localizer.T("diff.sample.missing_in_destination", d.MissingInTarget.ToString("N0")), d.MissingInTargetSample, d.MissingInTarget);
        Sample(lines, Localizer.T("diff.sample.missing_in_source", d.MissingInSource.ToString("N0")), d.MissingInSourceSample, d.MissingInSource);

        // A null count compares false here, so mismatch lines given without a count are not
        // printed.
        if (d.Mismatched > 0 && d.MismatchLines is { Count: > 0 })
        {
            Add("", DiffLineKind.Plain);
            var warn = Localizer.T("diff.diffseg.count", d.Mismatched.Value.ToString("N0"));
            Add($"{Localizer.T("diff.hints.line_start")}{warn}", DiffLineKind.Warn);
            foreach (var line in d.MismatchLines)
                Add($"{Localizer.T("diff.hints.mismatch_marker")}{line}", DiffLineKind.Warn);
            // Example: 250 mismatches with 20 listed lines gives "and 230 more"; if the list is as
            // long as the count or longer, no such line is added.
            var rest = d.Mismatched.Value - d.MismatchLines.Count;
            if (rest > 0)
                Add($"{Localizer.T("diff.hints.mismatch_marker")}{Localizer.T("diff.diffseg.and_more", rest.ToString("N0"))}", DiffLineKind.Warn);
        }

        // Any non-empty hint is shown, including one made only of spaces.
        if (d.SelectHint is { Length: > 0 })
        {
            Add("", DiffLineKind.Plain);
            Add($"{Localizer.T("diff.hints.line_start")}{d.SelectHint}", DiffLineKind.Hint);
        }

        Add("", DiffLineKind.Plain);
        Add(Rule, DiffLineKind.Rule);
        return lines;
    }

    public static string RuleLine => Rule;

    public static IReadOnlyList<(string Text, DiffLineKind Kind)> Header(
        string title, string table, string key, string source, string target)
    {
        var head = $"{Localizer.T("diff.headfield.start")}{title}{Localizer.T("diff.headfield.end")}";
        var stamp = $"{Localizer.T("diff.headfield.stamp_start")}{DateTime.Now:dd.MM.yyyy HH:mm:ss}{Localizer.T("diff.headfield.stamp_end")}";

        // The parameter block: Table/Source on the left, Key/Destination on the right, each
        // label padded to the longer label of its side.
        var left = new[] { Localizer.T("diff.pair.table"), Localizer.T("diff.pair.source") };
        var right = new[] { Localizer.T("diff.pair.key"), Localizer.T("diff.pair.destination") };
        var leftWidth = left.Max(s => s.Length);
        var rightWidth = right.Max(s => s.Length);
        // Both value columns are padded to the same width, at least 34, so the right-hand labels
        // line up; a 40-character source name pads both rows to 40.
        var rightStart = Math.Max(34, Math.Max(table.Length, source.Length));
        return
        [
            ("", DiffLineKind.Plain),
            (head + new string('*', Math.Max(4, Width - head.Length - stamp.Length)) + stamp, DiffLineKind.Head),
            ("", DiffLineKind.Plain),
            ($"{Localizer.T("diff.hints.pair_start")}{left[0].PadRight(leftWidth)} : {table.PadRight(rightStart)}{Localizer.T("diff.pair.gap")}{right[0].PadRight(rightWidth)} : {key}", DiffLineKind.Plain),
            ($"{Localizer.T("diff.hints.mismatch_marker")}{left[1].PadRight(leftWidth)} : {source.PadRight(rightStart)}{Localizer.T("diff.pair.gap")}{right[1].PadRight(rightWidth)} : {target}", DiffLineKind.Plain),
            (Rule, DiffLineKind.Rule),
            ("", DiffLineKind.Plain),
        ];
    }

    /// <summary>
    /// Table and key show both sides' names only where they differ. MismatchLines is filled even
    /// when withValues is false, but Lines skips it then because the count is null. Each mismatch
    /// line is the key, followed by each differing column with its source and destination values,
    /// and nulls use the report placeholder.
    /// </summary>
    public static DiffReportData ForCompare(
        string title, CompareOperation op, ConnectionProfile source, ConnectionProfile target,
        DiffClock clock, CompareResult r, bool withValues, string select) =>
        new(title,
            Association(op.SourceTableName, op.DestTableName),
            Association(op.KeyColumn, op.DestKeyColumn),
            $"{source.Type.DisplayName()}{Localizer.T("diff.pair.label_sep")}{source.Name}",
            $"{target.Type.DisplayName()}{Localizer.T("diff.pair.label_sep")}{target.Name}",
            clock, r.SourceTotal, r.DestinationTotal,
            r.MissingInDestinationCount, r.MissingInSourceCount,
            r.MissingInDestinationSample, r.MissingInSourceSample,
            withValues ? r.MismatchedCount : null,
            r.MismatchSample.Select(m => $"{m.Key}{(m.Columns.Count == 0 ? "" : Localizer.T("diff.any_key.column_sep") + string.Join(Localizer.T("diff.on_change.element_sep"), m.Columns.Select(c => $"{c.ColumnName}{Localizer.T("diff.diffseg.precedes_value")}{c.SourceValue ?? Localizer.T("report.report.null_placeholder")}{Localizer.T("diff.diffseg.pair_sep")}{c.DestinationValue ?? Localizer.T("report.report.null_placeholder")}{Localizer.T("diff.diffseg.removed_text")}")))}").ToList(),
            select);

    /// <summary>Name of one side, with the other side's name appended when they differ (case-insensitively).</summary>
    internal static string Association(string first, string second) =>
        !string.IsNullOrWhiteSpace(second) && !string.Equals(first, second, StringComparison.OrdinalIgnoreCase)
            ? $"{first}{Localizer.T("diff.pair.assoc_sep")}{second}"
            : first ?? "";

    /// <summary>
    /// Writes nothing when total is zero; otherwise a blank line, the label, the sampled keys and a
    /// count of the keys not shown.
    /// </summary>
    private static void Sample(List<(string, DiffLineKind)> lines, string label, IReadOnlyList<string> keys, long total)
    {
        if (total == 0) return;
        lines.Add(("", DiffLineKind.Plain));
        lines.Add(($"{Localizer.T("diff.hints.line_start")}{label}", DiffLineKind.Warn));
        // Keys go ten to a line, and every line except the last ends with the continuation marker,
        // e.g. 25 keys give lines of 10, 10 and 5.
        for (var i = 0; i < keys.Count; i += KeysPerLine)
            lines.Add(($"{Localizer.T("diff.hints.mismatch_marker")}{string.Join(Localizer.T("diff.on_change.element_sep"), keys.Skip(i).Take(KeysPerLine))}{(i + KeysPerLine < keys.Count ? Localizer.T("diff.any_key.key_list_continues") : "")}", DiffLineKind.Warn));
        // Example: a total of 1200 with 25 sampled keys adds "and 1,175 more".
        var rest = total - keys.Count;
        if (rest > 0) lines.Add(($"{Localizer.T("diff.hints.mismatch_marker")}{Localizer.T("diff.diffseg.and_more", rest.ToString("N0"))}", DiffLineKind.Warn));
    }
}
