using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Cli;

/// <summary>Runs a <see cref="ReferenceBenchmarkConfig"/> headless: resolves its two connections and hands
/// the request to the reference benchmark.</summary>
public sealed class ReferenceBenchmarkJob(IReferenceBenchmark benchmark, IProfileRepository profiles)
{
    public async Task<ReferenceBenchmarkResult> RunAsync(ReferenceBenchmarkConfig config, IProgress<string>? log, CancellationToken ct)
    {
        var all = await profiles.GetAllAsync(ct).ConfigureAwait(false);
        var source = JobRunner.FindProfileOrThrow(all, config.Source.Environment ?? "", config.Source.RawProfile, Localizer.T("source"));
        var target = JobRunner.FindProfileOrThrow(all, config.Target.Environment ?? "", config.Target.RawProfile, Localizer.T("destination"));
        var table = config.Source.Object?.Trim();
        if (string.IsNullOrEmpty(table)) throw new JobException("\"source.object\": " + Localizer.T("Job.Validate.Missing", "benchmark"));
        var key = (config.Source.Key ?? config.Target.Key)?.Trim();
        if (string.IsNullOrEmpty(key)) throw new JobException("\"source.key\": " + Localizer.T("Job.Validate.Missing", "benchmark"));

        var modes = new List<SyncMode>();
        foreach (var name in config.Modes ?? [])
            modes.Add(Enum.TryParse<SyncMode>(name.Trim(), true, out var m)
                ? m
                : throw new JobException(Localizer.T("Job.Validate.UnknownMode", name, string.Join(", ", JobDefinition.SyncModeNames))));

        return await benchmark.RunAsync(new ReferenceBenchmarkRequest
        {
            SourceProfileId = source.Id,
            TargetProfileId = target.Id,
            SourceTable = table!,
            TargetTable = string.IsNullOrWhiteSpace(config.Target.Object) ? table! : config.Target.Object!.Trim(),
            KeyColumn = key!,
            PageSize = config.PageSize,
            Modes = modes.Count > 0 ? modes : ReferenceBenchmark.ComboOrder,
            MissingPercent = config.MissingPercent,
            AllowTargetDelete = config.AllowTargetDelete,
        }, log, ct).ConfigureAwait(false);
    }
}
