using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Dialects;

namespace DorvaRo.Infrastructure.Providers;

/// <summary>SQLite provider via Microsoft.Data.Sqlite.
/// Applies performance PRAGMAs on each new connection.</summary>
public sealed class SqliteProvider : DatabaseProviderBase
{
    // PRAGMA values applied on each new connection.
    internal const int CacheSizeKiB = 131_072;

    private readonly ISqlDialect _dialect = new SqliteDialect();

    public override DatabaseType SupportedType => DatabaseType.Sqlite;

    public override ISqlDialect GetDialect() => _dialect;

    protected override bool IsUniqueViolation(Exception ex)
        => ex is SqliteException se
           && se.SqliteExtendedErrorCode is 1555 or 2067; // SQLITE_CONSTRAINT_PRIMARYKEY / UNIQUE

    public override string BuildConnectionString(ConnectionProfile profile)
    {
        if (profile.UsesRaw)
            return AppendToCs(profile.RawConnectionString.Trim(), profile.ExtraParams);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = string.IsNullOrWhiteSpace(profile.DatabaseName) ? ":memory:" : profile.DatabaseName,
            Pooling    = true,
        };
        if (!string.IsNullOrEmpty(profile.Password))
            builder.Password = profile.Password;

        return AppendToCs(builder.ConnectionString, profile.ExtraParams);
    }

    public override DbConnection CreateConnection(ConnectionProfile profile)
    {
        var conn = new SqliteConnection(BuildConnectionString(profile));

        // Apply PRAGMAs once per opened connection (needed because connection pooling
        // does not guarantee reconnect equivalence for PRAGMA settings).
        conn.StateChange += (sender, args) =>
        {
            if (args.CurrentState != ConnectionState.Open) return;
            if (sender is not SqliteConnection c) return;
            using var cmd = c.CreateCommand();
            // A negative cache_size is read by SQLite as KiB rather than pages, so -131072 asks
            // for 128 MiB per connection.
            cmd.CommandText = $"PRAGMA cache_size = -{CacheSizeKiB};";
            cmd.ExecuteNonQuery();
        };

        return conn;
    }

    // SQLite has no native DateTime / Guid storage — map both to ISO strings
    // so that ORDER BY, BETWEEN and cursor pagination behave predictably.
    protected override object? CoerceValue(object? value) => value switch
    {
        Guid g           => g.ToString(),
        DateTime dt      => dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
        _                => base.CoerceValue(value),
    };
}
