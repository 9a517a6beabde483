// Stand-in for the InterSystems ADO.NET client for IRIS and Cache (namespace InterSystems.Data.CacheClient),
// which no package registry serves for .NET Framework 4.8. Written from DorvaRo's calls (CacheProvider.cs
// and the generic ADO.NET code in DatabaseProviderBase); no IRIS or Cache server runs here and this code
// speaks no InterSystems protocol: CacheConnection.Open always fails with CacheException.

using System.Collections;
using System.Data;
using System.Data.Common;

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

public sealed class CacheParameter : DbParameter
{
    public override DbType DbType { get; set; } = DbType.String;
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; }
    public override string ParameterName { get; set; } = "";
    public override int Size { get; set; }
    public override string SourceColumn { get; set; } = "";
    public override bool SourceColumnNullMapping { get; set; }
    public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
    public override object? Value { get; set; }

    public override void ResetDbType() => DbType = DbType.String;
}

public sealed class CacheParameterCollection : DbParameterCollection
{
    private readonly List<CacheParameter> _items = new();

    public override int Count => _items.Count;
    public override object SyncRoot => ((ICollection)_items).SyncRoot;

    public override int Add(object value)
    {
        _items.Add((CacheParameter)value);
        return _items.Count - 1;
    }

    public override void AddRange(Array values)
    {
        foreach (var value in values) Add(value);
    }

    public override void Clear() => _items.Clear();
    public override bool Contains(object value) => IndexOf(value) >= 0;
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => _items.GetEnumerator();
    public override int IndexOf(object value) => value is CacheParameter p ? _items.IndexOf(p) : -1;
    public override int IndexOf(string parameterName) =>
        _items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
    public override void Insert(int index, object value) => _items.Insert(index, (CacheParameter)value);
    public override void Remove(object value) => _items.Remove((CacheParameter)value);
    public override void RemoveAt(int index) => _items.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOrThrow(parameterName));
    protected override DbParameter GetParameter(int index) => _items[index];
    protected override DbParameter GetParameter(string parameterName) => _items[IndexOrThrow(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => _items[index] = (CacheParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) =>
        _items[IndexOrThrow(parameterName)] = (CacheParameter)value;

    private int IndexOrThrow(string parameterName) => IndexOf(parameterName) is var i and >= 0
        ? i
        : throw new IndexOutOfRangeException("No parameter named " + parameterName);
}
