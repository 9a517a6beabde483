using System.Text.Json;
using DorvaRo.Application.Presets;
using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using static DorvaRo.Localization.Localizer;

namespace DorvaRo.Application.Cli;

public sealed partial class JobRunner
{
    /// <summary>
    /// At most summary.max items are listed, and ", ...)" marks a count above what was listed. For
    /// example, count 12 with max 5 and 12 items prints five names then ", ...)", while count 3
    /// with 3 items closes with ")".
    /// </summary>
    private static void AddSummaryLine(string label, long count, IReadOnlyList<string> items, ref BoundedList summary)
    {
        if (count == 0)
            return;

        summary.list.Add($"{label}: {count.ToString("N0")} ({string.Join(", ", items.Take(summary.max))}"
            + (count > Math.Min(summary.max, items.Count) ? ", ...)" : ")"));
    }

    private async Task<(string Path, ReplicatorPreset Preset, ConnectionProfile Source, ConnectionProfile Destination)>
        PrepareJobContextAsync(JobDefinition job, Action<string> line, CancellationToken ct)
    {
        var path = job.ResolveReplicatorPath();

        ReplicatorPreset preset;
        try
        {
            preset = ReplicatorPreset.Load(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            { throw new JobException(T("jobRunner.patternLoadFailed", path, ex.Message)); }

        var profiles = await _profiles.GetAllAsync(ct);
        var source = FindProfileOrThrow(profiles, preset.Source.Environment, preset.Source.RawProfile, T("source"));
        var destination = FindProfileOrThrow(profiles, preset.Target.Environment, preset.Target.RawProfile, T("destination"));
        line(T("jobRunner.patternLoaded", path));

        preset = await ReplicatorRun.ExpandPatternAsync(_factory.GetProvider(source.Type), source, preset, line, ct);
        var problems = ReplicatorRun.Problems(preset);
        // Each problem becomes its message, prefixed by its table or by the target table when the
        // table is empty, and all are joined with "; ".
        if (problems.Count > 0)
            throw new JobException(string.Join("; ", problems.Select(p => p.Item1 is null
                ? p.Item2
                : $"{(string.IsNullOrEmpty(p.Item1.Table) ? p.Item1.TargetTable : p.Item1.Table)}: {p.Item2}")));
        return (path, preset, source, destination);
    }

    private async Task<(IReadOnlyList<string>? Columns, IReadOnlyDictionary<string, string>? Rules)>
        LoadObfuscationScopeAsync(JobDefinition job, ConnectionProfile source, DataOrigin origin, Action<string> line, CancellationToken ct)
    {
        if (!job.Ofuscar || job.Tipo == JobType.Status)
            return (null, null);

        var columns = await ResolveObfuscationScopeAsync(source, origin, job.Origem.Key, ct);
        var (selected, rules, unknown) = ObfuscationField.Resolve(columns, job.OfuscarCampos);
        rules = DecryptObfuscationRules(rules, job.OfuscarSegredoProtegido);

        line(T("jobRunner.obfuscationColumns", selected.Count));
        if (job.OfuscarCampos is { Count: > 0 })
            line(T("jobRunner.obfuscationRules", rules.Count, columns.Count - selected.Count));
        if (unknown.Count > 0)
            line(T("jobRunner.obfuscationUnknownColumns", string.Join(", ", unknown)));

        return (selected, rules);
    }

    private sealed class ActionProgress<TProgress>(Action<TProgress> handler) : IProgress<TProgress>
    {
        /// <summary>
        /// Calls the handler directly on the reporting thread, with no synchronization context
        /// involved.
        /// </summary>
        public void Report(TProgress value) => handler(value);
    }
}
