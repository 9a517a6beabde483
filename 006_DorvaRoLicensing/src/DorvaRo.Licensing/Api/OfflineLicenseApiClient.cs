/*
 * Implements the license API without any network: every call ignores its arguments, including the
 * cancellation token, and returns an already-completed task holding that result type's Offline
 * value, so callers always see an unreachable server.
 */
using DorvaRo.Licensing.Models;

namespace DorvaRo.Licensing.Api;

public sealed class OfflineLicenseApiClient : ILicenseApiClient
{
    public Task<ActivationApiResult> ActivateAsync(
        OnlineActivationRequest request,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(ActivationApiResult.Offline());

    public Task<DeactivationApiResult> DeactivateAsync(
        string activationId,
        string deviceToken,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(DeactivationApiResult.Offline());

    /// <summary>
    /// This result is neither Active nor Rejected, because both of those require Reachable.
    /// </summary>
    public Task<ValidationApiResult> ValidateAsync(
        string activationId,
        string deviceToken,
        string deviceFingerprint,
        string appVersion,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(ValidationApiResult.Offline());
}
