using System.Text.Json;
using DorvaRo.Application.Config;
using DorvaRo.Application.Presets;

namespace DorvaRo.Application.Cli;

/// <summary>A reference benchmark saved as a file, to run from the command line: the two tables, the
/// modes measured and how many target keys are removed first.</summary>
public sealed class ReferenceBenchmarkConfig
{
    public SourceEndpointConfig Source { get; set; } = new();
    public TargetEndpointConfig Target { get; set; } = new();
    public int PageSize { get; set; } = 20_000;
    /// <summary>Sync mode names; empty measures every mode.</summary>
    public List<string> Modes { get; set; } = [];
    public int MissingPercent { get; set; } = 10;
    /// <summary>The benchmark deletes and rewrites the target table's rows; it runs only when this is set.</summary>
    public bool AllowTargetDelete { get; set; }

    public static ReferenceBenchmarkConfig Load(string path) =>
        JsonSerializer.Deserialize<ReferenceBenchmarkConfig>(File.ReadAllText(path), SyncPreset.Options)
        ?? throw new InvalidOperationException(DorvaRo.Localization.Localizer.T("Job.NotABenchmark", path));

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, SyncPreset.Options));

    /// <summary>A config to fill in.</summary>
    public static string Template() => JsonSerializer.Serialize(new ReferenceBenchmarkConfig
    {
        Source = new SourceEndpointConfig { SourceProfile = "SOURCE_CONNECTION", Object = "table", Key = "id" },
        Target = new TargetEndpointConfig { TargetProfile = "TARGET_CONNECTION", Object = "table_copy" },
        Modes = DorvaRo.Application.Services.ReferenceBenchmark.ComboOrder.Select(m => m.ToString()).ToList(),
    }, SyncPreset.Options);
}
