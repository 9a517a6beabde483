/*
 * Runs three kinds of CLI job and turns each into a JobReport: a table replication, a checksum
 * comparison between origin and destination, and an integration send. Each method writes readable
 * progress through the `line` callback, hands the real work to ReplicatorRun or `_integration`,
 * and then counts the returned results into a summary, an error text and localized metrics. The
 * replication and checksum jobs get their preset and both profiles from PrepareJobContextAsync.
 * The integration job instead loads its definition file and adjusts it in memory. After each
 * awaited run, a pending cancellation throws instead of producing a report.
 */
using DorvaRo.Application.Presets;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Cli;

public sealed partial class JobRunner
{
    /// <summary>
    /// Runs a Replicator job: replays the preset's selected tables from the origin to the
    /// target through <see cref="ReplicatorRun"/>, one log line per transferred table.
    /// </summary>
    private async Task<JobReport> RunReplicatorAsync(
        JobDefinition job, DateTime start, Action<string> line, CancellationToken ct)
    {
        // Resolves the preset file path, the preset and the origin and destination profiles, and
        // is given `line` so it can log while doing so.
        var (path, preset, source, target) = await PrepareJobContextAsync(job, line, ct);

        var mode = ReplicatorRun.ModeOf(preset);
        var selected = ReplicatorRun.Selected(preset);

        line($"{Localizer.T("GUI.Job.Cli.Origin")}: {source.Name} — {DatabaseTypeInfo.DisplayName(source.Type)}");
        line($"{Localizer.T("GUI.Job.Cli.Destination")}: {target.Name} — {DatabaseTypeInfo.DisplayName(target.Type)}");
        line($"{Localizer.T("GUI.Job.Replicator.Mode")}: {mode}");

        // Called after the header lines and before RunAsync, so whatever it logs or raises comes
        // before any table is transferred.
        ValidateSyncPermissions(mode, target, line);

        // Environment cross-check: when both profiles carry an Environment and they
        // differ, the run says so instead of replicating silently. Nothing is overridden.
        var srcEnv = source.Environment?.Trim() ?? "";
        // Trimming and falling back to an empty string makes a null or whitespace-only Environment
        // count as absent, so the warning needs two real values that differ ignoring case.
        var dstEnv = target.Environment?.Trim() ?? "";
        if (srcEnv.Length > 0 && dstEnv.Length > 0
            && !srcEnv.Equals(dstEnv, StringComparison.OrdinalIgnoreCase))
            line(Localizer.T("GUI.Job.Replicator.endpoint-mismatch", srcEnv, dstEnv));

        line(Localizer.T("GUI.Job.Replicator.Starting", selected.Count, source.Name, target.Name, mode));

        // Only finished tables are printed, those whose Done is set. Index is zero-based, so Index
        // 0 of Count 3 prints as [1/3].
        var progress = new ActionProgress<ReplicatorProgress>(p =>
        {
            if (p.Done is { } d)
                line($"  [{p.Index + 1}/{p.Count}] {ReplicatorRun.TargetName(p.Table)}: {d.Message}");
        });

        var targetProvider = _factory.GetProvider(target.Type);
        // The target provider and profile are passed as `fullLoad`, and `line` is passed as
        // `note`, so the run can write its own messages into the same log.
        var results = await ReplicatorRun.RunAsync(_sync, preset, source.Id, target.Id, progress, true, ct,
            fullLoad: (targetProvider, target), note: line);
        // If cancellation was requested while RunAsync ran, this throws instead of reporting a
        // partial run as finished.
        ct.ThrowIfCancellationRequested();

        var ok = results.Count(r => r.Success);
        var failed = results.Count(r => !r.Success);
        // The third figure is the selected tables that produced neither a success nor a failure.
        // With 10 selected, 7 ok and 2 failed, it is 1.
        var summary = Localizer.T("GUI.Job.Replicator.Done", ok, failed, selected.Count - ok - failed);
        line(summary);

        // Success needs no failures and every selected table succeeded, so an unreported table
        // also fails the job. The rows read are the sum of Total, and the rows written are the sum
        // of Inserted plus Updated.
        return new JobReport
        {
            Type = JobType.Replicate, Name = job.Nome,
            Source = source.Name, Target = target.Name,
            ObjectName = Path.GetFileName(path), Success = failed == 0 && ok == selected.Count,
            StartUtc = start, EndUtc = DateTime.UtcNow,
            RowsProcessed = results.Sum(r => r.Total), Summary = summary,
            Error = failed == 0 ? null : string.Join(Environment.NewLine,
                results.Where(r => !r.Success).Select(r => r.Message)),
            Metrics = new Dictionary<string, long>
            {
                [Localizer.T("GUI.Replicator.SuccessCount")] = ok,
                [Localizer.T("GUI.Replicator.ErrorCount")] = failed,
                [Localizer.T("GUI.Replicator.RowsRead")] = results.Sum(r => r.Total),
                [Localizer.T("GUI.Replicator.RowsWritten")] = results.Sum(r => r.Inserted + r.Updated)
            }
        };
    }

