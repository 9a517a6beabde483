using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// Sends each record to an HTTP/REST endpoint: one request per record, the JSON model as the body
/// (or form-encoded), headers and query parameters templated from the record's values. The outcome
/// is classified by status: 2xx confirmed; 429/503 retried, then not sent; a gateway error or a
/// timeout leaves the outcome unknown; any other status is a rejection. Settings are the ones a
/// pasted curl command fills (<see cref="CurlCommand"/>).
/// </summary>
public sealed class RestDestination : IIntegrationDestination, IAsyncDisposable
{
    const int MaxResponseBytes = 4 * 1024 * 1024;

    public static readonly DestinationField[] Fields =
    [
        new("address", "dest.http.f.url", DestinationFieldKind.Text, "", null, "dest.http.f.url.h"),
        new("method", "dest.http.f.method", DestinationFieldKind.Choice, "POST",
            ["POST", "PUT", "PATCH", "DELETE", "GET"], "dest.http.f.method.h"),
        new("contentType", "dest.http.f.ctype", DestinationFieldKind.Choice, "application/json",
            ["application/json", "application/x-www-form-urlencoded"], "dest.http.f.ctype.h"),
        new("authentication", "dest.http.f.auth", DestinationFieldKind.Choice, "none",
            ["none", "basic", "bearer", "apikey", "apikeyquery", "clientcert"], "dest.http.f.auth.h"),
        new("BasicUser", "dest.http.f.user", DestinationFieldKind.Text, "", null, "", false, "authentication=basic"),
        new(SecretNames.Password, "dest.http.f.pass", DestinationFieldKind.Secret, "", null, "", false, "authentication=basic"),
        new(SecretNames.Token, "dest.http.f.token", DestinationFieldKind.Secret, "", null, "", false, "authentication=bearer"),
        new("ApiKeyHeader", "dest.http.f.apikeyname", DestinationFieldKind.Text, "api-key", null, "dest.http.f.apikeyname.h", false,
            "authentication=apikey,apikeyquery"),
        new(SecretNames.HeaderValue, "dest.http.f.apikey", DestinationFieldKind.Secret, "", null, "", false, "authentication=apikey,apikeyquery"),
        new("certificate", "dest.http.f.cert", DestinationFieldKind.Text, "", null, "dest.http.f.cert.h", false, "authentication=clientcert"),
        new("timeout", "dest.http.f.timeout", DestinationFieldKind.Number, "30", null, "dest.http.f.timeout.h", true),
        new("retries", "dest.http.f.retries", DestinationFieldKind.Number, "2", null, "dest.http.f.retries.h", true),
        new("protocol", "dest.http.f.https", DestinationFieldKind.Choice, "https", ["https", "httpdown"], "dest.http.f.protocol.h", true),
    ];

    static readonly string[] Methods = ["POST", "PUT", "PATCH", "DELETE", "GET"];
    static readonly string[] Styles = ["none", "basic", "bearer", "apikey", "apikeyquery", "clientcert"];

    readonly IntegrationDestination _config;
    readonly IReadOnlyDictionary<string, string> _secrets;
    readonly HttpClient _http;
    readonly string _address;
    readonly HttpMethod _method;
    readonly string _contentType;
    readonly string _auth;
    readonly int _retries;

    public RestDestination(IntegrationDestination config, IReadOnlyDictionary<string, string> secrets,
        HttpMessageHandler? handler = null)
    {
        _config = config;
        _secrets = secrets;
        _address = config.Get("address");
        _method = new HttpMethod(config.Get("method", "POST").ToUpperInvariant());
        _contentType = config.Get("contentType", "application/json").ToLowerInvariant();
        _auth = config.Get("authentication", "none").ToLowerInvariant();
        _retries = Math.Clamp(config.GetInt("retries", 2), 0, 10);
        var timeout = Math.Clamp(config.GetInt("timeout", 30), 1, 600);
        var h = handler;
        if (h is null)
        {
            var own = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            if (_auth == "clientcert")
                own.ClientCertificates.Add(FindCertificate(config.Get("certificate")));
            h = own;
        }
        _http = new HttpClient(h, disposeHandler: handler is null)
        {
            Timeout = TimeSpan.FromSeconds(timeout),
            MaxResponseContentBufferSize = MaxResponseBytes
        };
    }

    /// <summary>One request per record, so each outcome maps to exactly one row.</summary>
    public int PreferredBatchSize => 1;

    public string Describe() => $"REST {_method.Method} {_address}";

