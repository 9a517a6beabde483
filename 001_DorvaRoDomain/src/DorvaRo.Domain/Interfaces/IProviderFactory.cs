/*
 * Resolves an IDatabaseProvider from a DatabaseType or from a whole ConnectionProfile, and lists
 * the types it can serve.
 */
using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Picks the database provider.</summary>
public interface IProviderFactory
{
    IDatabaseProvider GetProvider(DatabaseType type);
    IDatabaseProvider GetProviderFor(ConnectionProfile profile);
    IEnumerable<DatabaseType> GetSupportedTypes();
}