    /// <summary>
    /// Runs a Replicator checksum job: checksums the preset's tables on the origin and
    /// the destination (no rows moved — see <see cref="ReplicatorRun.ChecksumAsync"/>)
    /// and reports how many matched.
    /// </summary>
    private async Task<JobReport> RunChecksumAsync(
        JobDefinition job, DateTime start, Action<string> line, CancellationToken ct)
    {
        var (path, preset, source, target) = await PrepareJobContextAsync(job, line, ct);

        var selected = ReplicatorRun.Selected(preset);
        line($"{Localizer.T("GUI.Job.Cli.Origin")}: {source.Name} — {DatabaseTypeInfo.DisplayName(source.Type)}");
        line($"{Localizer.T("GUI.Job.Cli.Destination")}: {target.Name} — {DatabaseTypeInfo.DisplayName(target.Type)}");
        line(Localizer.T("GUI.ChecksumStatus.Starting"));

        var progress = new ActionProgress<ReplicatorChecksumProgress>(p =>
        {
            if (p.Done is { } d)
                line($"  [{p.Index + 1}/{p.Count}] {p.Table.Table}: {ChecksumDetail(d)}");
        });

        var results = await ReplicatorRun.ChecksumAsync(preset,
            (_factory.GetProvider(source.Type), source),
            (_factory.GetProvider(target.Type), target), progress, ct);
        ct.ThrowIfCancellationRequested();

        // Results fall into three buckets: equal, checked but different (Success and not Equal),
        // and not checked at all (not Success).
        var equal = results.Count(r => r.Equal);
        var differ = results.Count(r => r.Success && !r.Equal);
        var unknown = results.Count(r => !r.Success);
        var summary = Localizer.T("GUI.ChecksumStatus.Summary", equal, differ, unknown);
        line(summary);

        // Success only when every selected table matched. The Error text lists each non-equal
        // table with its ChecksumDetail, and the error metric merges the differing and unknown
        // counts.
        return new JobReport
        {
            Type = JobType.Status, Name = job.Nome,
            Source = source.Name, Target = target.Name,
            ObjectName = Path.GetFileName(path), Success = equal == selected.Count,
            StartUtc = start, EndUtc = DateTime.UtcNow,
            RowsProcessed = results.Sum(r => r.SourceCount), Summary = summary,
            Error = equal == selected.Count ? null : string.Join(Environment.NewLine,
                results.Where(r => !r.Equal).Select(r => r.Table.Table + ": " + ChecksumDetail(r))),
            Metrics = new Dictionary<string, long>
            {
                [Localizer.T("GUI.Replicator.SuccessCount")] = equal,
                [Localizer.T("GUI.Replicator.ErrorCount")] = differ + unknown
            }
        };
    }

