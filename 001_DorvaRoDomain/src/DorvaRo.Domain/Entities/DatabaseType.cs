/*
 * Lists the database engines; the attribute makes System.Text.Json write and read each value by
 * name, not number.
 */
using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

[JsonConverter(typeof(JsonStringEnumConverter<DatabaseType>))]
public enum DatabaseType
{
    SqlServer,
    PostgreSql,
    MySql,
    Iris,
    Cache,
    OracleDatabase,
    MariaDb,
    Sqlite,
    Firebird,
    MongoDb,
    Cassandra,
    Couchbase,
    Elasticsearch,
    Redis,
    TimescaleDb
}
