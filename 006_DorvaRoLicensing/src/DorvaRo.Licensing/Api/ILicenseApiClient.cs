using DorvaRo.Licensing.Models;

namespace DorvaRo.Licensing.Api;

/// <summary>
/// HTTPS client for the hosted activation/validation/deactivation
/// endpoints. Implementations own the base URL (from trusted app
/// configuration — never a renewal file or pasted string).
/// </summary>
public interface ILicenseApiClient
{
    /// <summary>
    /// The server URL comes only from app configuration, never from renewal files or user input.
    /// </summary>
    Task<ActivationApiResult> ActivateAsync(
        OnlineActivationRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validation resends the current device fingerprint and app version with the activation
    /// credentials; deactivation needs only id and token.
    /// </summary>
    Task<ValidationApiResult> ValidateAsync(
        string activationId, string deviceToken, string deviceFingerprint,
        string appVersion, CancellationToken cancellationToken = default);

    Task<DeactivationApiResult> DeactivateAsync(
        string activationId, string deviceToken, CancellationToken cancellationToken = default);
}
