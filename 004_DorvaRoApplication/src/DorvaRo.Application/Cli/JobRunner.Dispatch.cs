/*
 * Routes a job definition to the handler for its type and turns any failure, except a requested
 * cancellation, into a failed JobReport. Some types go straight to their handler. Other types
 * first resolve the source profile and, apart from pattern or format exports, load tables and
 * rules before a final switch picks the handler. Migration assessment writes an HTML report next
 * to a summary report. ReadTableListAsync orders tables using the foreign-key parents read from
 * the source.
 */
using DorvaRo.Application.Presets;
using DorvaRo.Application.Services;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Domain.Observability;
using DorvaRo.Localization;
using Microsoft.Extensions.Logging;
using Resources;
using System.Text;

namespace DorvaRo.Application.Cli;

public sealed partial class JobRunner
{
    /// <summary>Runs the job by its type: every failure but a cancellation becomes a failed report.</summary>
    private async Task<JobReport> DispatchAsync(JobDefinition job, DateTime startUtc, Action<string> Line, CancellationToken ct)
    {
        // When Nome is null, a localized default name is used. The telemetry scope stays open
        // until the method returns, so it covers every branch.
        var name = job.Nome ?? LocalizedStrings.h();
        using var telemetryScope = DorvaRoTelemetry.StartJob(name, job.Tipo.ToString());

        try
        {
            // Validation runs inside the try block, so an invalid definition becomes a failed
            // report instead of propagating.
            job.Validate();

            if (job.Tipo == JobType.Send) return await ExecuteJobAsync(job, startUtc, Line, ct);
            if (job.Tipo == JobType.Replicate) return await RunReplicatorAsync(job, startUtc, Line, ct);
            // Order matters here. A Status job with Replicator set goes to the checksum handler
            // even if Compare is also set. A Status job with neither field set falls through to
            // the compare-only case in the switch.
            if (job.Tipo == JobType.Status && !string.IsNullOrWhiteSpace(job.Replicator))
                return await RunChecksumAsync(job, startUtc, Line, ct);
            // Only a Sync job with a non-blank Sync value is staged. Other Sync jobs reach
            // ExecuteSyncJobAsync below.
            if (job.Tipo == JobType.Sync && !string.IsNullOrWhiteSpace(job.Sync))
                return await ExecuteStagedJobAsync(job, startUtc, Line, ct);
            if (job.Tipo == JobType.Status && !string.IsNullOrWhiteSpace(job.Compare))
                return await ExecuteJobCoreAsync(job, startUtc, Line, ct);
            if (job.Tipo == JobType.Assess)
                return await ExecuteSourceStageJobAsync(job, startUtc, Line, ct);
            if (job.Tipo == JobType.Generate)
                return await RunDataGen(job, startUtc, Line, ct);
            if (job.Tipo == JobType.CloneTable)
                return await ExecuteCloneTableJobAsync(job, startUtc, Line, ct);

            // Profiles are loaded only for types not handled above. Both the sync and compare
            // handlers receive the full list.
            var profiles = await _profiles.GetAllAsync(ct);
            var sourceProfile = FindProfileForEndpoint(profiles, job.Origem, Localizer.T(LocalizedStrings.aDl()));
            var dataOrigin = BuildDataOrigin(job.Origem);

            Line($"{Localizer.T(LocalizedStrings.aDl())}{LocalizedStrings.aPe()}{sourceProfile.Name}{LocalizedStrings.cn()}{DatabaseTypeInfo.DisplayName(sourceProfile.Type)}{LocalizedStrings.aPF()}{GetEndpointObjectName(job.Origem)}{LocalizedStrings.aHq()}{Localizer.T(LocalizedStrings.aPg())}{LocalizedStrings.gl()}{job.Origem.Key}");

            // An Export whose origin is a pattern, or whose Format counts as affirmative, skips
            // loading tables and rules.
            if (job.Tipo == JobType.Export && (job.Origem.IsPattern || IsAffirmativeValue(job.Format)))
                return await ExecuteSourceJobAsync(job, sourceProfile, startUtc, Line, ct);

            var (tables, rules) = await LoadObfuscationScopeAsync(job, sourceProfile, dataOrigin, Line, ct);

            switch (job.Tipo)
            {
                case JobType.Export:
                    return await ExecuteObfuscatedJobAsync(job, sourceProfile, dataOrigin, tables, rules, startUtc, Line, ct);
                case JobType.Insert:
                case JobType.Clone:
                case JobType.Sync:
                    // Insert, Clone and unstaged Sync share one handler. Only the mode returned by
                    // EffectiveSyncMode tells them apart.
                    return await ExecuteSyncJobAsync(job, sourceProfile, profiles, dataOrigin, job.EffectiveSyncMode(), tables, rules, startUtc, Line, ct);
                case JobType.Status:
                    return await ExecuteCompareOnlyJobAsync(job, sourceProfile, profiles, dataOrigin, startUtc, Line, ct);
                default:
                    // Any type not matched so far throws a JobException, which the catch below
                    // turns into a failed report.
                    throw new JobException(Localizer.T(LocalizedStrings.aPH(), job.Tipo));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, LocalizedStrings.aPh(), job.Tipo);
            Line(Localizer.T(LocalizedStrings.aPI(), ex.Message));
            return new JobReport
            {
                Type = job.Tipo,
                Name = job.Nome,
                Source = job.Origem.DbName,
                Target = job.Destino?.DbName,
                Success = false,
                StartUtc = startUtc,
                EndUtc = DateTime.UtcNow,
                Summary = ex.Message,
                Error = ex is JobException or IntegrationConfigException ? ex.Message : ex.ToString()
            };
        }
    }

