using System.Data.Common;
using System.Data.SqlClient;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Dialects;

namespace DorvaRo.Infrastructure.Providers;

/// <summary>SQL Server provider over the .NET Framework's own SqlClient.</summary>
public sealed class SqlServerProvider : DatabaseProviderBase
{
    private readonly ISqlDialect _dialect = new SqlServerDialect();

    public override DatabaseType SupportedType => DatabaseType.SqlServer;

    public override ISqlDialect GetDialect() => _dialect;

    // 2627: PRIMARY KEY / UNIQUE constraint; 2601: unique index.
    protected override bool IsUniqueViolation(Exception ex) => ex is SqlException { Number: 2627 or 2601 };

    public override string BuildConnectionString(ConnectionProfile profile)
    {
        if (profile.UsesRaw)
            return AppendToCs(profile.RawConnectionString.Trim(), profile.ExtraParams);

        var port = profile.Port > 0 ? profile.Port : DatabaseTypeInfo.DefaultPort(profile.Type);
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"{profile.Host},{port}",
            InitialCatalog = profile.DatabaseName,
            UserID = profile.Username,
            Password = profile.Password ?? string.Empty,
            ConnectTimeout = 15,
        };
        return AppendToCs(builder.ConnectionString, profile.ExtraParams);
    }

    public override DbConnection CreateConnection(ConnectionProfile profile) => new SqlConnection(BuildConnectionString(profile));
}
