// Stand-in for Oracle's managed ADO.NET client (namespace Oracle.ManagedDataAccess.Client), which no
// package registry serves for .NET Framework 4.8. Written from DorvaRo's calls (OracleProvider.cs and
// the generic ADO.NET code in DatabaseProviderBase); no Oracle server runs here and this code speaks
// no Oracle protocol: OracleConnection.Open always fails with OracleException.

using System.Collections;
using System.Data;
using System.Data.Common;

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

public sealed class OracleParameter : DbParameter
{
    /// <summary>Oracle's own type for the value; DorvaRo sets it before the value for array binds.</summary>
    public OracleDbType OracleDbType { get; set; } = OracleDbType.Varchar2;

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

public sealed class OracleParameterCollection : DbParameterCollection
{
    private readonly List<OracleParameter> _items = new();

    public override int Count => _items.Count;
    public override object SyncRoot => ((ICollection)_items).SyncRoot;

    public override int Add(object value)
    {
        _items.Add((OracleParameter)value);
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
    public override int IndexOf(object value) => value is OracleParameter p ? _items.IndexOf(p) : -1;
    public override int IndexOf(string parameterName) =>
        _items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
    public override void Insert(int index, object value) => _items.Insert(index, (OracleParameter)value);
    public override void Remove(object value) => _items.Remove((OracleParameter)value);
    public override void RemoveAt(int index) => _items.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOrThrow(parameterName));
    protected override DbParameter GetParameter(int index) => _items[index];
    protected override DbParameter GetParameter(string parameterName) => _items[IndexOrThrow(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => _items[index] = (OracleParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) =>
        _items[IndexOrThrow(parameterName)] = (OracleParameter)value;

    private int IndexOrThrow(string parameterName) => IndexOf(parameterName) is var i and >= 0
        ? i
        : throw new IndexOutOfRangeException("No parameter named " + parameterName);
}
