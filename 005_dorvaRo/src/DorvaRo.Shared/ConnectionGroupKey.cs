// Restores a small holder of constants that the program uses but that was lost, from its call sites.
// Its namespace is the one the main window imports for it.

namespace DorvaRo.Shared;

/// <summary>Names of the environment group nodes of the connection tree.</summary>
internal static class ConnectionGroupKey
{
    /// <summary>Joins the levels of a group's name, the same separator as <see cref="DorvaRo.Domain.Entities.EnvironmentPath"/>.</summary>
    public const string Separator = "/";
}