    /// <summary>
    /// Runs an Integration job through <see cref="IIntegrationService"/>, optionally
    /// switching the destination's active endpoint for this run only.
    /// </summary>
    private async Task<JobReport> ExecuteJobAsync(
        JobDefinition job, DateTime start, Action<string> line, CancellationToken ct)
    {
        // An integration job cannot run without the integration service, so the job fails up front
        // with a JobException.
        if (_integration is null)
            throw new JobException(Localizer.T("GUI.Job.Cli.NoIntegration"));
        var ipath = job.ResolveIntegrationPath();
        var idef = IntegrationDefinitionFile.Load(ipath);

        // Overrides feitos in-memory: não tocam no arquivo da integração.
        if (!string.IsNullOrWhiteSpace(job.Endpoint))
        {
            // The keyword "original", in any case, sets ActiveProfile to an empty string even when
            // no profile has that name. Any other name must match a profile, or the job fails and
            // the error lists every profile's Environment.
            var endpoint = idef.Destination.FindProfile(job.Endpoint);
            var isOriginal = job.Endpoint.Equals("original", StringComparison.OrdinalIgnoreCase);
            if (endpoint is null && !isOriginal)
                throw new JobException(Localizer.T("GUI.Job.Cli.UnknownEndpoint",
                    job.Endpoint,
                    string.Join(", ", idef.Destination.Profiles.Select(p => p.Environment))));
            idef.Destination.ActiveProfile = isOriginal ? "" : job.Endpoint.Trim();
        }

        // A file source is shown as its kind and file name. A database source is shown as its
        // profile and either "Query" or the object name.
        var sourceDesc = idef.Source.Kind != IntegrationSourceKind.Database
            ? $"{idef.Source.Kind}→{Path.GetFileName(idef.Source.FilePath)}"
            : idef.Source.ProfileName + "→" +
              (idef.Source.ObjectKind == SourceKind.Query ? "Query" : idef.Source.ObjectName);
        line(Localizer.T("GUI.Job.Cli.DefinitionLog", ipath));
        line($"{Localizer.T("GUI.Job.Cli.Origin")}: {sourceDesc}");
        // The destination gets an arrow and environment only when ActiveProfile resolves to a
        // profile, so an empty ActiveProfile shows the kind alone.
        line($"{Localizer.T("GUI.Job.Cli.Destination")}: {idef.Destination.Kind}" +
             (idef.Destination.FindProfile(idef.Destination.ActiveProfile) is { } ep
                 ? $"→{ep.Environment}" : ""));
        line(Localizer.T("GUI.Job.Cli.IntegrationStarted"));

        // Counter lines are throttled to one per 5 seconds. lastCount starts at DateTime.MinValue,
        // so the first non-error report prints at once. Error reports are never printed here.
        var lastCount = DateTime.MinValue;
        var prog = new ActionProgress<IntegrationProgress>(p =>
        {
            if (p.IsError) return;
            var now = DateTime.UtcNow;
            if ((now - lastCount).TotalSeconds < 5) return;
            lastCount = now;
            line(Localizer.T("GUI.Job.Cli.Counters", StatusCounters(p.Read, p.Confirmed, p.Invalid, p.Rejected, p.Unknown, p.NotSent)));
        });

        // A job runs unattended: a record that fails is logged and the run goes on (in memory only).
        idef.Execution.OnRecordError = IntegrationErrorPolicy.Skip;
        var r = await _integration.RunAsync(idef, job.MaxRecords, prog, null, ct: ct);
        // Cancellation is rethrown only when the result is flagged as cancelled, so a request that
        // arrives after a finished run still gets its report.
        if (r.Cancelled) ct.ThrowIfCancellationRequested();
        // A passada terminou: a linha "processed" precede o resultado.
        line(Localizer.T("GUI.Job.Cli.Processed", r.Read, r.Confirmed + r.Rejected + r.Unknown, r.NotSent));

        line((r.Success ? Localizer.T("GUI.Job.Cli.OperationSuccess") : Localizer.T("GUI.Job.Cli.OperationError"))
             + $": {r.Message}");
        if (r.ErrorLogPath is not null) line(Localizer.T("GUI.Job.Cli.ErrorLog", r.ErrorLogPath));
        if (r.LogPath is not null) line(Localizer.T("GUI.Job.Cli.TransferLog", r.LogPath));

        // OutputPath prefers the error log and falls back to the transfer log when no error log
        // was written.
        return new JobReport
        {
            Type = JobType.Send, Name = job.Nome,
            Source = sourceDesc, Target = idef.Destination.Kind.ToString(),
            ObjectName = Path.GetFileName(ipath),
            Success = r.Success, StartUtc = start, EndUtc = DateTime.UtcNow,
            RowsProcessed = r.Read, Summary = r.Message,
            Error = r.Success ? null : r.Message,
            OutputPath = r.ErrorLogPath ?? r.LogPath,
            Metrics = new Dictionary<string, long>
            {
                [Localizer.T("GUI.Replicator.StatusCountConfirmed")] = r.Confirmed,
                [Localizer.T("GUI.Replicator.StatusCountInvalid")] = r.Invalid,
                [Localizer.T("GUI.Replicator.StatusCountRejected")] = r.Rejected,
                [Localizer.T("GUI.Replicator.StatusCountUnknown")] = r.Unknown,
                [Localizer.T("GUI.Replicator.StatusCountNotSent")] = r.NotSent
            }
        };
    }

    /// <summary>Why a checksummed table is not equal: the check's own message, or the two row counts and
    /// the columns whose content differs.</summary>
    private static string ChecksumDetail(ReplicatorChecksumDone d)
    {
        // A non-empty message wins. Otherwise both counts are shown with group separators, for
        // example "1,200 / 1,198 · Name, Price", and an equal result gets " = " appended.
        if (d.Message is { Length: > 0 } m) return m;
        var text = $"{d.SourceCount:N0} / {d.TargetCount:N0}";
        if (d.DifferentColumns is { Count: > 0 } cols) text += " · " + string.Join(", ", cols);
        return d.Equal ? text + " = " : text;
    }

    /// <summary>
    /// Formats the six integration counters with N0 and their localized labels, separated by " · ",
    /// in the fixed order read, confirmed, invalid, rejected, unknown, not sent.
    /// </summary>
    private static string StatusCounters(long read, long confirmed, long invalid, long rejected, long unknown, long notSent)
        => $"{read:N0} {Localizer.T("GUI.Replicator.RowsRead")} · {confirmed:N0} {Localizer.T("GUI.Replicator.StatusCountConfirmed")} · "
         + $"{invalid:N0} {Localizer.T("GUI.Replicator.StatusCountInvalid")} · {rejected:N0} {Localizer.T("GUI.Replicator.StatusCountRejected")} · "
         + $"{unknown:N0} {Localizer.T("GUI.Replicator.StatusCountUnknown")} · {notSent:N0} {Localizer.T("GUI.Replicator.StatusCountNotSent")}";
}
