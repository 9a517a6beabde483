namespace DorvaRo.Licensing.Api;

/// <summary>Wire contract of the licensing server: paths' companions, headers, statuses and envelope fields.</summary>
public static class LicenseApiContract
{
    /// <summary>Dev/test override of the base URL; accepted only for the licensing host (see TrustedOverride).</summary>
    public const string BaseUrlEnvVar = "DORVARO_LICENSING_BASE_URL";
    public const string BaseUrlTrustedHost = "licensing.vendor.example";
    public const string BaseUrlTrustedHostSuffix = "." + BaseUrlTrustedHost;

    public const string JsonMediaType = "application/json";
    public const string UserAgentHeader = "User-Agent";
    public const string UserAgentPrefix = "DorvaRo/";
    public const string UserAgentUnknownVersion = "unknown";

    public const string StatusActivated = ApiActivationStatuses.Activated;
    public const string StatusDeactivated = "deactivated";
    public const string StatusInvalid = "invalid_license";
    public const string DefaultUnknownError = "unknown_error";

    /// <summary>The app-verifiable envelope: the fields of <see cref="Models.LicenseEnvelope"/>.</summary>
    public const string EnvelopeFieldVersion = "alg";
    public const string EnvelopeFieldKeyId = "kid";
    public const string EnvelopeFieldSignatureBase64 = "signature";
    public const string EnvelopeFieldPayload = "payload";
    public const string EnvelopeSchemaVersion = "ES256";

    public const string MaskUnknown = "(none)";
    public const string IdMaskSuffix = "…";
}

/// <summary>Activation statuses the server answers with.</summary>
public static class ApiActivationStatuses
{
    public const string Activated = "activated";
}

/// <summary>Error codes the server answers with (snake_case, passed through verbatim by the client).</summary>
public static class ApiErrorCodes
{
    public const string InvalidCredentials = "invalid_credentials";
    public const string RateLimited = "rate_limited";
    public const string SubscriptionInactive = "subscription_inactive";
    public const string LicenseRevoked = "license_revoked";
    public const string ActivationLimitReached = "activation_limit_reached";
    public const string DeviceNotActive = "device_not_active";
    public const string NoActiveSeat = "no_active_seat";
}

/// <summary>Error codes the client itself gives to answers it cannot use.</summary>
public static class LicenseCodeClassifier
{
    /// <summary>The server said "activated" but sent no usable signed envelope.</summary>
    public const string LicenseShape = "invalid_license_shape";
}
