using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.Dialects;

/// <summary>
/// MariaDB dialect. Identical to MySQL except for the table-listing query.
/// </summary>
public sealed class MariaDbDialect : MySqlDialect
{
    /// <summary>
    /// Everything apart from TargetType and table listing comes from MySqlDialect.
    /// </summary>
    public override DatabaseType TargetType => DatabaseType.MariaDb;

    // DATABASE() identifies the connected database.
    public override string BuildGetTables() =>
        "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM information_schema.tables WHERE TABLE_SCHEMA = DATABASE()";
}
