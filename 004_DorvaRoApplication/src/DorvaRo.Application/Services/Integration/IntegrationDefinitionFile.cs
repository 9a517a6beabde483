using System.Text.Json;
using DorvaRo.Application.Presets;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services.Integration;

/// <summary>An integration definition on disk (JSON), read and written like the sync presets: camelCase
/// names, read in any case.</summary>
public static class IntegrationDefinitionFile
{
    public static IntegrationDefinition Load(string path) =>
        JsonSerializer.Deserialize<IntegrationDefinition>(File.ReadAllText(path), SyncPreset.Options)
        ?? throw new InvalidOperationException(DorvaRo.Localization.Localizer.T("Job.NotAnIntegration", path));

    public static void Save(string path, IntegrationDefinition definition) =>
        File.WriteAllText(path, JsonSerializer.Serialize(definition, SyncPreset.Options));
}
