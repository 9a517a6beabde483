// Stand-in for the DataStax Cassandra C# driver (namespace Cassandra), which no package registry
// serves for .NET Framework 4.8. Written from DorvaRo's calls (CassandraConnector.cs,
// CassandraProvider.cs); no Cassandra node runs here. No ISession is ever handed out, because
// Cluster.ConnectAsync always fails; these types exist so the callers' signatures bind.

namespace Cassandra;

public interface ISession
{
    Task<RowSet> ExecuteAsync(IStatement statement);

    Task<PreparedStatement> PrepareAsync(string cqlQuery);
}

public interface IStatement
{
    IStatement SetPageSize(int pageSize);

    IStatement SetAutoPage(bool autoPage);

    IStatement SetPagingState(byte[]? pagingState);
}

public abstract class Statement : IStatement
{
    public int PageSize { get; private set; }
    public bool AutoPage { get; private set; } = true;
    public byte[]? PagingState { get; private set; }

    public IStatement SetPageSize(int pageSize)
    {
        PageSize = pageSize;
        return this;
    }

    public IStatement SetAutoPage(bool autoPage)
    {
        AutoPage = autoPage;
        return this;
    }

    public IStatement SetPagingState(byte[]? pagingState)
    {
        PagingState = pagingState;
        return this;
    }
}

/// <summary>A CQL text with positional <c>?</c> values.</summary>
public sealed class SimpleStatement : Statement
{
    public SimpleStatement(string query, params object[] values)
    {
        QueryString = query;
        QueryValues = values;
    }

    public string QueryString { get; }
    public object[] QueryValues { get; }
}

/// <summary>Returned by <see cref="ISession.PrepareAsync"/>; binds values into a <see cref="BoundStatement"/>.</summary>
public sealed class PreparedStatement
{
    internal PreparedStatement(string cql) => Cql = cql;

    public string Cql { get; }

    public BoundStatement Bind(params object[] values) => new(this, values);
}

public sealed class BoundStatement : Statement
{
    internal BoundStatement(PreparedStatement preparedStatement, object[] values)
    {
        PreparedStatement = preparedStatement;
        QueryValues = values;
    }

    public PreparedStatement PreparedStatement { get; }
    public object[] QueryValues { get; }
}
