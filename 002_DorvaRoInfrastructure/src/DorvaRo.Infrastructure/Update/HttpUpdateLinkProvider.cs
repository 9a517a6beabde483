/*
 * Obtains an installer download link by posting the caller's signed license, e-mail, format and
 * version as JSON to an authorization endpoint. RequestAsync vets the endpoint with
 * UpdateUrlPolicy, sends the POST and classifies the reply through MapStatus. It then reads the
 * body with TryParseError on failure or ParseOkBody on success. Outcomes come back as
 * UpdateLinkResult values, and only caller cancellation or exceptions outside the filtered HTTP,
 * cancellation and JSON types escape. The static parsers also work on bodies obtained elsewhere.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorvaRo.Infrastructure.Update;

using UpdateResources = Sql;

/// <summary>
/// Secure-link issuer over HTTPS: POSTs the signed license + e-mail to the licensing server and
/// parses its <c>{ url, expiresAt, sha256, size }</c> reply or the rate-limit 429. Network and
/// parse failures collapse into an <see cref="UpdateLinkStatus"/> unless the caller cancelled.
/// </summary>
public sealed class HttpUpdateLinkProvider : IUpdateLinkProvider
{
    /// <summary>
    /// Web defaults add case-insensitive matching, while the explicit JsonPropertyName attributes
    /// still fix every wire name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ILogger<HttpUpdateLinkProvider> _log;
    private readonly string _userAgent;

    public HttpUpdateLinkProvider(
        HttpClient? http = null,
        string? appVersion = null,
        ILogger<HttpUpdateLinkProvider>? logger = null)
    {
        // A client with a 15-second timeout is created only when none is injected; an injected
        // client keeps its own timeout and handler settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _log = logger ?? NullLogger<HttpUpdateLinkProvider>.Instance;
        // A fixed string-table prefix is followed by the app version, or by a second table entry
        // when the version is null, empty or whitespace.
        _userAgent = UpdateResources.StringTable.Text16() + (string.IsNullOrWhiteSpace(appVersion) ? UpdateResources.StringTable.Text17() : appVersion);
    }

    public async Task<UpdateLinkResult> RequestAsync(
        string authUrl, UpdateCredential credential, string format, string version, CancellationToken cancellationToken = default)
    {
        // The auth endpoint decides which installer the caller downloads;
        // an untrusted setting must not redirect the credential POST.
        if (!UpdateUrlPolicy.IsTrustedEndpoint(authUrl) || !Uri.TryCreate(authUrl.Trim(), UriKind.Absolute, out var uri))
        {
            // A rejected or unparsable endpoint returns NetworkError before any request is built,
            // so the credential is never sent.
            _log.LogWarning(UpdateResources.StringTable.StoredText376());
            return UpdateLinkResult.Fail(UpdateLinkStatus.NetworkError);
        }

        // A blank format or version falls back to the same string-table defaults that
        // LicenseRequest uses as initializers.
        var request = new LicenseRequest
        {
            SignedLicense = credential.SignedLicense,
            Email = credential.Email,
            Format = string.IsNullOrWhiteSpace(format) ? UpdateResources.StringTable.StoredText374() : format,
            Version = string.IsNullOrWhiteSpace(version) ? UpdateResources.StringTable.StoredText375() : version,
        };

        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, uri);
            message.Content = JsonContent.Create(request, options: Json);
            message.Headers.Accept.ParseAdd(UpdateResources.StringTable.Text205());
            message.Headers.TryAddWithoutValidation(UpdateResources.StringTable.StoredText377(), _userAgent);
            _log.LogInformation(UpdateResources.StringTable.StoredText378(), request.Format, request.Version);

            using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
            // Any status other than the four mapped ones, such as 201 or 500, becomes NetworkError
            // and takes the failure branch.
            var status = MapStatus(response.StatusCode);
            if (status != UpdateLinkStatus.Ok)
            {
                // The error body is parsed leniently: an empty or non-JSON body yields null, so
                // the result carries no code and no date.
                var error = TryParseError(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                _log.LogWarning(UpdateResources.StringTable.StoredText379(), (int)response.StatusCode, status, error?.Error ?? UpdateResources.StringTable.StoredText380());
                // For example, a 403 whose body holds an error code becomes BadCredential with
                // that trimmed code and any updatesUntil date.
                return UpdateLinkResult.Fail(status, NonEmpty(error?.Error), error?.UpdatesUntil);
            }

            var parsed = ParseOkBody(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // A 200 reply with an unusable body is already a NetworkError result from ParseOkBody
            // and is returned unchanged.
            if (parsed.Status != UpdateLinkStatus.Ok)
            {
                _log.LogWarning(UpdateResources.StringTable.StoredText381());
                return parsed;
            }

            _log.LogInformation(UpdateResources.StringTable.StoredText382(), parsed.ExpiresAt, parsed.Size);
            return parsed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                   && !cancellationToken.IsCancellationRequested)
        {
            // Because of the filter, caller cancellation propagates as an exception, while an
            // HttpClient timeout (TaskCanceledException with the token still live) becomes
            // NetworkError.
            _log.LogInformation(UpdateResources.StringTable.StoredText383(), ex.Message);
            return UpdateLinkResult.Fail(UpdateLinkStatus.NetworkError);
        }
    }

    /// <summary>Maps a successful body (<c>{ url, expiresAt, sha256, size }</c>) to a link, validating the URL scheme.</summary>
    public static UpdateLinkResult ParseOkBody(string body)
    {
        // Every rejection here, whether a blank body, malformed JSON, a literal null or a URL the
        // policy refuses, reports NetworkError rather than a separate parse status.
        if (string.IsNullOrWhiteSpace(body)) return UpdateLinkResult.Fail(UpdateLinkStatus.NetworkError);
        LinkPayload? dto;
        try
        {
            dto = JsonSerializer.Deserialize<LinkPayload>(body, Json);
        }
        catch (JsonException)
        {
            return UpdateLinkResult.Fail(UpdateLinkStatus.NetworkError);
        }

        if (dto is null || !UpdateUrlPolicy.IsSecureDownload(dto.Url))
            return UpdateLinkResult.Fail(UpdateLinkStatus.NetworkError);

        // The URL is trimmed and a blank hash becomes null, while a missing size or expiry stays 0
        // or null. For example, a body with only url and sha256 "  " yields Size 0, Sha256 null
        // and ExpiresAt null.
        return new UpdateLinkResult(UpdateLinkStatus.Ok, dto.Url.Trim(), NonEmpty(dto.Sha256), dto.Size, dto.ExpiresAt);
    }

    /// <summary>Pulls the trimmed <c>error</c> code out of an error body, or null.</summary>
    public static string? TryParseErrorCode(string body) => NonEmpty(TryParseError(body)?.Error);

    private static ErrorResponse? TryParseError(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            return JsonSerializer.Deserialize<ErrorResponse>(body, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Classifies a reply by its HTTP status code.</summary>
    private static UpdateLinkStatus MapStatus(System.Net.HttpStatusCode status) => status switch
    {
        System.Net.HttpStatusCode.OK => UpdateLinkStatus.Ok,
        System.Net.HttpStatusCode.Forbidden => UpdateLinkStatus.BadCredential,
        System.Net.HttpStatusCode.NotFound => UpdateLinkStatus.NotAvailable,
        (System.Net.HttpStatusCode)429 => UpdateLinkStatus.RateLimited,
        _ => UpdateLinkStatus.NetworkError,
    };

    /// <summary>
    /// For example, "  abc " gives "abc", while null, "" or "   " gives null.
    /// </summary>
    private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private sealed class LicenseRequest
    {
        [JsonPropertyName("signed_license")]
        public string SignedLicense { get; set; } = UpdateResources.StringTable.Text19();
        [JsonPropertyName("email")]
        public string Email { get; set; } = UpdateResources.StringTable.Text19();
        [JsonPropertyName("format")]
        public string Format { get; set; } = UpdateResources.StringTable.StoredText374();
        [JsonPropertyName("version")]
        public string Version { get; set; } = UpdateResources.StringTable.StoredText375();
    }

    private sealed class LinkPayload
    {
        [JsonPropertyName("url")]
        public string? Url { get; set; }
        [JsonPropertyName("expiresAt")]
        public DateTimeOffset? ExpiresAt { get; set; }
        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }
        /// <summary>
        /// Size is a non-nullable long, so a reply without size deserializes as 0 instead of
        /// failing.
        /// </summary>
        [JsonPropertyName("size")]
        public long Size { get; set; }
    }

    private sealed class ErrorResponse
    {
        [JsonPropertyName("error")]
        public string? Error { get; set; }
        [JsonPropertyName("message")]
        public string? Message { get; set; }
        [JsonPropertyName("updatesUntil")]
        public DateTimeOffset? UpdatesUntil { get; set; }
    }
}
