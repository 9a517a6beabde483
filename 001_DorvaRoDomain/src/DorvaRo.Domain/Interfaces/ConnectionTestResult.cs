namespace DorvaRo.Domain.Interfaces;

/// <summary>
/// Outcome of a connection-test probe. This carries the success flag, a human-readable <see cref="Error"/> and an
/// optional <see cref="Hint"/>.
/// </summary>
/// <param name="Success">True when the probe connected and queried successfully; false when it failed.</param>
/// <param name="Error">A user-facing failure description, or <c>null</c> on success or when there is nothing specific
/// to report.</param>
/// <param name="Hint">An optional suggestion for resolving the failure, or <c>null</c> when there is no hint.</param>
public sealed record ConnectionTestResult(bool Success, string? Error = null, string? Hint = null)
{
    /// <summary>Returns a passing test result with no error or hint.</summary>
    public static ConnectionTestResult Ok() => new(true);

    /// <summary>Returns a failing test result carrying the given user-facing error description and no hint.</summary>
    public static ConnectionTestResult Fail(string error) => new(false, Error: error);
}
