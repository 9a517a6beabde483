// Stand-in for the DataStax Cassandra C# driver (namespace Cassandra), which no package registry
// serves for .NET Framework 4.8. Written from DorvaRo's calls (CassandraConnector.cs,
// CassandraProvider.cs); no Cassandra node runs here and this code speaks no CQL protocol:
// Cluster.ConnectAsync always fails with NoHostAvailableException.

namespace Cassandra;

/// <summary>Entry point: <c>Cluster.Builder()...Build()</c>, then <see cref="ConnectAsync"/>.</summary>
public sealed class Cluster
{
    private readonly IReadOnlyList<string> _contactPoints;
    private readonly int _port;

    internal Cluster(IReadOnlyList<string> contactPoints, int port)
    {
        _contactPoints = contactPoints;
        _port = port;
    }

    public static Builder Builder() => new();

    /// <summary>Always fails: this build has no Cassandra driver, so no node can be reached.</summary>
    public Task<ISession> ConnectAsync()
    {
        var nodes = _contactPoints.Count == 0
            ? "(no contact points given)"
            : string.Join(", ", _contactPoints.Select(h => h + ":" + _port));
        return Task.FromException<ISession>(new NoHostAvailableException(
            "No Cassandra node is reachable (tried " + nodes + "): this build of DorvaRo has no Cassandra " +
            "driver, because the DataStax C# driver is not available for .NET Framework 4.8."));
    }

    /// <summary>Nothing to release: no connection was ever made.</summary>
    public Task ShutdownAsync() => Task.CompletedTask;
}

/// <summary>Collects the settings DorvaRo passes; only contact points and port are kept (for the error message).</summary>
public sealed class Builder
{
    private readonly List<string> _contactPoints = new();
    private int _port = 9042;

    internal Builder() { }

    public Builder AddContactPoints(params string[] contactPoints)
    {
        _contactPoints.AddRange(contactPoints);
        return this;
    }

    public Builder WithPort(int port)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        _port = port;
        return this;
    }

    public Builder WithQueryOptions(QueryOptions options) => this;

    public Builder WithSocketOptions(SocketOptions options) => this;

    public Builder WithCredentials(string username, string password) => this;

    public Cluster Build() => new(_contactPoints.ToArray(), _port);
}

public sealed class QueryOptions
{
    public int PageSize { get; private set; }

    public QueryOptions SetPageSize(int pageSize)
    {
        PageSize = pageSize;
        return this;
    }
}

public sealed class SocketOptions
{
    public int ConnectTimeoutMillis { get; private set; }
    public int ReadTimeoutMillis { get; private set; }

    public SocketOptions SetConnectTimeoutMillis(int milliseconds)
    {
        ConnectTimeoutMillis = milliseconds;
        return this;
    }

    public SocketOptions SetReadTimeoutMillis(int milliseconds)
    {
        ReadTimeoutMillis = milliseconds;
        return this;
    }
}

/// <summary>Raised when no node of the cluster can be reached.</summary>
public sealed class NoHostAvailableException : Exception
{
    public NoHostAvailableException(string message) : base(message) { }
}