    public static IReadOnlyList<string> Validate(IntegrationDestination config)
    {
        var p = new List<string>();
        var address = config.Get("address");
        // Placeholders may stand in the path: the part before the first one must be a URL.
        if (!Uri.TryCreate(address.Split('{')[0], UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            p.Add(Localizer.T("dest.http.e.url"));
        else if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback
                 && !config.Get("protocol").Equals("httpdown", StringComparison.OrdinalIgnoreCase))
            p.Add(Localizer.T("dest.http.e.plain"));
        if (!Methods.Contains(config.Get("method", "POST").ToUpperInvariant()))
            p.Add(Localizer.T("dest.http.e.method", config.Get("method"), string.Join(", ", Methods)));
        var auth = config.Get("authentication", "none").ToLowerInvariant();
        if (!Styles.Contains(auth))
            p.Add(Localizer.T("dest.http.e.auth", config.Get("authentication")));
        else if (auth == "basic" && config.Get("BasicUser").Length == 0)
            p.Add(Localizer.T("dest.http.e.user"));
        else if (auth == "clientcert" && config.Get("certificate").Length == 0)
            p.Add(Localizer.T("dest.http.e.cert"));
        foreach (var x in config.Headers.Where(x => x.Name.Trim().Length == 0 && x.Value.Trim().Length > 0))
            p.Add(Localizer.T("dest.http.e.hnoname", x.Value));
        return p;
    }

    public Task TestAsync(CancellationToken ct) => ProbeConnectAsync(_address, ct);

    public async Task<IReadOnlyList<DeliveryResult>> SendAsync(IReadOnlyList<DeliveryEnvelope> batch, CancellationToken ct)
    {
        var results = new DeliveryResult[batch.Count];
        for (var i = 0; i < batch.Count; i++)
        {
            try { results[i] = await SendOneAsync(batch[i], ct).ConfigureAwait(false); }
            catch (FormatException x) { results[i] = DeliveryResult.NotSent(x.Message); }
        }
        return results;
    }

    async Task<DeliveryResult> SendOneAsync(DeliveryEnvelope item, CancellationToken ct)
    {
        var url = BuildUrl(item);
        var hasBody = _method != HttpMethod.Get && _method.Method != "DELETE";
        var body = hasBody ? BuildBody(item.Payload) : null;
        for (var attempt = 0;; attempt++)
        {
            using var msg = new HttpRequestMessage(_method, url);
            if (body is not null)
            {
                msg.Content = new ByteArrayContent(body);
                msg.Content.Headers.ContentType = new MediaTypeHeaderValue(_contentType) { CharSet = "utf-8" };
            }
            ApplyHeaders(msg, _config, item);
            ApplyAuth(msg, _auth, _config, _secrets);
            var outcome = await ExchangeAsync(_http, msg, attempt, _retries, ct).ConfigureAwait(false);
            if (outcome is null) continue;
            return outcome;
        }
    }

    /// <summary>The address with its placeholders filled (escaped) and the query parameters appended.</summary>
    string BuildUrl(DeliveryEnvelope item)
    {
        var url = IntegrationTemplate.Resolve(_address, item.ModelValues, Uri.EscapeDataString);
        var query = _config.Query.Where(q => q.Name.Trim().Length > 0)
            .Select(q => (Name: q.Name.Trim(), Value: IntegrationTemplate.Resolve(q.Value, item.ModelValues)))
            .ToList();
        if (_auth == "apikeyquery")
            query.Add((_config.Get("ApiKeyHeader", "api-key"), Secret(_secrets, SecretNames.HeaderValue)));
        if (query.Count == 0) return url;
        return url + (url.Contains('?') ? "&" : "?")
                   + string.Join("&", query.Select(q => Uri.EscapeDataString(q.Name) + "=" + Uri.EscapeDataString(q.Value)));
    }

    /// <summary>The record as the request body: the JSON model itself, or its members form-encoded.</summary>
    byte[] BuildBody(byte[] payload)
    {
        if (_contentType != "application/x-www-form-urlencoded") return payload;
        JsonObject model;
        try
        {
            model = JsonNode.Parse(payload) as JsonObject
                    ?? throw new FormatException(Localizer.T("dest.http.e.jsonobj"));
        }
        catch (System.Text.Json.JsonException x) { throw new FormatException(Localizer.T("dest.http.e.json", x.Message)); }
        var form = string.Join("&", model.Select(m => Uri.EscapeDataString(m.Key) + "=" + Uri.EscapeDataString(
            m.Value is JsonValue v && v.TryGetValue<string>(out var s) ? s : m.Value?.ToJsonString() ?? "")));
        return Encoding.UTF8.GetBytes(form);
    }

    /// <summary>Adds the destination's headers, their values templated from the record.</summary>
    internal static void ApplyHeaders(HttpRequestMessage msg, IntegrationDestination config, DeliveryEnvelope item)
    {
        foreach (var x in config.Headers.Where(x => x.Name.Trim().Length > 0))
        {
            var v = IntegrationTemplate.Resolve(x.Value, item.ModelValues);
            if (v.Any(c => c < ' ' && c != '\t'))
                throw new FormatException(Localizer.T("dest.http.e.hvalue", x.Name.Trim()));
            if (!msg.Headers.TryAddWithoutValidation(x.Name.Trim(), v))
                msg.Content?.Headers.TryAddWithoutValidation(x.Name.Trim(), v);
        }
    }

    internal static void ApplyAuth(HttpRequestMessage msg, string style, IntegrationDestination config,
        IReadOnlyDictionary<string, string> secrets)
    {
        switch (style)
        {
            case "bearer":
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Secret(secrets, SecretNames.Token));
                break;
            case "basic":
                msg.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(config.Get("BasicUser") + ":" + Secret(secrets, SecretNames.Password))));
                break;
            case "apikey":
                msg.Headers.TryAddWithoutValidation(config.Get("ApiKeyHeader", "api-key"), Secret(secrets, SecretNames.HeaderValue));
                break;
        }
    }

    /// <summary>Sends one request and classifies the answer; null means "retry now" (the delay is already
    /// waited).</summary>
    internal static async Task<DeliveryResult?> ExchangeAsync(HttpClient http, HttpRequestMessage msg, int attempt, int retries,
        CancellationToken ct, Func<HttpStatusCode, string, DeliveryResult?>? classify = null)
    {
        HttpResponseMessage response;
        string text;
        try
        {
            response = await http.SendAsync(msg, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { return DeliveryResult.Unknown(Localizer.T("dest.http.e.timeout")); }
        catch (HttpRequestException x)
        {
            var retryable = x.InnerException is SocketException s && s.SocketErrorCode
                                is SocketError.NetworkUnreachable or SocketError.ConnectionRefused
                                or SocketError.HostUnreachable or SocketError.HostNotFound
                            || x.InnerException is WebException { Status: WebExceptionStatus.NameResolutionFailure
                                or WebExceptionStatus.ConnectFailure or WebExceptionStatus.SecureChannelFailure };
            if (retryable && attempt < retries) { await DelayBeforeRetryAsync(attempt, null, ct).ConfigureAwait(false); return null; }
            return retryable
                ? DeliveryResult.NotSent(Localizer.T("dest.http.e.transport", x.Message))
                : DeliveryResult.Unknown(Localizer.T("dest.http.e.aborted", x.Message));
        }
        using var _ = response;
        var status = response.StatusCode;
        var code = (int)status;
        if (code is 429 or 503 && attempt < retries)
        {
            await DelayBeforeRetryAsync(attempt, response.Headers.RetryAfter, ct).ConfigureAwait(false);
            return null;
        }
        if (classify?.Invoke(status, text) is { } special) return special;
        if (code is >= 200 and < 300) return DeliveryResult.Confirmed(Excerpt(text));
        if (code is 429 or 503) return DeliveryResult.NotSent(Localizer.T("dest.http.e.busy", code));
        if (code is 408 or 500 or 502 or 504)
            return DeliveryResult.Unknown(Localizer.T("dest.http.e.unknown", code, Excerpt(text)));
        return DeliveryResult.Rejected(Localizer.T("dest.http.e.http", code) + (text.Length > 0 ? " " + Excerpt(text) : ""));
    }

    static string Excerpt(string text) => text.Length <= 300 ? text : text[..300] + "…";

    /// <summary>Proves the endpoint's host accepts connections (and, for https, completes the TLS
    /// handshake) without sending a request. The address may hold placeholders: only its part before the
    /// first one is used.</summary>
    public static async Task ProbeConnectAsync(string address, CancellationToken ct)
    {
        if (!Uri.TryCreate(address.Split('{')[0], UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new IntegrationConfigException(Localizer.T("dest.http.e.url"));
        using var client = new TcpClient();
        var connect = client.ConnectAsync(uri.Host, uri.Port);
        var timeout = Task.Delay(TimeSpan.FromSeconds(15), ct);
        if (await Task.WhenAny(connect, timeout).ConfigureAwait(false) != connect)
        {
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException(Localizer.T("dest.http.e.probe", uri.Host, uri.Port));
        }
        await connect.ConfigureAwait(false);
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsClientAsync(uri.Host).ConfigureAwait(false);
        }
    }

    /// <summary>Waits before a retry: the server's Retry-After when it gave one (at most a minute),
    /// otherwise an exponential back-off of 1, 2, 4… seconds capped at 30.</summary>
    public static Task DelayBeforeRetryAsync(int attempt, RetryConditionHeaderValue? retryAfter, CancellationToken ct)
    {
        TimeSpan delay;
        if (retryAfter?.Delta is { } delta) delay = delta;
        else if (retryAfter?.Date is { } date) delay = date - DateTimeOffset.UtcNow;
        else delay = TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, attempt)));
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        if (delay > TimeSpan.FromMinutes(1)) delay = TimeSpan.FromMinutes(1);
        return Task.Delay(delay, ct);
    }

    /// <summary>A client certificate with a private key, by thumbprint or subject, from the user's then the
    /// machine's personal store.</summary>
    static X509Certificate2 FindCertificate(string reference)
    {
        var wanted = reference.Replace(" ", "").Trim();
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            var match = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey
                && (c.Thumbprint.Equals(wanted, StringComparison.OrdinalIgnoreCase)
                    || c.Subject.IndexOf(reference.Trim(), StringComparison.OrdinalIgnoreCase) >= 0));
            if (match is not null) return match;
        }
        throw new IntegrationConfigException(Localizer.T("dest.http.e.certmissing", reference));
    }

    static string Secret(IReadOnlyDictionary<string, string> secrets, string key) =>
        secrets.TryGetValue(key, out var v) ? v : "";

    public ValueTask DisposeAsync() { _http.Dispose(); return default; }
}
