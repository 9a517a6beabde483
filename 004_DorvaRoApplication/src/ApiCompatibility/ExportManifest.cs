using DorvaRo.Domain.Entities;
using Resources;

namespace ApiCompatibility;

/// <summary>
/// The connection and source an export was produced from, with the time the
/// record was created.
/// </summary>
internal sealed record ExportManifest(
    string SourceProfile,
    string SourceEnvironment,
    DatabaseType SourceDatabaseType,
    string SourceOrigin,
    DateTimeOffset GeneratedAt)
{
    /// <summary>
    /// Query origins are stored as a localized label, not the query text.
    /// </summary>
    public static ExportManifest Create(ConnectionProfile profile, ExportOperation operation)
    {
        // Stamped with local time and its offset, so it follows the machine's time zone.
        return new ExportManifest(
            profile.Name,
            profile.Environment,
            profile.Type,
            operation.SourceOrigin.IsQuery ? LocalizedStrings.QueryOriginLabel() : operation.SourceOrigin.Text,
            DateTimeOffset.Now);
    }
}
