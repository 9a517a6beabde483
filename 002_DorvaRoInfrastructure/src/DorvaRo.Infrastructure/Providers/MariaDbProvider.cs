using DorvaRo.Domain.Entities;
using DorvaRo.Infrastructure.Dialects;

namespace DorvaRo.Infrastructure.Providers;

/// <summary>MariaDB: the MySQL provider and client, with MariaDB's dialect.</summary>
public sealed class MariaDbProvider() : MySqlProvider(DatabaseType.MariaDb, new MariaDbDialect());
