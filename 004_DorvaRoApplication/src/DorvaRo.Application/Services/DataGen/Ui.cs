namespace DorvaRo.Application.Services.DataGen;

/// <summary>Labels the data generator gives the things it creates.</summary>
internal static class Ui
{
    /// <summary>Environment label of the connection to a generated SQLite file.</summary>
    public const string GeneratedGroup = "Generated";
}
