namespace DorvaRo.Application.Services.Integration;

/// <summary>Setting keys of the file destination, as stored in the destination's settings bag.</summary>
internal static class IntegrationConfigKeys
{
    public const string Path = "path";
    public const string Format = "format";
    public const string FileMode = "mode";
    public const string Delimiter = "delimiter";
    public const string Neutralize = "neutralize";
}
