namespace DorvaRo.Domain.Entities;

/// <summary>One open callable routine, holding a connection. It owns its connection and disposes it.</summary>
/// <remarks>Parameters are positional -- names are not compared across engines.</remarks>
public interface IRoutineCall : IAsyncDisposable
{
    /// <summary>Replaces the input values, runs the routine and reads its result set.</summary>
    Task ExecuteAsync(IReadOnlyList<object?> values, CancellationToken ct = default);

    /// <summary>False once the connection dropped and the call must be reopened.</summary>
    bool IsConnected { get; }
}
