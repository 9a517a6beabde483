// Restores a small holder of constants that the program uses but that was lost, from its call sites.
// Its namespace is the one the integration panel imports for it.

namespace DorvaRo.Domain.Defaults;

/// <summary>Setting keys of the database destinations (procedure and function), as the destinations of
/// DorvaRo.Application store them.</summary>
internal static class IntegrationDefaults
{
    /// <summary>The connection profile picked for the destination.</summary>
    public const string ProfileKey = "profile";

    /// <summary>Appended to a profile key: the environment of the picked profile, stored beside it.</summary>
    public const string ScopeSuffix = "Environment";

    /// <summary>The routine (procedure or function) to call.</summary>
    public const string OperationKey = "routine";

    /// <summary>The routine kind (auto, procedure, function).</summary>
    public const string FunctionKindKey = "routineKind";
}
