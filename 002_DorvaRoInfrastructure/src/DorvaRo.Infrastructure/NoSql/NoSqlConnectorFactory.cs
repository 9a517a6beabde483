using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Infrastructure.NoSql;

/// <summary>The document-store connectors, by engine, as the program registers them.</summary>
public sealed class NoSqlConnectorFactory : INoSqlConnectorFactory
{
    private readonly Dictionary<DatabaseType, Func<INoSqlConnector>> _connectors = new()
    {
        [DatabaseType.MongoDb] = () => new MongoConnector(),
        [DatabaseType.Redis] = () => new RedisConnector(),
        [DatabaseType.Cassandra] = () => new CassandraConnector(),
        [DatabaseType.Elasticsearch] = () => new ElasticsearchConnector(),
        [DatabaseType.Couchbase] = () => new CouchbaseConnector()
    };

    public bool Supports(DatabaseType type) => _connectors.ContainsKey(type);

    public INoSqlConnector Get(DatabaseType type) => _connectors.TryGetValue(type, out var create)
        ? create()
        : throw new NotSupportedException($"{type.DisplayName()} is not a document store.");
}
