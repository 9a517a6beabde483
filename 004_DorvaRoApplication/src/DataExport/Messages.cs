namespace DataExport;

/// <summary>
/// The fixed pieces of the generated C# sources: the comment prefix of the explanatory header and the
/// names of the mapper's extension methods.
/// </summary>
internal static class Messages
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["CSHARP_GENERATE_BY"] = "//",
        ["CSHARP_MAPPER_TO_DTO"] = "ToDto",
        ["CSHARP_MAPPER_TO_ENTITY"] = "ToEntity",
    };

    public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
