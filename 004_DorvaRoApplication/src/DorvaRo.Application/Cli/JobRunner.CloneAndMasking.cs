/*
 * Runs three kinds of CLI jobs: cloning tables from a preset, exporting data with column masking,
 * and comparing data from a preset. The clone and compare paths load a preset file, resolve the
 * source and target connection profiles from one fetch of all stored profiles, and pass their
 * progress to the `line` callback. The export path gets a source and origin that are already
 * resolved, builds an `ExportOperation` from the job fields and forwards export progress to the
 * same callback. Each path ends by returning a `JobReport` with start and end times, rows
 * processed, a summary and metrics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorvaRo.Application.Presets;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Cli;

public sealed partial class JobRunner
{
    /// <summary>Runs a clone-table job from its preset: resolves both profiles,
    /// plans the tables, checks that the target can create them and runs the
    /// clone. On failure it logs the drop script for the tables already created.</summary>
    private async Task<JobReport> ExecuteCloneTableJobAsync(
        JobDefinition job, DateTime start, Action<string> line, CancellationToken ct)
    {
        // The resolved path is used to load the preset, and its file name alone becomes the
        // report's ObjectName.
        string path = job.ResolveCloneTablePath();

        CloneTablePreset preset;
        // Only I/O, access, JSON and invalid-operation failures are wrapped into a JobException
        // that carries the path and the message, while any other exception propagates unchanged.
        try
        {
            preset = CloneTablePreset.Load(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            throw new JobException(Localizer.T(Str.Job_ClonePresetUnreadable, path, ex.Message));
        }

        line(Localizer.T(Str.Job_ClonePresetLoaded, path));
        // A null or empty list means the preset passed validation; otherwise every problem is
        // joined with "; " into a single JobException.
        IReadOnlyList<string>? problems = CloneTableRun.Problems(preset);
        if (problems is { Count: > 0 })
            throw new JobException(string.Join("; ", problems));

        // Profiles are fetched once, and both the source and the target are looked up in this same
        // list.
        List<ConnectionProfile> profiles = await _profiles.GetAllAsync(ct);
        ConnectionProfile source = FindProfileOrThrow(profiles, preset.Source.Environment, preset.Source.RawProfile,
            Localizer.T(Str.Job_CompareSource));
        ConnectionProfile target = FindProfileOrThrow(profiles, preset.Target.Environment, preset.Target.RawProfile,
            Localizer.T(Str.Job_CompareTarget));
        (IDatabaseProvider srcProvider, ConnectionProfile srcProfile) =
            (_factory.GetProvider(source.Type), source);
        (IDatabaseProvider dstProvider, ConnectionProfile dstProfile) =
            (_factory.GetProvider(target.Type), target);

        line($"{Localizer.T(Str.Job_CompareSource)}: {source.Name} ({DatabaseTypeInfo.DisplayName(source.Type)})");
        line($"{Localizer.T(Str.Job_CompareTarget)}: {target.Name} ({DatabaseTypeInfo.DisplayName(target.Type)})");

        ClonePlan plan = await CloneTableRun.PlanAsync(
            (srcProvider, srcProfile), (dstProvider, dstProfile), preset.Tables, ct,
            preset.DropExisting, preset.TargetOf);
        // The job aborts before anything is created if a table already exists in the target or is
        // missing in the source; for example, existing tables A and B produce one error listing
        // "A, B".
        if (plan.Existing.Count > 0)
            throw new JobException(Localizer.T(Str.Job_PlanExistingError, string.Join(", ", plan.Existing)));
        if (plan.NotFound.Count > 0)
            throw new JobException(Localizer.T(Str.Job_CloneSourceNotFound, string.Join(", ", plan.NotFound)));

        // The result is a nullable bool, and only an explicit false stops the job, so a null
        // (undetermined) answer lets the clone proceed.
        bool? can = await CloneTableRun.CanCreateAsync((dstProvider, dstProfile), ct);
        if (can == false) throw new JobException(Localizer.T(Str.Job_CloneCannotCreate));

        CloneResult outcome = await CloneTableRun.RunAsync(
            _sync, preset, plan, (srcProvider, srcProfile), (dstProvider, dstProfile), line, ct, true);
        // When a failed run had already created tables, their drop statements are written to the
        // log for manual cleanup; they are printed, not executed.
        if (!outcome.Success)
        {
            line(Localizer.T(Str.Job_CloneFailed, outcome.Error ?? "—"));
            if (outcome.Created.Count > 0)
            {
                line(Localizer.T(Str.Job_CloneOrphansHeader));
                foreach (string stmt in CloneTableRun.DropScript(dstProvider.GetDialect(), outcome.Created))
                    line(stmt);
            }
        }
        // The summary is reused in the report; "—" stands in when the failure has no error text.
        string summary = outcome.Success
            ? Localizer.T(Str.Job_CloneDone, outcome.Created.Count, outcome.Rows.ToString("N0"))
            : Localizer.T(Str.Job_CloneFailed, outcome.Error ?? "—");
        line(summary);

        // The created-tables metric is filled on failure too, so it counts the tables left behind.
        return new JobReport
        {
            Type = JobType.CloneTable,
            Name = job.Nome,
            Source = source.Name,
            Target = target.Name,
            ObjectName = Path.GetFileName(path),
            Success = outcome.Success,
            StartUtc = start,
            EndUtc = DateTime.UtcNow,
            RowsProcessed = outcome.Rows,
            Summary = summary,
            Error = outcome.Success ? null : outcome.Error,
            Metrics = new Dictionary<string, long>
            {
                [Localizer.T(Str.Job_CloneCreated)] = outcome.Created.Count,
            },
        };
    }

    /// <summary>Runs the export once the source, origin and masking scope are
    /// resolved: builds the export operation from the job and reports the result.</summary>
    private async Task<JobReport> ExecuteObfuscatedJobAsync(
        JobDefinition job, ConnectionProfile source, DataOrigin origin,
        IReadOnlyList<string>? obfuscate, IReadOnlyDictionary<string, string>? obfuscateRules,
        DateTime start, Action<string> line, CancellationToken ct)
    {
        // For a query origin, the source table name is the placeholder "(consulta)" and the target
        // object name comes from the output file name without its extension; for example, File
        // "out/vendas.csv" gives "vendas". For a table origin, the origin text is the table name
        // and the object name comes from job.Origem.Object. ApplyWhere is true only when Where
        // contains non-whitespace text.
        var op = new ExportOperation
        {
            SourceProfileId = source.Id,
            SourceTableName = origin.IsQuery ? "(consulta)" : origin.Text,
            SourceKind = ParseSourceKind(job.Origem),
            SourceQuery = origin.IsQuery ? origin.Text : null,
            KeyColumn = job.Origem.Key,
            ApplyWhere = !string.IsNullOrWhiteSpace(job.Origem.Where),
            WhereClause = job.Origem.Where,
            Format = ParseExportFormat(job.Format),
            Columns = job.Colunas,
            NeutralizeFormulas = job.NeutralizarFormulas,
            CsvDelimiter = job.Delimitador,
            EncodingName = job.Codificacao,
            JsonCompact = job.JsonCompacto,
            SqlTerminator = job.TerminadorSql,
            TargetObjectName = origin.IsQuery
                ? Path.GetFileNameWithoutExtension(job.File)
                : job.Origem.Object,
            DestinationPath = job.OutputPath,
            PageSize = job.PageSize,
            ObfuscateColumns = obfuscate,
            ObfuscateRules = obfuscateRules,
            FromCli = true,
        };

        line(Localizer.T(Str.Job_Proceeding));
        line(Localizer.T(Str.Job_ExportRunning, op.Format, op.DestinationPath));

        // Progress<T> raises its callback through the synchronization context captured here, or on
        // the thread pool if there is none, so messages reach `line` asynchronously.
        var progress = new Progress<ExportProgress>(p => line(p.Message));
        ExportResult result = await _export.ExportAsync(op, progress, ct);
        line((result.Success ? Localizer.T(Str.Job_Done) : Localizer.T(Str.Job_Error)) + " · " + result.Message);

        // ObjectName falls back to the source table name when no target object name is set. The
        // size metric uses integer division, so 1536 bytes is reported as 1 KB.
        return new JobReport
        {
            Type = JobType.Export,
            Name = job.Nome,
            Source = job.Origem.DbName,
            ObjectName = op.TargetObjectName ?? op.SourceTableName,
            Success = result.Success,
            StartUtc = start,
            EndUtc = DateTime.UtcNow,
            RowsProcessed = result.RowsWritten,
            Summary = result.Message,
            Error = result.Success ? null : result.Exception?.ToString(),
            OutputPath = result.DestinationPath,
            Metrics = new Dictionary<string, long>
            {
                [Localizer.T(Str.Job_FileSizeKb)] = result.FileSizeBytes / 1024,
            },
        };
    }

    // =========================
    //   comparação
    // =========================
    private async Task<JobReport> ExecuteJobCoreAsync(
        JobDefinition job, DateTime start, Action<string> line, CancellationToken ct)
    {
        // The preset is loaded the same way as in the clone job, with the same set of exceptions
        // wrapped into a JobException that names the path.
        string path = job.ResolveComparePath();

        DataComparePreset preset;
        try
        {
            preset = DataComparePreset.Load(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            throw new JobException(Localizer.T(Str.Job_ComparePresetUnreadable, path, ex.Message));
        }

        List<ConnectionProfile> profiles = await _profiles.GetAllAsync(ct);
        ConnectionProfile srcProfile = FindProfileOrThrow(profiles, preset.Source.Environment, preset.Source.RawProfile,
            Localizer.T(Str.Job_CompareSource));
        ConnectionProfile dstProfile = FindProfileOrThrow(profiles, preset.Target.Environment, preset.Target.RawProfile,
            Localizer.T(Str.Job_CompareTarget));

        line(Localizer.T(Str.Job_ClonePresetLoaded, path));

        // The operation is built from the preset plus the ids of both resolved profiles, and the
        // log lines that follow read their table and key values from this operation.
        CompareOperation op = DataComparePresetRun.BuildOperation(preset, srcProfile.Id, dstProfile.Id, true, null);

        // One line per side: profile, database type, effective table and key.
        line($"{Localizer.T(Str.Job_CompareSource)}: {srcProfile.Name} ({DatabaseTypeInfo.DisplayName(srcProfile.Type)}) · " +
             $"{op.SourceTableName} · {Localizer.T(Str.Job_CompareKeyPrefix)}: {op.KeyColumn}");
        // The target line shows DestTableNameOrDefault and EffectiveDestKey from the built
        // operation rather than raw preset fields.
        line($"{Localizer.T(Str.Job_CompareTarget)}: {dstProfile.Name} ({DatabaseTypeInfo.DisplayName(dstProfile.Type)}) · " +
             $"{op.DestTableNameOrDefault} · {Localizer.T(Str.Job_CompareKeyPrefix)}: {op.EffectiveDestKey}");

        line(Localizer.T(Str.Job_Proceeding));
        var progress = new Progress<CompareProgress>(p => line(p.Message));

        CompareResult result = await _compare.CompareAsync(op, progress, ct);
        line((result.Success ? Localizer.T(Str.Job_Done) : Localizer.T(Str.Job_Error)) + " · " + result.Message);

        // Building the report is delegated to BuildCompareReport, which receives the target table
        // name and the `line` callback along with the result.
        return BuildCompareReport(job, result, srcProfile.Name, dstProfile.Name, op.DestTableNameOrDefault, start, line);
    }
}
