// Stand-in for Oracle's managed ADO.NET client (namespace Oracle.ManagedDataAccess.Client), which no
// package registry serves for .NET Framework 4.8. Written from DorvaRo's calls (OracleProvider.cs and
// the generic ADO.NET code in DatabaseProviderBase); no Oracle server runs here and this code speaks
// no Oracle protocol: OracleConnection.Open always fails with OracleException.

using System.Data;
using System.Data.Common;
using DorvaRo.Stubs;

namespace Oracle.ManagedDataAccess.Client;

/// <summary>A command on an OracleConnection; it can be built, but running it needs an open connection, which never exists here.</summary>
public sealed class OracleCommand : DbCommand
{
    private readonly OracleParameterCollection _parameters = new();

    /// <summary>Bind parameters by name instead of by position.</summary>
    public bool BindByName { get; set; }

    /// <summary>Number of rows bound at once when each parameter holds an array of values (array bind).</summary>
    public int ArrayBindCount { get; set; }

    public override string CommandText { get; set; } = "";
    public override int CommandTimeout { get; set; }
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    protected override DbConnection? DbConnection { get; set; }
    protected override DbParameterCollection DbParameterCollection => _parameters;
    protected override DbTransaction? DbTransaction { get; set; }

    public new OracleParameter CreateParameter() => new();

    protected override DbParameter CreateDbParameter() => CreateParameter();

    public override void Cancel() { }

    public override void Prepare() => throw OracleConnection.NotOpen();

    public override int ExecuteNonQuery() => throw OracleConnection.NotOpen();

    public override object? ExecuteScalar() => throw OracleConnection.NotOpen();

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => throw OracleConnection.NotOpen();
}

public sealed class OracleParameter : StubParameter
{
    /// <summary>Oracle's own type for the value; DorvaRo sets it before the value for array binds.</summary>
    public OracleDbType OracleDbType { get; set; } = OracleDbType.Varchar2;
}

public sealed class OracleParameterCollection : StubParameterCollection<OracleParameter> { }
