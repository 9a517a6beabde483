/*
 * Runs three kinds of command-line job: a compare-only job, a sync job described inline in the job
 * definition, and a sync job loaded from a saved preset file. Each resolves the target connection
 * profile and writes plan lines through the line callback. It then builds a compare or sync
 * operation and runs it through the compare or sync service, turning each progress event into a
 * formatted line. Finally it logs the outcome and returns a JobReport. Both sync paths check
 * permissions for the sync mode against the target before running. A missing destination table or
 * an unreadable preset is raised as a JobException.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using DorvaRo.Application.Pipeline;
using DorvaRo.Application.Presets;

namespace DorvaRo.Application.Cli;

public sealed partial class JobRunner
{
    /// <summary>Compare: resolve o destino do job, compara com a origem e monta o relatório.</summary>
    private async Task<JobReport> ExecuteCompareOnlyJobAsync(JobDefinition job, ConnectionProfile source, IReadOnlyList<ConnectionProfile> all, DataOrigin origin, DateTime start, Action<string> line, CancellationToken ct)
    {
        var dest = job.Destino;
        var dstProfile = FindProfileForEndpoint(all, dest, Localizer.T(Strings.Job_PlanTarget));

        // For a query destination, only the localized custom-query label is used here, for logging
        // and the report. Otherwise a blank destination object falls back to the origin object: an
        // origin object Orders with an empty destination object compares against Orders on the
        // target.
        var destTable = dest.IsQuery
            ? Localizer.T(Strings.Field_CustomQuery)
            : (string.IsNullOrWhiteSpace(dest.Object) ? job.Origem.Object : dest.Object);
        // Only query destinations get query text. Table destinations leave this null and are
        // identified by DestTableName instead.
        var destQuery = dest.IsQuery ? BuildDataOrigin(dest).Text : null;

        line(Localizer.T(Strings.Job_LogPlanDest) + dstProfile.Name + Localizer.T(Strings.Job_OnType) + DatabaseTypeInfo.DisplayName(dstProfile.Type) + Localizer.T(Strings.Job_SlashTable) + destTable);
        line(Localizer.T(Strings.Job_LogComparing));

        // For a query destination, DestTableName stays null and DestKind is Query, so the
        // comparison reads the target through DestQuery. ApplyWhere is set only when the origin
        // has a non-blank where clause.
        var op2 = new CompareOperation
        {
            SourceProfileId = source.Id,
            TargetProfileId = dstProfile.Id,
            SourceTableName = origin.IsQuery ? Localizer.T(Strings.Field_CustomQuery) : origin.Text,
            SourceKind = ParseSourceKind(job.Origem),
            SourceQuery = origin.IsQuery ? origin.Text : null,
            DestTableName = dest.IsQuery ? null : destTable,
            DestKind = dest.IsQuery ? SourceKind.Query : SourceKind.Table,
            DestQuery = destQuery,
            KeyColumn = job.Origem.Key,
            DestKeyColumn = string.IsNullOrWhiteSpace(dest.Key) ? null : dest.Key,
            ApplyWhere = !string.IsNullOrWhiteSpace(job.Origem.Where),
            WhereClause = job.Origem.Where,
            PageSize = job.PageSize,
            CompareValues = true,
            FromCli = true,
        };

        // Progress<T> posts each report to the context captured at construction, or to the thread
        // pool when there is none. Progress lines are therefore written asynchronously to the line
        // callback.
        var progress = new Progress<CompareProgress>(p => line(PipelineLogger.FormatLine(p)));
        var res = await _compare.CompareAsync(op2, progress, ct);
        // A failed comparison does not throw here. It is logged with its message and carried into
        // the report.
        line((res.Success ? Localizer.T(Strings.Status_Done) : Localizer.T(Strings.Status_Failed)) + Localizer.T(Strings.Job_LogOutcome) + res.Message);
        return BuildCompareReport(job, res, job.Origem.DbName, dest.DbName, destTable, start, line);
    }

    /// <summary>Sync: resolve o destino do job, sincroniza a partir da origem e monta o relatório.</summary>
    private async Task<JobReport> ExecuteSyncJobAsync(JobDefinition job, ConnectionProfile source, IReadOnlyList<ConnectionProfile> all, DataOrigin origin, SyncMode mode, IReadOnlyList<string> obfuscate, IReadOnlyDictionary<string, string> obfuscateRules, DateTime start, Action<string> line, CancellationToken ct)
    {
        var dest = job.Destino;
        var target = FindProfileForEndpoint(all, dest, Localizer.T(Strings.Job_PlanTarget));
        // Unlike the compare path, no query label is used. The destination object, or failing that
        // the origin object, is always used as the table name.
        var destTable = string.IsNullOrWhiteSpace(dest.Object) ? job.Origem.Object : dest.Object;

        // A query origin has no origin table that the fallback above could sensibly reuse, so the
        // destination table must be named explicitly.
        if (origin.IsQuery && string.IsNullOrWhiteSpace(dest.Object))
        {
            throw new JobException(Localizer.T(Strings.Job_ErrNeedDestTable));
        }

        line(Localizer.T(Strings.Job_LogPlanDest) + target.Name + Localizer.T(Strings.Job_OnType) + DatabaseTypeInfo.DisplayName(target.Type) + Localizer.T(Strings.Job_SlashTable) + destTable + Localizer.T(Strings.Job_Arrow) + Localizer.T(Strings.Job_LogPlanMode) + mode);
        // The permission check runs before the operation is built, so a rejected mode stops the
        // job before any data moves.
        ValidateSyncPermissions(mode, target, line);

        // The watermark column is trimmed and becomes null when blank. The lookback is clamped at
        // zero, so -15 becomes 0 and 30 stays 30.
        var op = new SyncOperation
        {
            SourceProfileId = source.Id,
            TargetProfileId = target.Id,
            SourceTableName = origin.IsQuery ? Localizer.T(Strings.Field_CustomQuery) : origin.Text,
            SourceKind = ParseSourceKind(job.Origem),
            SourceQuery = origin.IsQuery ? origin.Text : null,
            DestTableName = destTable,
            KeyColumn = job.Origem.Key,
            DestKeyColumn = string.IsNullOrWhiteSpace(dest.Key) ? null : dest.Key,
            Mode = mode,
            Postback = job.Postback,
            JobName = job.Nome,
            ApplyWhere = !string.IsNullOrWhiteSpace(job.Origem.Where),
            WhereClause = job.Origem.Where,
            WatermarkColumn = string.IsNullOrWhiteSpace(job.Origem.Watermark) ? null : job.Origem.Watermark.Trim(),
            WatermarkLookbackMinutes = Math.Max(0, job.Origem.WatermarkLookbackMinutes),
            PageSize = job.PageSize,
            Writers = job.Writers,
            UseTempStaging = job.UseTempStaging,
            AdvanceIdentity = job.AdvanceIdentity,
            ObfuscateColumns = obfuscate,
            ObfuscateRules = obfuscateRules,
            FromCli = true,
        };

        var progress = new Progress<SyncProgress>(p => line(PipelineLogger.FormatLine(p)));
        var r = await _sync.SynchronizeAsync(op, progress, ct);

        line((r.Success ? Localizer.T(Strings.Status_Done) : Localizer.T(Strings.Status_Failed)) + Localizer.T(Strings.Job_LogOutcome) + r.Message);

        // Error is filled only on failure and then repeats the result message. The metric keys are
        // localized labels, so they depend on the current culture.
        return new JobReport
        {
            Type = job.Tipo,
            Name = job.Nome,
            Source = job.Origem.DbName,
            Target = dest.DbName,
            ObjectName = destTable,
            Success = r.Success,
            StartUtc = start,
            EndUtc = DateTime.UtcNow,
            RowsProcessed = r.TotalRecords,
            Summary = r.Message,
            Error = r.Success ? null : r.Message,
            Metrics = new Dictionary<string, long> { [Localizer.T(Strings.Job_MetricInserted)] = r.Inserted, [Localizer.T(Strings.Job_MetricUpdated)] = r.Updated },
        };
    }

    /// <summary>Sync a partir de um plano salvo (yml): carrega o plano, resolve as conexões e executa.</summary>
    private async Task<JobReport> ExecuteStagedJobAsync(JobDefinition job, DateTime start, Action<string> line, CancellationToken ct)
    {
        // The preset path comes from the job definition, and the same resolved path appears in the
        // error and log lines.
        var rPath = job.ResolveSyncPath();
        SyncPreset preset;
        // Only I/O, access, JSON and invalid-operation failures become a JobException carrying the
        // path and the original message. Any other exception propagates unchanged.
        try { preset = SyncPreset.Load(rPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            throw new JobException(Localizer.T(Strings.Job_ErrPresetLoad, rPath, ex.Message));
        }

        // Profiles are fetched only after the preset has loaded, so a broken preset fails before
        // the profile store is read.
        var all = await _profiles.GetAllAsync(ct);

        // A preset that reads from a file needs no source profile, so source stays null in that
        // case.
        var source = preset.SourceFile is null
            ? FindProfileOrThrow(all, preset.Source.Environment, preset.Source.RawProfile, Localizer.T(Strings.Job_PlanSource))
            : null;
        var target = FindProfileOrThrow(all, preset.Target.Environment, preset.Target.RawProfile, Localizer.T(Strings.Job_PlanTarget));

        line(Localizer.T(Strings.Job_LogUsingPlan, rPath));

        // When there is no source profile, Guid.Empty is passed as the source id.
        var op = DorvaRo.Application.Presets.SyncPresetRun.BuildOperation(preset, source?.Id ?? Guid.Empty, target.Id, true, job.Nome);

        // Same rule as the inline sync path, except that file sources are exempt from it.
        if (op.SourceKind == SourceKind.Query && op.SourceFile is null && string.IsNullOrWhiteSpace(op.DestTableName))
        {
            throw new JobException(Localizer.T(Strings.Job_ErrNeedDestTable));
        }

        // The source label is the profile name when there is one. Otherwise a database-link file
        // source shows as "Kind: table" and any other file source shows its file path.
        var logSource = source?.Name
            ?? (op.SourceFile.IsDbLink ? $"{op.SourceFile.Kind}: {op.SourceTableName}" : op.SourceFile.FilePath);
        line(Localizer.T(Strings.Job_LogPlanSource) + (source is null ? logSource : source.Name + Localizer.T(Strings.Job_OnType) + DatabaseTypeInfo.DisplayName(source.Type) + ")") + Localizer.T(Strings.Job_Arrow) + op.SourceTableName + Localizer.T(Strings.Job_Arrow) + Localizer.T(Strings.Job_LogPlanKey) + op.KeyColumn);
        line(Localizer.T(Strings.Job_LogPlanDest) + target.Name + Localizer.T(Strings.Job_OnType) + DatabaseTypeInfo.DisplayName(target.Type) + Localizer.T(Strings.Job_SlashTable) + op.DestTableNameOrDefault + Localizer.T(Strings.Job_Arrow) + Localizer.T(Strings.Job_LogPlanMode) + op.Mode);
        // The mode checked here comes from the preset, not from the job definition.
        ValidateSyncPermissions(op.Mode, target, line);

        var progress = new Progress<SyncProgress>(p => line(PipelineLogger.FormatLine(p)));
        var r = await _sync.SynchronizeAsync(op, progress, ct);

        line((r.Success ? Localizer.T(Strings.Status_Done) : Localizer.T(Strings.Status_Failed)) + Localizer.T(Strings.Job_LogOutcome) + r.Message);

        // Unlike the inline sync report, Source and Target use the log label and the target
        // profile name rather than endpoint database names.
        return new JobReport
        {
            Type = job.Tipo,
            Name = job.Nome,
            Source = logSource,
            Target = target.Name,
            ObjectName = op.DestTableNameOrDefault,
            Success = r.Success,
            StartUtc = start,
            EndUtc = DateTime.UtcNow,
            RowsProcessed = r.TotalRecords,
            Summary = r.Message,
            Error = r.Success ? null : r.Message,
            Metrics = new Dictionary<string, long> { [Localizer.T(Strings.Job_MetricInserted)] = r.Inserted, [Localizer.T(Strings.Job_MetricUpdated)] = r.Updated },
        };
    }
}
