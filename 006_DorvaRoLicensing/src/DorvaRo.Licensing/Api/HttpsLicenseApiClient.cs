using DorvaRo.Licensing.Crypto;
using DorvaRo.Licensing.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorvaRo.Licensing.Api;

/// <summary>
/// Production <see cref="ILicenseApiClient"/>. Talks to the licensing server over
/// HTTPS with a distinctive User-Agent, and never throws on an
/// unreachable or failing server — every transport / server failure mode collapses
/// to <see cref="ActivationApiResult.Offline"/>, handing the app straight to its
/// local grace-period path. Definitive answers (bad / revoked / quota) are passed
/// through verbatim.
/// </summary>
/// <remarks>
/// Inject the <see cref="HttpClient"/> (HttpClientFactory / DI holds the handler) —
/// do NOT construct <see cref="HttpClient"/> per call in a long-running app. The
/// per-request timeout comes from the injected client (set
/// <see cref="HttpClient.Timeout"/> accordingly).
/// </remarks>
public sealed class HttpsLicenseApiClient : ILicenseApiClient
{
    // Agnostic: no machine / host / edition IDs are ever placed in the URL or UA.
    private const string DefaultBaseUrl = "https://licensing.vendor.example";
    private const string ActivatePath = "/api/licensing/v1/activate";
    private const string DeactivatePath = "/api/licensing/v1/deactivate";
    private const string ValidatePath = "/api/licensing/v1/validate";

    /// <summary>JSON options matching the server contract (camelCase — the Web default).</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Uri _activateUri;
    private readonly Uri _deactivateUri;
    private readonly Uri _validateUri;
    private readonly string _userAgent;
    private readonly ILogger _log;

    /// <param name="http">Injected client (DI / HttpClientFactory). Timeout is configured by the caller.</param>
    /// <param name="baseUrl">Licensing server base URL; <c>null</c> → trusted environment override, else compiled default.</param>
    /// <param name="appVersion">
    /// DorvaRo app version appended to the User-Agent (additive — server matches the
    /// "DorvaRo/" prefix so aggregated device activity stays visible). Null → version-less.
    /// </param>
    public HttpsLicenseApiClient(HttpClient http, string? baseUrl = null, string? appVersion = null, ILogger? logger = null)
    {
        _http = http;
        _log = logger ?? NullLogger.Instance;
        _userAgent = LicenseApiContract.UserAgentPrefix + (string.IsNullOrWhiteSpace(appVersion) ? LicenseApiContract.UserAgentUnknownVersion : appVersion);

        var env = TrustedOverride(Environment.GetEnvironmentVariable(LicenseApiContract.BaseUrlEnvVar));
        var baseAddr = (baseUrl ?? env ?? DefaultBaseUrl).TrimEnd('/'); // env override = dev/testing only, never persisted
        _activateUri = new Uri(baseAddr + ActivatePath);
        _deactivateUri = new Uri(baseAddr + DeactivatePath);
        _validateUri = new Uri(baseAddr + ValidatePath);
    }

    /// <summary>
    /// Validates a candidate <c>DORVARO_LICENSING_BASE_URL</c> dev/test override.
    /// Without this, a stray env var would silently redirect all network posture
    /// (activate/validate/deactivate) to an arbitrary origin for every DorvaRo tool in
    /// that environment. Accepted ONLY for an absolute HTTPS URL with no embedded
    /// userinfo whose host is the licensing host or one of its subdomains
    /// (IdnHost compared, case-insensitive) — refusing <c>http://</c>,
    /// <c>https://evil.example</c>, userinfo tricks and substring lookalikes.
    /// Returns the trimmed URL when trusted, otherwise <c>null</c> so the caller
    /// falls back to the baked-in default.
    /// </summary>
    public static string? TrustedOverride(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return null;
        if (!Uri.TryCreate(candidate.Trim(), UriKind.Absolute, out var uri))
            return null;
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
            return null;
        var host = uri.IdnHost.ToLowerInvariant();
        if (host != LicenseApiContract.BaseUrlTrustedHost &&
            !host.EndsWith(LicenseApiContract.BaseUrlTrustedHostSuffix, StringComparison.Ordinal))
            return null;
        return candidate.Trim();
    }

