// Shared by the ADO.NET client stand-ins in stubs/ (Oracle/ and InterSystems/): the plain parameter and
// parameter list that both vendors' parameter classes derive from. Not part of any vendor's API.

using System.Collections;
using System.Data;
using System.Data.Common;

namespace DorvaRo.Stubs;

/// <summary>A parameter that only holds what is set on it.</summary>
public abstract class StubParameter : DbParameter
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

/// <summary>A command's parameters, in order, found by name without regard to case.</summary>
public abstract class StubParameterCollection<TParameter> : DbParameterCollection where TParameter : DbParameter
{
    private readonly List<TParameter> _items = new();

    public override int Count => _items.Count;
    public override object SyncRoot => ((ICollection)_items).SyncRoot;

    public override int Add(object value)
    {
        _items.Add((TParameter)value);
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
    public override int IndexOf(object value) => value is TParameter p ? _items.IndexOf(p) : -1;
    public override int IndexOf(string parameterName) =>
        _items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
    public override void Insert(int index, object value) => _items.Insert(index, (TParameter)value);
    public override void Remove(object value) => _items.Remove((TParameter)value);
    public override void RemoveAt(int index) => _items.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOrThrow(parameterName));
    protected override DbParameter GetParameter(int index) => _items[index];
    protected override DbParameter GetParameter(string parameterName) => _items[IndexOrThrow(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => _items[index] = (TParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) =>
        _items[IndexOrThrow(parameterName)] = (TParameter)value;

    private int IndexOrThrow(string parameterName) => IndexOf(parameterName) is var i and >= 0
        ? i
        : throw new IndexOutOfRangeException("No parameter named " + parameterName);
}
