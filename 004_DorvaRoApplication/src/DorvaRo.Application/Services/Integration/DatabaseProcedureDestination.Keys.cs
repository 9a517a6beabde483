namespace DorvaRo.Application.Services.Integration;

public sealed partial class DatabaseProcedureDestination
{
    /// <summary>Setting key of the routine name.</summary>
    public const string FieldName = "routine";

    /// <summary>Setting key of the routine kind, and its choices.</summary>
    public const string FieldKindName = "routineKind";
    public const string FieldKindAuto = "auto";
    public const string FieldKindProcedure = "procedure";
}

/// <summary>The connection-profile setting of the database destinations.</summary>
internal static class ConnectionProfileHostId
{
    /// <summary>Same key the destination factory resolves the profile from.</summary>
    public const string FieldName = WellKnown.Keys.ConnectionProfileId;
}
