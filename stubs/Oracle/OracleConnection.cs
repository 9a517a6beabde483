// Stand-in for Oracle's managed ADO.NET client (namespace Oracle.ManagedDataAccess.Client), which no
// package registry serves for .NET Framework 4.8. Written from DorvaRo's calls (OracleProvider.cs and
// the generic ADO.NET code in DatabaseProviderBase); no Oracle server runs here and this code speaks
// no Oracle protocol: OracleConnection.Open always fails with OracleException.

using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Oracle.ManagedDataAccess.Client;

public sealed class OracleConnection : DbConnection
{
    private string _connectionString = "";

    public OracleConnection() { }

    public OracleConnection(string connectionString) => ConnectionString = connectionString;

    public override string ConnectionString
    {
        get => _connectionString;
        set => _connectionString = value ?? "";
    }

    public override string Database => "";

    public override string DataSource
    {
        get
        {
            try { return new OracleConnectionStringBuilder { ConnectionString = _connectionString }.DataSource; }
            catch (ArgumentException) { return ""; }
        }
    }

    public override string ServerVersion => throw NotOpen();

    /// <summary>Always Closed: the connection never opens.</summary>
    public override ConnectionState State => ConnectionState.Closed;

    /// <summary>Always fails (DbConnection.OpenAsync turns this into a faulted task).</summary>
    public override void Open() => throw new OracleException(0,
        "Cannot connect to Oracle at '" + DataSource + "': no Oracle server is reachable from this build of DorvaRo. " +
        "Oracle's managed client for .NET Framework 4.8 (Oracle.ManagedDataAccess) is not available here, " +
        "so this build carries a stand-in that cannot connect.");

    public override void Close() { }

    public override void ChangeDatabase(string databaseName) => throw NotOpen();

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw NotOpen();

    protected override DbCommand CreateDbCommand() => new OracleCommand { Connection = this };

    internal static InvalidOperationException NotOpen() =>
        new("The Oracle connection is not open (no Oracle server is reachable from this build).");
}

/// <summary>Builds an Oracle connection string from the settings DorvaRo sets.</summary>
public sealed class OracleConnectionStringBuilder : DbConnectionStringBuilder
{
    public string DataSource
    {
        get => Get("Data Source");
        set => this["Data Source"] = value;
    }

    public string UserID
    {
        get => Get("User Id");
        set => this["User Id"] = value;
    }

    public string Password
    {
        get => Get("Password");
        set => this["Password"] = value;
    }

    /// <summary>Seconds to wait for a connection; 15 when the key is absent.</summary>
    public int ConnectionTimeout
    {
        get => TryGetValue("Connection Timeout", out var v) ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : 15;
        set => this["Connection Timeout"] = value;
    }

    private string Get(string key) => TryGetValue(key, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "";
}

/// <summary>Raised by the client for Oracle errors; <see cref="Number"/> is the ORA- error number (0 when no server answered).</summary>
public sealed class OracleException : DbException
{
    internal OracleException(int number, string message) : base(message) => Number = number;

    public int Number { get; }
}
