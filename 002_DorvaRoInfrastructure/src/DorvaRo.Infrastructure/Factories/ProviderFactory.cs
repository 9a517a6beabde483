/*
 * Maps each supported DatabaseType to a delegate that builds its database provider, so every
 * lookup creates a new provider instance. GetProvider throws for an unmapped type, while
 * GetProviderFor returns null. GetSupportedTypes exposes exactly the mapped types.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.NoSql;
using DorvaRo.Infrastructure.Providers;
using DorvaRo.Localization;
using Sql;

namespace DorvaRo.Infrastructure.Factories;

public sealed class ProviderFactory : IProviderFactory
{
    /// <summary>
    /// Fifteen types are mapped. A DatabaseType value missing here is rejected by GetProvider,
    /// yields null from GetProviderFor and is absent from GetSupportedTypes.
    /// </summary>
    private readonly Dictionary<DatabaseType, Func<IDatabaseProvider>> _providers = new()
    {
        [DatabaseType.SqlServer] = () => new SqlServerProvider(),
        [DatabaseType.PostgreSql] = () => new PostgreSqlProvider(),
        [DatabaseType.TimescaleDb] = () => new TimescaleDbProvider(),
        [DatabaseType.MySql] = () => new MySqlProvider(),
        [DatabaseType.MariaDb] = () => new MariaDbProvider(),
        [DatabaseType.Sqlite] = () => new SqliteProvider(),
        [DatabaseType.OracleDatabase] = () => new OracleProvider(),
        [DatabaseType.Firebird] = () => new FirebirdProvider(),
        [DatabaseType.Iris] = () => new IrisProvider(),
        [DatabaseType.Cache] = () => new CacheProvider(),
        [DatabaseType.MongoDb] = () => new MongoProvider(),
        [DatabaseType.Cassandra] = () => new CassandraProvider(),
        [DatabaseType.Elasticsearch] = () => new ElasticsearchProvider(),
        [DatabaseType.Couchbase] = () => new CouchbaseProvider(),
        [DatabaseType.Redis] = () => new RedisProvider()
    };

    public IDatabaseProvider GetProvider(DatabaseType type)
    {
        // The delegate runs on each call, so two calls for the same type return two separate
        // instances.
        if (_providers.TryGetValue(type, out var factory))
            return factory();

        // The message wraps the type's display name between two table strings.
        throw new NotSupportedException(StringTable.Text308() + DatabaseTypeInfo.DisplayName(type) + StringTable.Text309());
    }

    public IDatabaseProvider? GetProviderFor(ConnectionProfile profile)
    {
        // Same lookup as GetProvider but keyed on the profile's Type, and an unmapped type gives
        // null instead of an exception.
        return _providers.TryGetValue(profile.Type, out var factory) ? factory() : null;
    }

    /// <summary>
    /// Returns the dictionary's live key collection rather than a copy.
    /// </summary>
    public IEnumerable<DatabaseType> GetSupportedTypes() => _providers.Keys;
}
