using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

public interface IProfileService
{
    /// <summary>
    /// A null result means no profile has that id.
    /// </summary>
    Task<ConnectionProfile?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<List<ConnectionProfile>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Callers should continue with the returned profile rather than the argument.
    /// </summary>
    Task<ConnectionProfile> SaveAsync(ConnectionProfile profile, CancellationToken ct = default);
    Task<bool> DeleteAsync(Guid id, CancellationToken ct = default);
    Task<ConnectionTestResult> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default);
    /// <summary>Number of stored profiles whose encrypted passwords could not be
    /// read. Default 0 keeps implementers that don't track it unchanged.</summary>
    int UnreadableSecretCount => 0;
}
