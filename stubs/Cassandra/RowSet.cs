// Stand-in for the DataStax Cassandra C# driver (namespace Cassandra), which no package registry
// serves for .NET Framework 4.8. Written from DorvaRo's calls (CassandraConnector.cs,
// CassandraProvider.cs); no Cassandra node runs here, so no RowSet is ever produced.

using System.Collections;

namespace Cassandra;

/// <summary>One page of a query result: its rows, its columns and the state to fetch the next page.</summary>
public sealed class RowSet : IEnumerable<Row>
{
    private readonly IReadOnlyList<Row> _rows;

    internal RowSet(CqlColumn[] columns, IReadOnlyList<Row> rows, byte[]? pagingState)
    {
        Columns = columns;
        _rows = rows;
        PagingState = pagingState;
    }

    public CqlColumn[] Columns { get; }

    /// <summary>Null when this is the last page.</summary>
    public byte[]? PagingState { get; }

    public IEnumerator<Row> GetEnumerator() => _rows.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Row
{
    private readonly CqlColumn[] _columns;
    private readonly object?[] _values;

    internal Row(CqlColumn[] columns, object?[] values)
    {
        _columns = columns;
        _values = values;
    }

    /// <summary>The value of the named column converted by cast; a CQL null gives default(T).</summary>
    public T GetValue<T>(string name)
    {
        var index = Array.FindIndex(_columns, c => c.Name == name);
        if (index < 0) throw new ArgumentException("Column not found: " + name, nameof(name));
        return _values[index] is { } value ? (T)value : default!;
    }
}

public sealed class CqlColumn
{
    internal CqlColumn(string name) => Name = name;

    public string Name { get; }
}
