namespace DorvaRo.Domain.Entities;

/// <summary>
/// One published release, as the version endpoint reports it.
/// </summary>
/// <param name="Version">The release version.</param>
/// <param name="ReleasedUtc">
/// The UTC publication time, or <c>null</c> when it is not known.
/// </param>
/// <param name="Mandatory">Whether the release is mandatory.</param>
/// <param name="Description">
/// A short note, possibly empty.
/// </param>
public sealed record ReleaseHistoryEntry(
    string                  Version,
    DateTimeOffset?         ReleasedUtc,
    bool                    Mandatory,
    string                  Description);
