using System.Text.Json;
using System.Text.Json.Serialization;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Presets;

/// <summary>A saved postback options set on disk, next to the DataSync presets — created and
/// read only by the CLI's 'postback' command, so the parameter doesn't have to be spelled out
/// over and over.</summary>
public static class PostbackFile
{
    /// <summary>The extension a postback file is saved as.</summary>
    public const string Extension = ".postback.json";

    /// <summary>Reuses the DataSync preset's options, with enums read and written as
    /// case-insensitive camelCase names.</summary>
    private static readonly JsonSerializerOptions Options = new(SyncPreset.Options)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// A file holding only null throws with the path rather than handing back null options.
    /// </summary>
    public static PostbackOptions Load(string path) =>
        JsonSerializer.Deserialize<PostbackOptions>(File.ReadAllText(path), Options)
        ?? throw new InvalidOperationException("Nem beolvasható postback-fájl: " + path);

    /// <summary>
    /// Writes to the path exactly as given and overwrites it. Extension is not appended here.
    /// </summary>
    public static void Save(string path, PostbackOptions options) =>
        File.WriteAllText(path, JsonSerializer.Serialize(options, Options));
}
