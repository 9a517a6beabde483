using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>
/// CRUD persistence for <see cref="ConnectionProfile" />.
/// <para>
/// Lives in Domain so Application can depend on it without touching Infrastructure.
/// The JSON-backed implementation (<c>JsonProfileRepository</c>)
/// lives in Infrastructure.
/// </para>
/// </summary>
public interface IProfileRepository
{
    /// <summary>
    /// Number of persisted profiles whose password blob failed to unprotect at
    /// load — a wrong/changed loader master key. <c>0</c> for implementations
    /// with no secret material (the default; override where unreadability can occur).
    /// </summary>
    int UnreadableSecretCount => 0;

    /// <summary>
    /// Returns all stored connection profiles, ordered by display name (case-insensitive).
    /// Returns an empty list if the store does not yet exist (not an error).
    /// </summary>
    Task<List<ConnectionProfile>> GetAllAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the profile with the given id, or null if not found.
    /// </summary>
    Task<ConnectionProfile?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Inserts a new profile or — when a profile with the same <see cref="ConnectionProfile.Id" /> already exists
    /// — updates it in place. Persists the store atomically (temp file + rename).
    /// </summary>
    Task SaveAsync(ConnectionProfile profile, CancellationToken ct = default);

    /// <summary>
    /// Removes the profile with the given id. No-op if the profile is not found (idempotent delete).
    /// Persists the store atomically on success.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
