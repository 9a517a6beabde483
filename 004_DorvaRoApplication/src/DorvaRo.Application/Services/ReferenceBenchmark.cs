/*
 * Runs a reference benchmark that copies one table into another with each sync mode in turn and
 * measures the timed run for every mode. For each mode the target is first put into a matching
 * start state (emptied, fully seeded, or seeded with a share of rows deleted), then a single sync
 * is timed and its counts are checked against the expected target size. A mode whose failure is
 * classed as blocked causes every later mode to be recorded as skipped instead of run. After the
 * loop the results are compared with earlier successful runs from the benchmark log, written as a
 * text report and an HTML report, and appended as history rows that later runs read back as their
 * baseline.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Net;
using System.Text;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services;

/// <summary>
/// Measures sync modes against a real target table, which it truncates and rewrites, so it needs
/// both the profile repository and the provider factory to reach the databases.
/// </summary>
public sealed class ReferenceBenchmark : IReferenceBenchmark
{
    /// <summary>
    /// Default run order when the request names no modes; since a blocked mode skips all modes
    /// after it, the order decides which modes still run after such a failure.
    /// </summary>
    public static readonly IReadOnlyList<SyncMode> ComboOrder =
    [
        SyncMode.ForceLoad,
        SyncMode.InsertNew,
        SyncMode.UpdateOnly,
        SyncMode.Upsert
    ];

    private readonly IProfileRepository _repo;
    private readonly IProviderFactory _factory;

    public ReferenceBenchmark(IProfileRepository repo, IProviderFactory factory)
    {
        _repo = repo;
        _factory = factory;
    }

    public async Task<ReferenceBenchmarkResult> RunAsync(
        ReferenceBenchmarkRequest request,
        IProgress<string>? log = null,
        CancellationToken ct = default)
    {
        // Log helper that does nothing when no progress sink was passed.
        var line = (string s) => log?.Report(s);
        var startedUtc = DateTime.UtcNow;

        // Every mode truncates or deletes target rows, so the caller has to opt in explicitly
        // before anything is touched.
        if (!request.AllowTargetDelete)
            throw new InvalidOperationException(Localizer.T("app.reference.deleteGuard"));

        var src = await _repo.GetByIdAsync(request.SourceProfileId, ct)
                  ?? throw new InvalidOperationException(Localizer.T("app.reference.source.notFound"));
        var tgt = await _repo.GetByIdAsync(request.TargetProfileId, ct)
                  ?? throw new InvalidOperationException(Localizer.T("app.reference.target.notFound"));
        // The same profile with the same table name would make the source its own target, and
        // preparation would then empty the source.
        if (src.Id == tgt.Id && string.Equals(request.SourceTable, request.TargetTable, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(Localizer.T("app.reference.target.sameTable"));

        var srcProvider = _factory.GetProvider(src.Type);
        var tgtProvider = _factory.GetProvider(tgt.Type);
        var srcOrigin = DataOrigin.Table(request.SourceTable);
        var tgtOrigin = DataOrigin.Table(request.TargetTable);

        // Counted once before the loop; this count is the expected target size after most modes
        // and is shown in every report.
        var srcRows = await srcProvider.CountAsync(src, srcOrigin, null, ct);
        line(Localizer.T("ref.source.rows", request.SourceTable, srcRows.ToString("N0")));

        // One service instance is shared by seeding in Prepare and by the timed runs.
        var sync = new SyncService(_repo, _factory);
        var combo = request.Modes is { Count: > 0 } ? request.Modes : ComboOrder;
        // MissingPercent is clamped to 1..50 and turned into a divisor: 10 gives 10, 30 gives
        // 100/30 = 3, 50 gives 2, and 0 clamps to 1 and gives 100, though Prepare deletes nothing
        // when the percent is 0 or less.
        var nth = Math.Max(2, 100 / Math.Clamp(request.MissingPercent, 1, 50));

        var qTblT = tgtProvider.GetDialect().QuoteIdentifier(request.TargetTable);
        var qKey = tgtProvider.GetDialect().QuoteIdentifier(request.KeyColumn);
        // {K} becomes the quoted key column and {N} the divisor in invariant culture; with the
        // default and consecutive integer keys, a divisor of 10 picks about one row in ten.
        var missingPredicate = (request.MissingKeyPredicate ?? "{K} IS NOT NULL AND ({K} % {N}) = 0")
            .Replace("{K}", qKey)
            .Replace("{N}", nth.ToString(System.Globalization.CultureInfo.InvariantCulture));

        var results = new List<ReferenceModeResult>();
        var abortCombo = false;
        foreach (var mode in combo)
        {
            // Checked per mode so a cancelled run stops between modes rather than after the whole
            // combination.
            ct.ThrowIfCancellationRequested();
            // A blocked earlier mode makes the rest pointless, so they are listed with the shared
            // skipped message, which BuildDiffLines later uses to tell them apart.
            if (abortCombo)
            {
                results.Add(new ReferenceModeResult
                {
                    Mode = mode, Success = false, Issue = BenchIssue.Blocked,
                    Message = Localizer.T("app.reference.skipped")
                });
                continue;
            }

            try
            {
                var setupSw = Stopwatch.StartNew();
                var startState = await Prepare(mode, sync, tgtProvider, tgt, request, srcRows, qTblT, missingPredicate, nth, line, ct);
                setupSw.Stop();
                // Taken after preparation and outside both stopwatches, so counting never adds to
                // setup or run time.
                var before = await tgtProvider.CountAsync(tgt, tgtOrigin, null, ct);
                line(Localizer.T("refprep.done", mode, startState, before.ToString("N0"), setupSw.Elapsed.TotalSeconds.ToString("F2")));

                // Collecting before the stopwatch starts makes it less likely that garbage left by
                // preparation is collected inside the timed sync.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                var sw = Stopwatch.StartNew();
                var result = await sync.SynchronizeAsync(new SyncOperation
                {
                    SourceProfileId = request.SourceProfileId,
                    TargetProfileId = request.TargetProfileId,
                    SourceTableName = request.SourceTable,
                    DestTableName = request.TargetTable,
                    KeyColumn = request.KeyColumn,
                    Mode = mode,
                    PageSize = request.PageSize
                }, null, ct);
                sw.Stop();
                var after = await tgtProvider.CountAsync(tgt, tgtOrigin, null, ct);

                var seconds = sw.Elapsed.TotalSeconds;
                // Throughput counts only written rows: 50,000 changed rows in 4 s gives 12,500
                // rows per second, and runs under 1 ms report 0 to avoid a huge quotient.
                var changed = result.Inserted + result.Updated;
                var modeResult = new ReferenceModeResult
                {
                    Mode = mode,
                    StartState = startState,
                    TargetRowsBefore = before,
                    TargetRowsAfter = after,
                    Inserted = result.Inserted,
                    Updated = result.Updated,
                    SetupSeconds = setupSw.Elapsed.TotalSeconds,
                    Seconds = seconds,
                    RowsPerSecond = seconds > 0.001 ? changed / seconds : 0,
                    ReadSeconds = result.ReadSeconds,
                    TransformSeconds = result.TransformSeconds,
                    WriteSeconds = result.WriteSeconds,
                    AllocatedMB = result.AllocatedBytes / 1024d / 1024d,
                    Success = result.Success,
                    Message = result.Success ? "" : FirstLine(result.Exception?.GetBaseException().Message ?? result.Message)
                };
                // Update-only should leave the row count as it was after preparation; every other
                // mode should end with as many target rows as the source holds.
                var postCheck = mode == SyncMode.UpdateOnly ? before : srcRows;
                if (!result.Success)
                {
                    var (issue, hint) = ClassifyIssue(result.Exception, result.Message);
                    // In upsert mode a key or constraint error is downgraded from blocked to an
                    // alert with its own hint, so later modes still run.
                    if (mode == SyncMode.Upsert && issue == BenchIssue.Blocked && IsBlockedError(result.Exception, result.Message))
                    {
                        hint = Localizer.T("ref.upsertGuardHint");
                        issue = BenchIssue.Alert;
                    }
                    modeResult = modeResult with { Issue = issue, Hint = hint };
                }
                else if (after != postCheck)
                {
                    modeResult = modeResult with
                    {
                        Issue = BenchIssue.Alert,
                        Hint = Localizer.T("ref.rowCheck", after.ToString("N0"), postCheck.ToString("N0"))
                    };
                }
                results.Add(modeResult);
                line(Localizer.T("ref.mode.done", mode, seconds.ToString("F2"), modeResult.RowsPerSecond.ToString("N0"), result.Inserted.ToString("N0"), result.Updated.ToString("N0")) +
                     (result.Success ? "" : "ref.mode.failed" + modeResult.Message));
                // Only a blocked outcome stops the remaining modes; data, code and alert outcomes
                // let the loop go on.
                abortCombo = modeResult.Issue == BenchIssue.Blocked;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                var (issue, hint) = ClassifyIssue(ex, ex.Message);
                var friendly = FirstLine(ex.GetBaseException().Message);
                results.Add(new ReferenceModeResult
                {
                    Mode = mode, Success = false, Issue = issue, Hint = hint, Message = friendly
                });
                line($"ref.mode.error{mode} · {friendly}");
                abortCombo = issue == BenchIssue.Blocked;
            }
        }

        // The labels use the same "Type:table" form that AppendBenchmarkHistory writes, so only
        // history from the same database types and tables serves as the baseline.
        var baseline = LoadBaselineSeconds(ProfileLabel(src, request.SourceTable), ProfileLabel(tgt, request.TargetTable));
        var lines = BuildDiffLines(src, tgt, request, srcRows, results, baseline);
        var report = string.Join(Environment.NewLine, lines.Select(l => l.Text));
        // The text report is written before the history row is appended, so the baseline is read
        // without this run's results.
        var logPath = BenchmarkLog.WriteReport("reference", report);
        var htmlPath = Path.ChangeExtension(logPath, ".html");
        // An IO or access error on the HTML copy leaves the path empty, so the result and the log
        // lines skip it; the text report is already on disk.
        try
        {
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(htmlPath, BuildHtmlReport(startedUtc, src, tgt, request, srcRows, results, baseline), new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            htmlPath = "";
        }
        AppendBenchmarkHistory(startedUtc, src, tgt, request, srcRows, results);
        if (request.EmitReportToLog)
        {
            line("");
            line(report);
        }

        line(Localizer.T("common.report.saved", logPath));
        if (htmlPath.Length > 0)
            line(Localizer.T("common.report.saved", htmlPath));

        return new ReferenceBenchmarkResult
        {
            StartedUtc = startedUtc,
            SourceLabel = $"{src.Environment} / {src.Name}",
            TargetLabel = $"{tgt.Environment} / {tgt.Name}",
            SourceTable = request.SourceTable,
            TargetTable = request.TargetTable,
            SourceRows = srcRows,
            Modes = results,
            Report = report,
            ReportLines = lines,
            LogPath = logPath,
            HtmlPath = htmlPath
        };
    }

    /// <summary>Prepare state so the measured run exercises this mode.</summary>
    private static async Task<string> Prepare(
        SyncMode mode, SyncService sync, IDatabaseProvider tgtProvider, ConnectionProfile tgtProfile,
        ReferenceBenchmarkRequest req, long srcRows, string qTblT, string missingPredicate, int n,
        Action<string> line, CancellationToken ct)
    {
        // The returned text describes the start state and is shown in the reports; each case
        // builds the state the measured mode needs: empty for a full load, a complete copy for
        // upsert, and a copy with gaps for insert-new and update-only.
        switch (mode)
        {
            case SyncMode.ForceLoad:
                await TruncateTableAsync(tgtProvider, tgtProfile, req.TargetTable, line, ct);
                return Localizer.T("ref.untouched");
            case SyncMode.Upsert:
                await SeedAsync(sync, tgtProvider, tgtProfile, req, line, ct);
                return Localizer.T("ref.synced", srcRows.ToString("N0"));
            case SyncMode.InsertNew:
            case SyncMode.UpdateOnly:
                await SeedAsync(sync, tgtProvider, tgtProfile, req, line, ct);
                // With no missing share requested, insert-new and update-only start from a
                // complete copy.
                if (req.MissingPercent <= 0)
                    return Localizer.T("ref.synced", srcRows.ToString("N0"));
                // The predicate text from RunAsync is appended as raw SQL; the returned count is
                // the rows affected as the provider reports them.
                var deleted = await ExecuteSqlAsync(tgtProvider, tgtProfile, "DELETE FROM " + qTblT + " WHERE " + missingPredicate, ct);
                var after = await tgtProvider.CountAsync(tgtProfile, DataOrigin.Table(req.TargetTable), null, ct);
                // The percent shown is recomputed from the divisor with integer division, so a
                // requested 30 percent (divisor 3) is shown as 33.
                return Localizer.T("ref.missing.removed", (100 / n).ToString(), after.ToString("N0"), deleted.ToString("N0"));
            default:
                await SeedAsync(sync, tgtProvider, tgtProfile, req, line, ct);
                return Localizer.T("ref.synced", srcRows.ToString("N0"));
        }
    }

    private static async Task TruncateTableAsync(IDatabaseProvider provider, ConnectionProfile profile, string table,
        Action<string> line, CancellationToken ct)
    {
        // When the provider's truncate throws a database error, the reason is logged and a plain
        // DELETE of all rows is used instead, which empties the table the same way but more
        // slowly.
        try
        {
            await provider.TruncateAsync(profile, table, ct);
        }
        catch (DbException ex)
        {
            line(Localizer.T("ref.declareddeletefail", table, FirstLine(ex.Message)));
            await ExecuteSqlAsync(provider, profile, "DELETE FROM " + provider.GetDialect().QuoteIdentifier(table), ct);
        }
    }

    /// <summary>
    /// Seeding always empties the target first and then runs an untimed full load, so the measured
    /// mode starts from an exact copy of the source.
    /// </summary>
    private static async Task SeedAsync(SyncService sync, IDatabaseProvider tgtProvider, ConnectionProfile tgtProfile,
        ReferenceBenchmarkRequest req, Action<string> line, CancellationToken ct)
    {
        await TruncateTableAsync(tgtProvider, tgtProfile, req.TargetTable, line, ct);
        var result = await sync.SynchronizeAsync(new SyncOperation
        {
            SourceProfileId = req.SourceProfileId,
            TargetProfileId = req.TargetProfileId,
            SourceTableName = req.SourceTable,
            DestTableName = req.TargetTable,
            KeyColumn = req.KeyColumn,
            Mode = SyncMode.ForceLoad,
            PageSize = req.PageSize
        }, null, ct);
        // A failed seed throws so RunAsync's catch records this mode as failed, with the sync
        // error kept as the inner exception for classification.
        if (!result.Success)
            throw new InvalidOperationException(Localizer.T("ref.seed.failed", result.Message), result.Exception);
    }

    /// <summary>
    /// Opens its own connection for each statement and disposes it afterwards; a CommandTimeout of
    /// 0 means ADO.NET waits without limit, which large deletes may need.
    /// </summary>
    private static async Task<long> ExecuteSqlAsync(IDatabaseProvider provider, ConnectionProfile profile, string sql, CancellationToken ct)
    {
        using var connection = provider.CreateConnection(profile);
        await connection.OpenAsync(ct);
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 0;
        return await command.ExecuteNonQueryAsync(ct);
    }

    // ---- Reporting --------------------------------------------------------

    internal static Dictionary<string, double> LoadBaselineSeconds(string srcLabel, string tgtLabel)
        => BenchmarkLog.ReadRows("reference")
            .Where(row => row.GetValueOrDefault("source") == srcLabel
                          && row.GetValueOrDefault("target") == tgtLabel
                          && string.Equals(row.GetValueOrDefault("success"), "true", StringComparison.OrdinalIgnoreCase))
            .GroupBy(row => row.GetValueOrDefault("mode", ""))
            .ToDictionary(
                g => g.Key,
                g => double.TryParse(g.Last().GetValueOrDefault("rows_per_sec", "0"), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0d);

    private static string ProfileLabel(ConnectionProfile profile, string table) => $"{profile.Type}:{table}";

    /// <summary>
    /// Only the text before the first newline is kept, so multi-line database errors fit on one
    /// report line.
    /// </summary>
    private static string FirstLine(string text) => text.Split('\n', 2)[0].Trim();

    /// <summary>
    /// Checks run in a fixed order: key and constraint wording first, then permission wording, then
    /// exception type; for example "Violation of PRIMARY KEY constraint" lowercased contains
    /// "primary key" and is classed as blocked before any type check.
    /// </summary>
    internal static (BenchIssue Issue, string Hint) ClassifyIssue(Exception? ex, string fallback)
    {
        var baseEx = ex?.GetBaseException();
        var text = (baseEx?.Message ?? fallback).ToLowerInvariant();
        // The hint names a settings menu path; ampersands (menu access-key markers) and trailing
        // dots or ellipses are stripped so the path reads cleanly.
        if (IsBlockedError(ex, fallback))
            return (BenchIssue.Blocked, Localizer.T("ref.issue.keyGuard",
                Localizer.T("ref.issue.menu.settings").Replace("&", "") + " → " +
                Localizer.T("ref.issue.menu.keys").Replace("&", "").TrimEnd('.', '…')));
        if (text.Contains("permission") || text.Contains("denied") || text.Contains("read-only") || text.Contains("readonly"))
            return (BenchIssue.Blocked, Localizer.T("ref.issue.noAccess"));
        // No exception at all (only a message from the sync result) or a database or conversion
        // exception counts as a data problem; any other exception type is classed as a code
        // problem.
        if (baseEx is null or DbException or InvalidCastException or FormatException or OverflowException)
            return (BenchIssue.Data, Localizer.T("ref.issue.data"));
        return (BenchIssue.Code, Localizer.T("ref.issue.code"));
    }

    /// <summary>
    /// Plain substring match on the lowercased base message, or on the fallback text when there is
    /// no exception; "constraint" alone is enough to match.
    /// </summary>
    internal static bool IsBlockedError(Exception? ex, string fallback)
    {
        var text = (ex?.GetBaseException().Message ?? fallback).ToLowerInvariant();
        return text.Contains("unique") || text.Contains("primary key") || text.Contains("duplicate")
               || text.Contains("no key") || text.Contains("constraint");
    }

    /// <summary>
    /// Maps an issue to its localized label; any value not listed, including None, gets the code
    /// label.
    /// </summary>
    private static string IssueIcon(BenchIssue issue) => issue switch
    {
        BenchIssue.Blocked => Localizer.T("ref.issue.kind.blocked"),
        BenchIssue.Data => Localizer.T("ref.issue.kind.data"),
        BenchIssue.Alert => Localizer.T("ref.issue.kind.alert"),
        _ => Localizer.T("ref.issue.kind.code")
    };

    /// <summary>
    /// Writes one tab-separated row per mode result; tabs in the start state are replaced by spaces
    /// so columns stay aligned, and numbers use invariant culture so LoadBaselineSeconds can parse
    /// them on any locale.
    /// </summary>
    private static void AppendBenchmarkHistory(
        DateTime stamp, ConnectionProfile src, ConnectionProfile tgt,
        ReferenceBenchmarkRequest req, long srcRows, List<ReferenceModeResult> results)
    {
        var srcLabel = $"{src.Type}:{req.SourceTable}";
        var tgtLabel = $"{tgt.Type}:{req.TargetTable}";
        var rows = results.Select(o => string.Join('\t',
            stamp.ToString("yyyy-MM-dd HH:mm:ss"), srcLabel, tgtLabel, req.KeyColumn, srcRows,
            o.Mode, o.StartState.Replace('\t', ' '), o.Seconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
            o.SetupSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
            o.RowsPerSecond.ToString("F0", System.Globalization.CultureInfo.InvariantCulture),
            o.Inserted, o.Updated,
            o.ReadSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
            o.TransformSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
            o.WriteSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
            o.AllocatedMB.ToString("F0", System.Globalization.CultureInfo.InvariantCulture),
            o.Success));
        BenchmarkLog.AppendTsv("reference", "ref_history.tsv", rows);
    }

    private static void Add(List<(string Text, DiffLineKind Kind)> lines, string text, DiffLineKind kind = DiffLineKind.Plain)
        => lines.Add((text, kind));

    /// <summary>
    /// Cuts to max - 1 characters plus an ellipsis: a 30-character state with max 26 becomes 25
    /// characters and "…", 26 in total.
    /// </summary>
    private static string Abbrev(string text, int max)
        => text.Length > max ? text.Substring(0, max - 1) + "…" : text;

    internal static string HtmlEncode(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Only the label is encoded here; the value is inserted as given, so callers must encode it
    /// first.
    /// </summary>
    private static void HtmlLine(StringBuilder sb, string label, string html)
        => sb.Append("<tr><td>").Append(HtmlEncode(label))
          .Append("</td><td>").Append(html).Append("</td></tr>\n");

    /// <summary>
    /// Builds the plain-text report as lines tagged with a kind, which the caller joins for the log
    /// file and also returns to the UI.
    /// </summary>
    internal static IReadOnlyList<(string Text, DiffLineKind Kind)> BuildDiffLines(
        ConnectionProfile src, ConnectionProfile tgt, ReferenceBenchmarkRequest req, long srcRows,
        IReadOnlyList<ReferenceModeResult> results, IReadOnlyDictionary<string, double> baseline)
    {
        var lines = new List<(string Text, DiffLineKind Kind)>();
        // One table name is shown when source and target match ignoring case, otherwise "source ->
        // target".
        var sameTable = string.Equals(req.SourceTable, req.TargetTable, StringComparison.OrdinalIgnoreCase) ? req.SourceTable : $"{req.SourceTable} -> {req.TargetTable}";

        lines.AddRange(DiffReport.Header(Localizer.T("app.reference.title"), sameTable, req.KeyColumn,
            DatabaseTypeInfo.DisplayName(src.Type) + " / " + src.Name,
            DatabaseTypeInfo.DisplayName(tgt.Type) + " / " + tgt.Name));

        Add(lines, $"  {Localizer.T("ref.source.rows", req.SourceTable, srcRows.ToString("N0"))}   pageSize={req.PageSize:N0}");
        Add(lines, "");
        Add(lines, $"  {Localizer.T("app.reference.col.mode"),-11}  {Localizer.T("app.reference.col.startState"),-26}  {Localizer.T("app.reference.col.rowsPerSec"),10}  {"Seconds",8}  {"Setup s",8}  {"Inserted",10}  {"Updated",10}  {"Phases r/t/w",16}  {"Alloc MB",7}  {Localizer.T("app.reference.col.vsMs")}", DiffLineKind.Plain);
        Add(lines, $"  {new string('-', 128)}", DiffLineKind.Rule);
        foreach (var r in results)
        {
            // A comparison with history is only made for successful modes that have a baseline
            // entry under the same mode name; all others show "-".
            var pct = r.Success && baseline.TryGetValue(r.Mode.ToString(), out var b) ? BenchmarkLog.Pct(r.RowsPerSecond, b) : "-";
            var phases = $"{r.ReadSeconds:F2}/{r.TransformSeconds:F2}/{r.WriteSeconds:F2}";
            // Failed rows keep only the mode and a warning sign, since their timing and counts are
            // not meaningful.
            if (!r.Success)
                Add(lines, $"  {r.Mode,-11}  {"-",-26}  {"-",10}  ⚠", DiffLineKind.Warn);
            else
                Add(lines, $"  {r.Mode,-11}  {Abbrev(r.StartState, 26),-26}  {r.RowsPerSecond,10:N0}  {r.Seconds,8:F2}  {r.SetupSeconds,8:F2}  {r.Inserted,10:N0}  {r.Updated,10:N0}  {phases,16}  {r.AllocatedMB,7:F0}  {pct}" + (r.Success ? "" : "  ⚠"), r.Issue == BenchIssue.None ? DiffLineKind.Ok : DiffLineKind.Warn);
        }

        var succeeded = results.Where(r => r.Success).ToList();
        if (succeeded.Count > 0)
        {
            Add(lines, "");
            Add(lines, "  " + Localizer.T("ref.section.relative"));
            // The slowest run gets 48 '#' characters and others scale from it, with at least one;
            // runs of 2 s and 8 s give 12 and 48, and the 0.1 floor keeps the divisor above zero.
            var maxSeconds = Math.Max(0.1, succeeded.Max(r => r.Seconds));
            foreach (var r in succeeded)
                Add(lines, $"  {r.Mode,-11}  {new string('#', Math.Max(1, (int)Math.Round(r.Seconds / maxSeconds * 48)))}  {r.Seconds:F2}s");
            Add(lines, "");
            // Totals add the times of all results, failed and skipped modes included.
            Add(lines, "  " + Localizer.T("ref.summary.totals", results.Sum(r => r.Seconds).ToString("F2"), results.Sum(r => r.SetupSeconds).ToString("F2")));
        }

        Add(lines, "");
        Add(lines, "  " + Localizer.T("ref.summary.failures"), DiffLineKind.Head);
        // All-success is shown only when no result carries any issue, so a row-count alert also
        // suppresses it.
        if (results.All(r => r.Issue == BenchIssue.None))
            Add(lines, $"  ✓ {Localizer.T("app.benchmark.summary.allSuccess")}", DiffLineKind.Ok);
        // Skipped modes are left out here and listed together on the single line after the loop.
        foreach (var r in results.Where(r => r.Issue != BenchIssue.None && r.Message != Localizer.T("app.reference.skipped")))
        {
            Add(lines, $"  ✗ {r.Mode} · {IssueIcon(r.Issue)}", DiffLineKind.Warn);
            if (r.Message.Length > 0)
                Add(lines, $"      ↳ {r.Message}", DiffLineKind.Warn);
            if (r.Hint.Length > 0)
                Add(lines, $"      ↳ {r.Hint}", DiffLineKind.Hint);
        }
        var aborted = results.Where(r => r.Message == Localizer.T("app.reference.skipped")).Select(r => r.Mode.ToString()).ToList();
        if (aborted.Count > 0)
            Add(lines, "  » " + string.Join(", ", aborted) + " · " + Localizer.T("app.reference.skipped"), DiffLineKind.Warn);

        Add(lines, "");
        Add(lines, DiffReport.RuleLine, DiffLineKind.Rule);
        return lines;
    }

    /// <summary>
    /// Builds a standalone HTML page with inline styles holding the same results as the text
    /// report; every value taken from profiles, requests, results or localized text is passed
    /// through HtmlEncode.
    /// </summary>
    internal static string BuildHtmlReport(
        DateTime stamp,
        ConnectionProfile src,
        ConnectionProfile tgt,
        ReferenceBenchmarkRequest req,
        long srcRows,
        IReadOnlyList<ReferenceModeResult> results,
        IReadOnlyDictionary<string, double> relative)
    {
        var title = Localizer.T("app.reference.title");
        var failures = results.Where(o => !o.Success).ToList();
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head><meta charset=\"utf-8\"><title>DorvaRo ").Append(HtmlEncode(title)).Append("</title>\n");
        sb.Append("<style>body{font-family:Segoe UI,Arial;margin:24px;color:#212121}h1{font-size:20px}h2{font-size:15px;margin-top:24px}")
          .Append(".r{padding:1px 0}.k{color:#616161;display:inline-block;width:140px}.v{color:#212121}")
          .Append("table{border-collapse:collapse;margin-top:8px}td,th{border:1px solid #bdbdbd;padding:6px 10px;text-align:left}th{background:#eee}")
          .Append(".good{background:#e8f5e9}.bad{background:#ffebee}.bar{background:#1565c0;color:#fff;padding:2px 6px;border-radius:3px}")
          .Append(".hint{color:#6a1b9a}.msg{color:#b71c1c}")
          .Append("</style></head>\n<body>\n");
        // The stamp is the UTC start time converted to local time, with the offset shown.
        sb.Append("<h1>").Append(HtmlEncode(title)).Append("</h1>\n<p>")
          .Append(HtmlEncode($"{stamp.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}")).Append("</p>\n");
        var issues = results.Where(o => o.Issue != BenchIssue.None).ToList();
        // The mark shows ✗ when any mode failed, ⚠ when only alerts remain, and ✓ when nothing
        // carries an issue.
        sb.Append("<p class=\"summary\">")
          .Append(failures.Count > 0 ? "✗ " : issues.Count > 0 ? "⚠ " : "✓ ")
          .Append(HtmlEncode(issues.Count == 0
              ? Localizer.T("app.benchmark.summary.allSuccess")
              : string.Join(" / ", issues.Select(o => $"{o.Mode} · {IssueIcon(o.Issue)}").Distinct())))
          .Append("</p>\n");

        if (issues.Count > 0)
        {
            sb.Append("<h2>").Append(HtmlEncode(Localizer.T("ref.summary.failures"))).Append("</h2>\n<table>\n");
            foreach (var o in issues)
                sb.Append("<tr><td>").Append(HtmlEncode(o.Mode.ToString())).Append("</td><td class=\"").Append(o.Success ? "hint" : "msg").Append("\">")
                  .Append(HtmlEncode(IssueIcon(o.Issue))).Append("</td><td>").Append(HtmlEncode(o.Message))
                  .Append(o.Hint.Length > 0 ? "<div class=\"hint\">" + HtmlEncode(o.Hint) + "</div>" : "")
                  .Append("</td></tr>\n");
            sb.Append("</table>\n");
        }

        sb.Append("<table>\n");
        HtmlLine(sb, Localizer.T("app.save.sourceTable"),
            HtmlEncode(src.Environment + " / " + src.Name) + " (" + HtmlEncode(req.SourceTable) + ", " + HtmlEncode(srcRows.ToString("N0")) + " rows)");
        HtmlLine(sb, Localizer.T("app.save.targetTable"),
            HtmlEncode(tgt.Environment + " / " + tgt.Name) + " (" + HtmlEncode(req.TargetTable) + ")");
        HtmlLine(sb, Localizer.T("ref.pagesize"), HtmlEncode(req.PageSize.ToString("N0")));
        sb.Append("</table>\n");

        sb.Append("<h2>").Append(HtmlEncode(Localizer.T("ref.section.results"))).Append("</h2>\n<table><tr><th>")
          .Append(HtmlEncode(Localizer.T("app.reference.col.mode"))).Append("</th><th>")
          .Append(HtmlEncode(Localizer.T("app.reference.col.startState"))).Append("</th><th>")
          .Append(HtmlEncode(Localizer.T("app.reference.col.rowsPerSec")))
          .Append("</th><th>Seconds</th><th>Setup s</th><th>Inserted</th><th>Updated</th><th>Phases r/t/w</th><th>Alloc MB")
          .Append("</th><th>").Append(HtmlEncode(Localizer.T("app.reference.col.vsMs"))).Append("</th></tr>\n");
        foreach (var o in results)
        {
            var pct = o.Success && relative.TryGetValue(o.Mode.ToString(), out var b) ? BenchmarkLog.Pct(o.RowsPerSecond, b) : "-";
            // The comparison text is coloured by its first character, red for '-' and green for
            // '+'.
            var style = pct.StartsWith('-') ? "color:#b71c1c" : pct.StartsWith('+') ? "color:#1b5e20" : "";
            sb.Append($"<tr><td>{HtmlEncode(o.Mode.ToString())}{(o.Success ? "" : " ✗")}</td><td>{HtmlEncode(o.StartState)}</td><td>{o.RowsPerSecond.ToString("N0")}</td><td>{o.Seconds.ToString("F2")}</td><td>{o.SetupSeconds.ToString("F2")}</td><td>{o.Inserted.ToString("N0")}</td><td>{o.Updated.ToString("N0")}</td><td>{o.ReadSeconds:F2} / {o.TransformSeconds:F2} / {o.WriteSeconds:F2}</td><td>{o.AllocatedMB.ToString("F0")}</td><td style=\"{style}\">{HtmlEncode(pct)}</td></tr>\n");
        }
        sb.Append("</table>\n");
        sb.Append("<h2>").Append(HtmlEncode(Localizer.T("ref.section.relative"))).Append("</h2>\n<table>\n");
        // Unlike the text report, every result gets a bar here, including failed ones; the slowest
        // gets 480 px and the rest scale from it with at least 2 px.
        var max = results.Count == 0 ? 1d : Math.Max(0.1, results.Max(o => o.Seconds));
        foreach (var o in results)
        {
            var width = Math.Max(2, (int)Math.Round(o.Seconds / max * 480));
            sb.Append($"<tr><td>{HtmlEncode(o.Mode.ToString())}</td><td><div class=\"bar\" style=\"width:{width}px\">{HtmlEncode(o.Seconds.ToString("F2"))}</div></td></tr>\n");
        }
        sb.Append("</table>\n<p>")
          .Append(HtmlEncode(Localizer.T("ref.summary.totals", results.Sum(o => o.Seconds).ToString("F2"), results.Sum(o => o.SetupSeconds).ToString("F2"))))
          .Append("</p>\n");
        sb.Append($"<p>Full text: {HtmlEncode(BenchmarkLog.Dir)}\\reference_*.txt</p>\n</body>\n</html>");
        return sb.ToString();
    }
}
