/*
 * Maps each DatabaseType to display text and a default network port, sorts engines into relational
 * and NoSql groups, and turns user text into an engine. The two group tests are disjoint and
 * together cover every declared member, so IsConnectable and IsSyncTarget, which both OR them, are
 * true for each defined value and false only for an undefined cast. Parse tries enum names first,
 * then alias matching on a trimmed, upper-cased key. Adding an engine means touching each switch
 * and pattern here, since unlisted values fall to empty text, port 0 or false.
 */
namespace DorvaRo.Domain.Entities;

/// <summary>
/// Display / port / category helpers for <see cref="DatabaseType"/>.
/// </summary>
public static class DatabaseTypeInfo
{
    /// <summary>
    /// Undefined values, such as a cast integer, fall to the discard arm and give empty text rather
    /// than throwing.
    /// </summary>
    public static string DisplayName(this DatabaseType type) => type switch
    {
        DatabaseType.SqlServer => "SQL Server",
        DatabaseType.PostgreSql => "PostgreSQL",
        DatabaseType.MySql => "MySQL",
        DatabaseType.Iris => "Iris",
        DatabaseType.Cache => "Cache",
        DatabaseType.OracleDatabase => "Oracle",
        DatabaseType.MariaDb => "MariaDb",
        DatabaseType.Sqlite => "Sqlite",
        DatabaseType.Firebird => "Firebird",
        DatabaseType.MongoDb => "MongoDB",
        DatabaseType.Cassandra => "Cassandra",
        DatabaseType.Couchbase => "Couchbase",
        DatabaseType.Elasticsearch => "Elasticsearch",
        DatabaseType.Redis => "Redis",
        DatabaseType.TimescaleDb => "TimescaleDB",
        _ => string.Empty,
    };

    /// <summary>
    /// Ports are not unique per engine: MySql and MariaDb share 3306, Iris and Cache share 1972,
    /// and PostgreSql and TimescaleDb share 5432, so a port cannot identify the engine. 0 marks
    /// both Sqlite and any undefined value.
    /// </summary>
    public static int DefaultPort(this DatabaseType type) => type switch
    {
        DatabaseType.SqlServer => 1433,
        DatabaseType.PostgreSql => 5432,
        DatabaseType.MySql => 3306,
        DatabaseType.Iris => 1972,
        DatabaseType.Cache => 1972,
        DatabaseType.OracleDatabase => 1521,
        DatabaseType.MariaDb => 3306,
        DatabaseType.Sqlite => 0, // file-based — no network port
        DatabaseType.Firebird => 3050,
        DatabaseType.MongoDb => 27017,
        DatabaseType.Cassandra => 9042,
        DatabaseType.Couchbase => 8091,
        DatabaseType.Elasticsearch => 9200,
        DatabaseType.Redis => 6379,
        DatabaseType.TimescaleDb => 5432, // PostgreSQL-compatible
        _ => 0,
    };

    /// <summary>
    /// True for the relational engines.
    /// </summary>
    public static bool IsSupported(this DatabaseType type)
    {
        return type is DatabaseType.SqlServer or DatabaseType.PostgreSql
                         or DatabaseType.MySql or DatabaseType.Iris or DatabaseType.Cache or DatabaseType.OracleDatabase
                         or DatabaseType.MariaDb or DatabaseType.Sqlite or DatabaseType.Firebird
                         or DatabaseType.TimescaleDb;
    }

    /// <summary>True for document / wide-column / key-value engines.</summary>
    public static bool IsNoSql(this DatabaseType type)
    {
        return type is DatabaseType.MongoDb or DatabaseType.Cassandra
                         or DatabaseType.Couchbase or DatabaseType.Elasticsearch or DatabaseType.Redis;
    }

    /// <summary>True for engines that can be connected to:
    /// every <see cref="IsSupported"/> engine plus every <see cref="IsNoSql"/> engine.</summary>
    public static bool IsConnectable(this DatabaseType type)
    {
        return type.IsSupported() || type.IsNoSql();
    }

    /// <summary>Engines to which a Schema-Sync operation can target —
    /// same boundary as <see cref="IsConnectable"/>.</summary>
    public static bool IsSyncTarget(this DatabaseType type)
    {
        return type.IsSupported() || type.IsNoSql();
    }

    /// <summary>Parse an engine name, accepting either the enum name (case-insensitive)
    /// or one of the known alias names (case-insensitive).</summary>
    public static DatabaseType Parse(string? value)
    {
        // Null, empty or whitespace-only input is rejected before any parsing, so the Trim call
        // below never sees null.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(fy.gk.CL(), nameof(value));
        }

        // Enum names win over aliases, and Enum.TryParse also accepts numeric text, so "3" yields
        // Iris.
        if (Enum.TryParse<DatabaseType>(value, ignoreCase: true, out var direct))
        {
            return direct;
        }

        // Aliases are compared after trimming and invariant upper-casing with ordinal ==, so the
        // match ignores case and surrounding spaces.
        var key = value.Trim().ToUpperInvariant();
        // Arms are tried top to bottom and the first whose listed values include the key wins; a
        // key matching none throws ArgumentException built around the original, untrimmed value.
        return key switch
        {
            _ when key == fy.gk.Cl() || key == fy.gk.Cn() || key == fy.gk.Cq() => DatabaseType.SqlServer,
            _ when key == fy.gk.Ct() || key == fy.gk.CR() || key == fy.gk.Cr() => DatabaseType.PostgreSql,
            _ when key == fy.gk.CO() => DatabaseType.MySql,
            _ when key == fy.gk.CU() => DatabaseType.Iris,
            _ when key == fy.gk.Co() || key == fy.gk.CP() => DatabaseType.Cache,
            _ when key == fy.gk.Cu() || key == fy.gk.Cv() || key == fy.gk.CW() => DatabaseType.OracleDatabase,
            _ when key == fy.gk.CS() || key == fy.gk.Cw() => DatabaseType.MariaDb,
            _ when key == fy.gk.CV() || key == fy.gk.CX() => DatabaseType.Sqlite,
            _ when key == fy.gk.Cs() || key == fy.gk.Cy() => DatabaseType.Firebird,
            _ when key == fy.gk.Cp() || key == fy.gk.Cx() => DatabaseType.MongoDb,
            _ when key == fy.gk.CM() || key == fy.gk.CT() => DatabaseType.Cassandra,
            _ when key == fy.gk.Cm() => DatabaseType.Couchbase,
            _ when key == fy.gk.CY() || key == fy.gk.CZ() => DatabaseType.Elasticsearch,
            _ when key == fy.gk.CQ() => DatabaseType.Redis,
            _ when key == fy.gk.CN() || key == fy.gk.Cz() => DatabaseType.TimescaleDb,
            _ => throw new ArgumentException(fy.gk.cA() + value + fy.gk.ca(), nameof(value)),
        };
    }

}