    /// <inheritdoc />
    public async Task<ActivationApiResult> ActivateAsync(OnlineActivationRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            using var http = new HttpRequestMessage(HttpMethod.Post, _activateUri)
            {
                Content = JsonContent.Create(request, options: Json),
            };
            http.Headers.Accept.ParseAdd(LicenseApiContract.JsonMediaType);
            http.Headers.TryAddWithoutValidation(LicenseApiContract.UserAgentHeader, _userAgent);

            _log.LogInformation("License activation request sent ({Edition} v{Version})", request.Edition, request.AppVersion);

            using var response = await _http.SendAsync(http, cancellationToken).ConfigureAwait(false);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            _log.LogInformation("License activation response status {StatusCode}", (int)response.StatusCode);

            // 5xx / 404 === offline posture: keep granted, start grace. No server calls granting
            // what it didn't check.
            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.NotFound)
            {
                _log.LogWarning("Licensing activation server returned HTTP {StatusCode} (offline posture)", (int)response.StatusCode);
                return ActivationApiResult.Offline();
            }

            var env = DecodeEnvelope(payload);
            if (env is null)
            {
                _log.LogWarning("Licensing activation response body unparseable (HTTP {StatusCode})", (int)response.StatusCode);
                return ActivationApiResult.Offline();
            }

            // 200: granted. The app verifies licenseEnvelope locally and persists
            // deviceToken + activationId for later validate / deactivate / refresh calls.
            if (response.IsSuccessStatusCode &&
                string.Equals(env.Status, LicenseApiContract.StatusActivated, StringComparison.OrdinalIgnoreCase))
            {
                var envelope = ResolveEnvelope(env.LicenseEnvelope ?? env.License);
                if (envelope is null)
                {
                    _log.LogWarning("License activation successful but no valid license envelope found in response (activation {ActivationId})", Mask(env.ActivationId));
                    return new ActivationApiResult(
                        Reachable: true,
                        Status: LicenseApiContract.StatusInvalid,
                        LicenseEnvelope: null,
                        DeviceToken: null,
                        ActivationId: null,
                        ErrorCode: LicenseCodeClassifier.LicenseShape,
                        Message: "The licensing server activated this activation but returned no usable signed license payload.",
                        ManageUrl: env.ManageUrl);
                }

                _log.LogInformation("License activation successful (activation {ActivationId})", Mask(env.ActivationId));
                return new ActivationApiResult(
                    Reachable: true,
                    Status: LicenseApiContract.StatusActivated,
                    LicenseEnvelope: envelope,
                    DeviceToken: NullIfEmpty(env.DeviceToken),
                    ActivationId: NullIfEmpty(env.ActivationId),
                    ErrorCode: null,
                    Message: null,
                    ManageUrl: env.ManageUrl);
            }

