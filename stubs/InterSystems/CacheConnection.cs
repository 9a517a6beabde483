// Stand-in for the InterSystems ADO.NET client for IRIS and Cache (namespace InterSystems.Data.CacheClient),
// which no package registry serves for .NET Framework 4.8. Written from DorvaRo's calls (CacheProvider.cs
// and the generic ADO.NET code in DatabaseProviderBase); no IRIS or Cache server runs here and this code
// speaks no InterSystems protocol: CacheConnection.Open always fails with CacheException.

using System.Data;
using System.Data.Common;
using System.Globalization;

namespace InterSystems.Data.CacheClient;

/// <summary>Takes DorvaRo's connection string: Server=...;Port=...;Namespace=...;User ID=...;Password=...</summary>
public sealed class CacheConnection : DbConnection
{
    private string _connectionString = "";

    public CacheConnection() { }

    public CacheConnection(string connectionString) => ConnectionString = connectionString;

    public override string ConnectionString
    {
        get => _connectionString;
        set => _connectionString = value ?? "";
    }

    /// <summary>The Namespace of the connection string.</summary>
    public override string Database => Setting("Namespace");

    /// <summary>Server:Port of the connection string.</summary>
    public override string DataSource =>
        Setting("Port") is { Length: > 0 } port ? Setting("Server") + ":" + port : Setting("Server");

    public override string ServerVersion => throw NotOpen();

    /// <summary>Always Closed: the connection never opens.</summary>
    public override ConnectionState State => ConnectionState.Closed;

    /// <summary>Always fails (DbConnection.OpenAsync turns this into a faulted task).</summary>
    public override void Open() => throw new CacheException(
        "Cannot connect to InterSystems IRIS/Cache at '" + DataSource + "' (namespace '" + Database + "'): " +
        "no InterSystems server is reachable from this build of DorvaRo. The InterSystems client for " +
        ".NET Framework 4.8 (InterSystems.Data.CacheClient) is not available here, so this build carries " +
        "a stand-in that cannot connect.");

    public override void Close() { }

    public override void ChangeDatabase(string databaseName) => throw NotOpen();

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw NotOpen();

    protected override DbCommand CreateDbCommand() => new CacheCommand { Connection = this };

    internal static InvalidOperationException NotOpen() =>
        new("The InterSystems connection is not open (no IRIS or Cache server is reachable from this build).");

    private string Setting(string key)
    {
        try
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = _connectionString };
            return builder.TryGetValue(key, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "";
        }
        catch (ArgumentException)
        {
            return "";
        }
    }
}

/// <summary>Raised by the client for IRIS/Cache errors, and when no server can be reached.</summary>
public sealed class CacheException : DbException
{
    internal CacheException(string message) : base(message) { }
}
