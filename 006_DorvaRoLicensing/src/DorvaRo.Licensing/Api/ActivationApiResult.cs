/*
 * Holds what an activation call returned; Offline builds the unreachable case with every other
 * field left null.
 */
namespace DorvaRo.Licensing.Api;

public sealed record ActivationApiResult(
    bool Reachable,
    string? Status = null,
    string? LicenseEnvelope = null,
    string? DeviceToken = null,
    string? ActivationId = null,
    string? ErrorCode = null,
    string? Message = null,
    string? ManageUrl = null)
{
    /// <summary>
    /// Success needs three things: the server was reached, the status equals Activated in any
    /// letter case, and the envelope is not blank.
    /// </summary>
    public bool Ok =>
        Reachable &&
        string.Equals(Status, ApiActivationStatuses.Activated, StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(LicenseEnvelope);

    public static ActivationApiResult Offline() => new(Reachable: false);
}