            // Definitive answer: activation denied. No grace (nothing proved it).
            _log.LogWarning("License activation denied: {Error}", env.Error ?? LicenseApiContract.DefaultUnknownError);
            return new ActivationApiResult(
                Reachable: true,
                Status: env.Status ?? LicenseApiContract.StatusInvalid,
                LicenseEnvelope: null,
                DeviceToken: null,
                ActivationId: null,
                ErrorCode: env.Error,
                Message: env.Message,
                ManageUrl: env.ManageUrl);
        }
        catch (Exception ex) when (IsTransportFailure(ex) && !cancellationToken.IsCancellationRequested)
        {
            _log.LogWarning(ex, "License activation server unreachable (offline posture)");
            return ActivationApiResult.Offline();
        }
    }

    /// <inheritdoc />
    public async Task<DeactivationApiResult> DeactivateAsync(string activationId, string deviceToken, CancellationToken cancellationToken = default)
    {
        try
        {
            using var http = new HttpRequestMessage(HttpMethod.Post, _deactivateUri)
            {
                Content = JsonContent.Create(
                    new DeactivationRequestBody { ActivationId = activationId, DeviceToken = deviceToken }, options: Json),
            };
            http.Headers.Accept.ParseAdd(LicenseApiContract.JsonMediaType);
            http.Headers.TryAddWithoutValidation(LicenseApiContract.UserAgentHeader, _userAgent);

            _log.LogInformation("License deactivation request sent (activation {ActivationId})", Mask(activationId));

            using var response = await _http.SendAsync(http, cancellationToken).ConfigureAwait(false);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            _log.LogInformation("License deactivation response status {StatusCode}", (int)response.StatusCode);

            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.NotFound)
            {
                return DeactivationApiResult.Offline();
            }

            DeactivationResponseBody? env;
            try { env = JsonSerializer.Deserialize<DeactivationResponseBody>(payload, Json); }
            catch (JsonException)
            {
                return DeactivationApiResult.Offline();
            }

            if (response.IsSuccessStatusCode && string.Equals(env?.Status, LicenseApiContract.StatusDeactivated, StringComparison.OrdinalIgnoreCase))
            {
                return new DeactivationApiResult(Reachable: true, Deactivated: true, ErrorCode: null);
            }

            // Definitive denial (bad_device_token / activation_not_found) — pass through
            // verbatim so the Launcher can surface it precisely; no grace (nothing proved it).
            _log.LogWarning("License deactivation denied: {Error}", env?.Error ?? LicenseApiContract.DefaultUnknownError);
            return new DeactivationApiResult(Reachable: true, Deactivated: false, ErrorCode: env?.Error);
        }
        catch (Exception ex) when (IsTransportFailure(ex) && !cancellationToken.IsCancellationRequested)
        {
            _log.LogWarning(ex, "License deactivation server unreachable (offline posture)");
            return DeactivationApiResult.Offline();
        }
    }

    /// <inheritdoc />
    public async Task<ValidationApiResult> ValidateAsync(string activationId, string deviceToken, string? deviceFingerprint, string? appVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            using var http = new HttpRequestMessage(HttpMethod.Post, _validateUri)
            {
                Content = JsonContent.Create(
                    new ValidationRequestBody { ActivationId = activationId, DeviceToken = deviceToken, DeviceFingerprint = deviceFingerprint, AppVersion = appVersion },
                    options: Json),
            };
            http.Headers.Accept.ParseAdd(LicenseApiContract.JsonMediaType);
            http.Headers.TryAddWithoutValidation(LicenseApiContract.UserAgentHeader, _userAgent);

            _log.LogInformation("License validation request sent (activation {ActivationId})", Mask(activationId));

            using var response = await _http.SendAsync(http, cancellationToken).ConfigureAwait(false);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            _log.LogInformation("License validation response status {StatusCode}", (int)response.StatusCode);

            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.NotFound)
            {
                return ValidationApiResult.Offline();
            }

            var env = DecodeEnvelope(payload);
            if (env is null)
            {
                return ValidationApiResult.Offline();
            }

            if (response.IsSuccessStatusCode &&
                string.Equals(env.Status, LicenseApiContract.StatusActivated, StringComparison.OrdinalIgnoreCase))
            {
                var envelope = ResolveEnvelope(env.LicenseEnvelope ?? env.License);
                if (envelope is null)
                {
                    _log.LogWarning("License validation successful but no valid license envelope found in response");
                    return new ValidationApiResult(
                        Reachable: true,
                        LicenseEnvelope: null,
                        ErrorCode: LicenseCodeClassifier.LicenseShape);
                }

                return new ValidationApiResult(
                    Reachable: true,
                    LicenseEnvelope: envelope,
                    ErrorCode: null);
            }

            _log.LogWarning("License validation denied: {Error}", env.Error ?? LicenseApiContract.DefaultUnknownError);
            // Fall back to the verbatim error code, or invalid_license when none was given.
            return new ValidationApiResult(
                Reachable: true,
                LicenseEnvelope: null,
                ErrorCode: NullIfEmpty(env.Error) ?? LicenseApiContract.StatusInvalid);
        }
        catch (Exception ex) when (IsTransportFailure(ex) && !cancellationToken.IsCancellationRequested)
        {
            _log.LogInformation("License validation server unreachable ({ExceptionType})", ex.GetType().Name);
            return ValidationApiResult.Offline();
        }
    }

    // ---- internals ----

    /// <summary>
    /// The server nests the signed envelope as <c>licenseEnvelope</c> (or <c>license</c>).
    /// The app-verifiable form is a serialized JSON object of version, key id,
    /// signature and payload, base64url-encoded; the nested value may also arrive
    /// as the already-prebuilt base64url string. Null / wholly empty / one-of-three-empty
    /// all resolve to <c>null</c>.
    /// </summary>
    public static string? ResolveEnvelope(JsonElement? element)
    {
        if (element is not { } envelopeEl) return null;

        switch (envelopeEl.ValueKind)
        {
            // Defensive only: prebuilt base64url-of-JSON-object envelope already in the
            // app-verifiable form — pass through.
            case JsonValueKind.String:
                var prebuiltString = envelopeEl.GetString();
                return string.IsNullOrWhiteSpace(prebuiltString) ? null : prebuiltString;

            case JsonValueKind.Object:
                var keyId = ReadEnvelopeProperty(envelopeEl, LicenseApiContract.EnvelopeFieldKeyId);
                var signatureBase64 = ReadEnvelopeProperty(envelopeEl, LicenseApiContract.EnvelopeFieldSignatureBase64);
                var payloadBase64 = ReadEnvelopeProperty(envelopeEl, LicenseApiContract.EnvelopeFieldPayload);

                if (string.IsNullOrWhiteSpace(keyId) ||
                    string.IsNullOrWhiteSpace(signatureBase64) ||
                    string.IsNullOrWhiteSpace(payloadBase64))
                    return null;

                var version = ReadEnvelopeProperty(envelopeEl, LicenseApiContract.EnvelopeFieldVersion) ?? LicenseApiContract.EnvelopeSchemaVersion;

                using (var ms = new MemoryStream())
                {
                    using (var writer = new System.Text.Json.Utf8JsonWriter(ms))
                    {
                        writer.WriteStartObject();
                        writer.WriteString(LicenseApiContract.EnvelopeFieldVersion, version);
                        writer.WriteString(LicenseApiContract.EnvelopeFieldKeyId, keyId);
                        writer.WriteString(LicenseApiContract.EnvelopeFieldSignatureBase64, signatureBase64);
                        writer.WriteString(LicenseApiContract.EnvelopeFieldPayload, payloadBase64);
                        writer.WriteEndObject();
                    }

                    return DorvaRo.Licensing.Crypto.Base64Url.Encode(ms.ToArray());
                }

            default:
                return null;
        }
    }

    private static string? ReadEnvelopeProperty(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;

    /// <summary>Whitespace-only → <c>null</c>.</summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Masks an activation id for logs: at most the first 8 chars + an ID marker,
    /// never the full value of a longer id. Null / empty → a plain placeholder.
    /// </summary>
    private static string Mask(string? id)
    {
        if (string.IsNullOrEmpty(id))
            return LicenseApiContract.MaskUnknown;
        return id.Substring(0, Math.Min(8, id.Length)) +
               LicenseApiContract.IdMaskSuffix;
    }

    /// <summary>
    /// Decodes a success-path body into the unified envelope — replicated from the
    /// pre-move Launcher HTTPS transport decoder; do NOT "improve" semantics.
    /// Null / unparseable → <c>null</c> (the caller fails safe to offline).
    /// </summary>
    private static EnvelopeContract? DecodeEnvelope(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return null;
        try { return JsonSerializer.Deserialize<EnvelopeContract>(payload, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Failure modes that mean "server unreachable / no answer" — the app's sensible
    /// local fallback is the supplied ACTIVATED grace posture. A caller-driven
    /// cancellation is NOT one (the caller asked to stop; nothing was decided about
    /// the server).
    /// </summary>
    private static bool IsTransportFailure(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or OperationCanceledException;

    /// <summary>
    /// The unified envelope decoder shared by the license activation and validation
    /// responses (the same shape: status / license + envelope fields /
    /// error + message / manageUrl). Moved out of the Launcher
    /// UNCHANGED — the same set of candidates, do NOT "improve" semantics.
    /// </summary>
    private sealed class EnvelopeContract
    {
        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("activationId")]
        public string? ActivationId { get; set; }

        [JsonPropertyName("deviceToken")]
        public string? DeviceToken { get; set; }

        [JsonPropertyName("licenseEnvelope")]
        public JsonElement? LicenseEnvelope { get; set; }

        [JsonPropertyName("license")]
        public JsonElement? License { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("manageUrl")]
        public string? ManageUrl { get; set; }
    }

    /// <summary>
    /// Deactivation request body (camelCase) per the server contract. Exactly the two
    /// fields the Worker accepts — no fingerprint / version on release.
    /// </summary>
    private sealed class DeactivationRequestBody
    {
        [JsonPropertyName("activationId")] public string ActivationId { get; set; } = "";
        [JsonPropertyName("deviceToken")] public string DeviceToken { get; set; } = "";
    }

    /// <summary>
    /// Validation request body (camelCase) per the server contract. The optional app
    /// version is OMITTED (not sent as <c>null</c>) when unset.
    /// </summary>
    private sealed class ValidationRequestBody
    {
        [JsonPropertyName("activationId")] public string ActivationId { get; set; } = "";
        [JsonPropertyName("deviceToken")] public string DeviceToken { get; set; } = "";
        [JsonPropertyName("deviceFingerprint")] public string? DeviceFingerprint { get; set; } = "";
        [JsonPropertyName("appVersion")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? AppVersion { get; set; }
    }

    /// <summary>Deactivation response body — status / optional error code / message, no token.</summary>
    private sealed class DeactivationResponseBody
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}
