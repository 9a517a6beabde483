// Stand-in for the InterSystems ADO.NET client for IRIS and Cache (namespace InterSystems.Data.CacheClient),
// which no package registry serves for .NET Framework 4.8. Written from DorvaRo's calls (CacheProvider.cs
// and the generic ADO.NET code in DatabaseProviderBase); no IRIS or Cache server runs here and this code
// speaks no InterSystems protocol: CacheConnection.Open always fails with CacheException.

using System.Data;
using System.Data.Common;
using DorvaRo.Stubs;

namespace InterSystems.Data.CacheClient;

/// <summary>A command on a CacheConnection; it can be built, but running it needs an open connection, which never exists here.</summary>
public sealed class CacheCommand : DbCommand
{
    private readonly CacheParameterCollection _parameters = new();

    public override string CommandText { get; set; } = "";
    public override int CommandTimeout { get; set; }
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    protected override DbConnection? DbConnection { get; set; }
    protected override DbParameterCollection DbParameterCollection => _parameters;
    protected override DbTransaction? DbTransaction { get; set; }

    protected override DbParameter CreateDbParameter() => new CacheParameter();

    public override void Cancel() { }

    public override void Prepare() => throw CacheConnection.NotOpen();

    public override int ExecuteNonQuery() => throw CacheConnection.NotOpen();

    public override object? ExecuteScalar() => throw CacheConnection.NotOpen();

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => throw CacheConnection.NotOpen();
}

public sealed class CacheParameter : StubParameter { }

public sealed class CacheParameterCollection : StubParameterCollection<CacheParameter> { }