    /// <summary>Avalia a evolução da origem antes de transportar os dados.</summary>
    private async Task<JobReport> ExecuteSourceStageJobAsync(JobDefinition job, DateTime start, Action<string> line, CancellationToken ct)
    {
        // Both the source and destination endpoints are resolved against the same profile list.
        // Each lookup gets its own localized role label.
        var all = await _profiles.GetAllAsync(ct);
        var source = FindProfileForEndpoint(all, job.Origem, Localizer.T(LocalizedStrings.aDl()));
        var destination = FindProfileForEndpoint(all, job.Destino, Localizer.T(LocalizedStrings.aDm()));
        line($"{Localizer.T(LocalizedStrings.aDl())}{LocalizedStrings.aPe()}{source.Name}{LocalizedStrings.cn()}{DatabaseTypeInfo.DisplayName(source.Type)}{LocalizedStrings.aPF()}{Localizer.T(LocalizedStrings.aDm())}{LocalizedStrings.gl()}{destination.Name}{LocalizedStrings.cn()}{DatabaseTypeInfo.DisplayName(destination.Type)}{LocalizedStrings.Fc()}");
        line(Localizer.T(LocalizedStrings.adU()));
        // The assessment reads from the source provider and uses the destination provider's
        // dialect and database type. Progress text goes to the same line callback.
        var result = await MigrationAssessment.RunAsync(_factory.GetProvider(source.Type), source, _factory.GetProvider(destination.Type).GetDialect(), destination.Type, job.Origem.Object, new ActionProgress<string>(line), ct);
        // OutputPath is assumed non-null. Taking the full path first ensures GetDirectoryName
        // returns a directory even for a bare relative file name.
        var output = Path.GetFullPath(job.OutputPath!);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // The HTML is written as UTF-8 without a byte order mark. Its timestamp is local time,
        // while the report's start and end times are UTC.
        await File.WriteAllTextAsync(output, MigrationAssessment.ToHtml(result, DateTime.Now), new UTF8Encoding(false), ct);
        var summary = Localizer.T(LocalizedStrings.aPf(), result.Tables, result.Count(AssessmentLevel.Blocker), result.Count(AssessmentLevel.Attention));
        line(summary);
        line(Localizer.T(LocalizedStrings.aPG(), LocalizedStrings.adw(), output));
        return new JobReport
        {
            Type = JobType.Assess,
            Name = job.Nome,
            Source = source.Name,
            Target = destination.Name,
            ObjectName = job.Origem.Object,
            Success = true,
            StartUtc = start,
            EndUtc = DateTime.UtcNow,
            RowsProcessed = result.Tables,
            Summary = summary,
            OutputPath = output,
            Metrics = new Dictionary<string, long>
            {
                [Localizer.T(LocalizedStrings.Dh())] = result.Count(AssessmentLevel.Blocker),
                [Localizer.T(LocalizedStrings.DI())] = result.Count(AssessmentLevel.Attention)
            }
        };
    }

    /// <summary>
    /// Wraps each pair in a ReplicatorTable, maps each wrapper to the tables its foreign keys
    /// reference, and returns the pairs in the order SuggestOrder gives.
    /// </summary>
    private static async Task<List<(string Table, string Key)>> ReadTableListAsync(IDatabaseProvider provider, ConnectionProfile source, List<(string Table, string Key)> tables, CancellationToken ct)
    {
        // The dictionary is keyed by these exact instances, and the same list goes to
        // SuggestOrder, so the t => parents[t] lookup finds every table.
        var pendingTables = tables.Select(t => new ReplicatorTable { Table = t.Table, Key = t.Key }).ToList();
        var parents = new Dictionary<ReplicatorTable, List<string>>();
        // Foreign keys are queried one table at a time, with one awaited call per table.
        foreach (var table in pendingTables)
            parents[table] = (await provider.GetForeignKeyReferencesAsync(source, table.Table, ct)).Select(r => r.RefTable).ToList();
        // Every table gets the same weight of 0, so only the parent lists shape the order.
        return ReplicatorPairing.SuggestOrder(pendingTables, t => parents[t], _ => 0L)
            .Select(t => (Table: t.Table, Key: t.Key))
            .ToList();
    }
}
