using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Picks the NoSQL engine for a profile out of a set: MongoDB, Cassandra, Couchbase,
/// Elasticsearch or Redis.</summary>
public interface INoSqlConnectorFactory
{
    /// <summary>
    /// Lets callers test a database type before asking Get for its connector.
    /// </summary>
    bool Supports(DatabaseType type);
    INoSqlConnector Get(DatabaseType type);
}
