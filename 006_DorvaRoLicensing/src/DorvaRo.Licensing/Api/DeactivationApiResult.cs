/*
 * Outcome of a deactivation call; Offline marks the server unreachable and nothing deactivated.
 */
namespace DorvaRo.Licensing.Api;

public sealed record DeactivationApiResult(
    bool Reachable,
    bool Deactivated,
    string? ErrorCode = null)
{
    public static DeactivationApiResult Offline() => new(Reachable: false, Deactivated: false);
}
