namespace DorvaRo.Domain.Entities;

/// <summary>
/// Stable error codes that <see cref="LicenseActivationResult"/> and <see cref="LicenseOnlineCheck"/>
/// carry to the presenters. The licence service maps the server's answers onto these.
/// </summary>
public static class LicenseErrorCodes
{
    public const string ActivationInvalidCredentials = "activation-invalid-credentials";
    public const string ActivationRateLimited = "activation-rate-limited";
    public const string ActivationSubscriptionInactive = "activation-subscription-inactive";
    public const string ActivationLicenseRevoked = "activation-license-revoked";
    public const string ActivationLimitReached = "activation-limit-reached";
    public const string ActivationUnavailable = "activation-unavailable";
    /// <summary>A pasted key whose activation the server no longer holds (deactivated or moved).</summary>
    public const string ActivationRevoked = "activation-revoked";
    /// <summary>The key or the server's envelope did not pass the local check (signature, product, email, device, expiry).</summary>
    public const string LicenseInvalid = "license-invalid";
    public const string NoEmail = "no-email";
    public const string HardwareUnavailable = "hardware-unavailable";
    /// <summary>A manual online check was asked again within a day.</summary>
    public const string OnlineRateLimited = "online-rate-limited";
    /// <summary>The server no longer holds this activation (same text as the program's "revoked").</summary>
    public const string Revoked = "revoked";
}
