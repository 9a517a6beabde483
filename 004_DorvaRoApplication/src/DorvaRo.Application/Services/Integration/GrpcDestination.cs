/*
 * Delivers each row to a unary gRPC method over HTTP/2 without generated stubs. The constructor
 * loads the proto schema and resolves the configured rpc, and Validate checks the same settings
 * before use. SendAsync sends rows one at a time through SendOneAsync, which encodes the row's
 * JSON payload with BuildFrame and posts it with transport, custom and authentication headers. The
 * reply is mapped first by HTTP status and then by its grpc-status header to a confirmed, rejected
 * or unknown result, with a bounded number of retries for connect failures, throttling and
 * statuses 8 and 14. All sends share one HttpClient, which DisposeAsync releases.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// Sends rows to a gRPC endpoint, no binary dependencies: requests are translated
/// from the JSON model values by <see cref="ProtoSchema"/>, sent as unary <c>POST /Service/Method</c>
/// over HTTP/2 with an <c>application/grpc</c> body, and every
/// failure — including the HTTP/200-with-<c>grpc-status</c> convention — is classified by its
/// gRPC status code. Only unary methods are accepted.
/// </summary>
public sealed class GrpcDestination : IIntegrationDestination, IAsyncDisposable
{
    /// <summary>
    /// Passed to MaxResponseContentBufferSize, so HttpClient buffers at most 4 * 1024 * 1024 bytes
    /// of any reply.
    /// </summary>
    const int MaxResponseBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Setting descriptors for this destination. The auth choices are the same four values that
    /// Validate accepts and ApplyAuth handles. Entries with a trailing condition such as
    /// "auth=bearer" belong to one auth choice.
    /// </summary>
    public static readonly DestinationField[] Fields =
    [
        new("endpoint", "dest.grpc.f.endpoint", DestinationFieldKind.Text, "",
            null, "dest.grpc.f.endpoint.h"),
        new("schema", "dest.grpc.f.schema", DestinationFieldKind.Text, "",
            null, "dest.grpc.f.schema.h"),
        new("rpc", "dest.grpc.f.rpc", DestinationFieldKind.Text, "",
            null, "dest.grpc.f.rpc.h"),
        new("auth", "dest.grpc.f.auth", DestinationFieldKind.Choice, "none",
            ["none", "bearer", "basic", "header"], "dest.grpc.f.auth.h"),
        new(SecretNames.Token, "dest.grpc.f.token", DestinationFieldKind.Secret, "", null, "", false, "auth=bearer"),
        new("username", "dest.http.f.user", DestinationFieldKind.Text, "", null, "", false, "auth=basic"),
        new(SecretNames.Password, "dest.http.f.pass", DestinationFieldKind.Secret, "", null, "", false, "auth=basic"),
        new("hname", "dest.http.f.hname", DestinationFieldKind.Text, "", null, "dest.grpc.f.hname.h", false, "auth=header"),
        new(SecretNames.HeaderValue, "dest.http.f.hvalue", DestinationFieldKind.Secret, "", null, "", false, "auth=header"),
        new("includes", "dest.grpc.f.includes", DestinationFieldKind.Text, "", null, "dest.grpc.f.includes.h", true),
        new("timeout", "dest.http.f.timeout", DestinationFieldKind.Number, "60", null, "dest.grpc.f.timeout.h", true),
        new("retries", "dest.http.f.retries", DestinationFieldKind.Number, "2", null, "dest.grpc.f.retries.h", true),
        new("insecure", "dest.http.f.https", DestinationFieldKind.Check, "false", null, "dest.grpc.f.insecure.h", true)
    ];

    readonly IntegrationDestination _config;
    readonly IReadOnlyDictionary<string, string> _secrets;
    readonly HttpClient _http;
    readonly string _address;
    readonly ProtoSchema _schema;
    readonly ProtoMethod _method;
    readonly string _auth;
    readonly int _retries;
    readonly int _timeoutSeconds;

    public GrpcDestination(IntegrationDestination config, IReadOnlyDictionary<string, string> secrets,
        HttpMessageHandler? handler = null)
    {
        _config = config;
        _secrets = secrets;
        _address = config.Get("endpoint").TrimEnd('/');
        // Loading the schema and resolving the rpc here makes construction fail with
        // IntegrationConfigException when the rpc is not found, before any row is sent.
        _schema = Load(config);
        _method = _schema.FindMethod(config.Get("rpc"))
                  ?? throw new IntegrationConfigException(Localizer.T("dest.grpc.e.rpc", config.Get("rpc")));
        // Lowercased so ApplyAuth matches "Bearer" as "bearer". An unrecognised value matches no
        // case there, so no credentials are added.
        _auth = config.Get("auth", "none").ToLowerInvariant();
        // Kept to 0..10 extra attempts. For example, 2 allows up to three sends of the same frame.
        _retries = Math.Clamp(config.GetInt("retries", 2), 0, 10);
        // Kept to 1..600 seconds. This value feeds both the grpc-timeout header and the client
        // timeout.
        _timeoutSeconds = Math.Clamp(config.GetInt("timeout", 30), 1, 600);
        var h = handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false, UseCookies = false
        };
        // Only a handler created here is disposed with the client, so a handler passed in stays
        // with its caller. The client timeout is 5 seconds longer than grpc-timeout, which leaves
        // the server's own deadline room to answer first.
        _http = new HttpClient(h, disposeHandler: handler is null)
        {
            Timeout = TimeSpan.FromSeconds(_timeoutSeconds + 5),
            MaxResponseContentBufferSize = MaxResponseBytes
        };
    }

    /// <summary>One HTTP/2 stream per message: a remote stream failure then maps to exactly one row.</summary>
    public int PreferredBatchSize => 1;
    public string Describe() => $"gRPC {_address}/{_method.FullName}";
    /// <summary>What the row must provide, for the UI's mapping proposal.</summary>
    public IReadOnlyList<string> RequestFields => _schema.FieldNames(_method.InputType);

    /// <summary>
    /// The includes setting is a ';'-separated list that is trimmed, with empty entries dropped:
    /// "a.proto; ;b.proto" gives ["a.proto", "b.proto"].
    /// </summary>
    static ProtoSchema Load(IntegrationDestination e) =>
        ProtoSchema.Load(e.Get("schema"), e.Get("includes")
            .Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray());

    /// <summary>
    /// Collects every problem as a localized message instead of stopping at the first. An empty
    /// list means the settings passed all checks.
    /// </summary>
    public static IReadOnlyList<string> Validate(IntegrationDestination config)
    {
        var p = new List<string>();
        if (!Uri.TryCreate(config.Get("endpoint"), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            p.Add(Localizer.T("dest.grpc.e.endpoint"));
        else
        {
            // Plain http is accepted only for a loopback host or when insecure is checked.
            if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback && !config.GetBool("insecure"))
                p.Add(Localizer.T("dest.http.e.plain"));
            if (uri.AbsolutePath.Trim('/').Length > 0 || uri.Query.Length > 0)
                p.Add(Localizer.T("dest.grpc.e.endpoint.path"));
        }
        // The schema is loaded only when both schema and rpc are set. Load errors are caught below
        // and reported as ordinary problems.
        if (config.Get("schema").Length == 0) p.Add(Localizer.T("dest.grpc.e.schema"));
        else if (config.Get("rpc").Length == 0) p.Add(Localizer.T("dest.grpc.e.rpc.req"));
        else
        {
            try
            {
                var schema = Load(config);
                var m = schema.FindMethod(config.Get("rpc"));
                // Up to 12 available method names are listed to help pick the right rpc.
                if (m is null)
                    p.Add(Localizer.T("dest.grpc.e.rpc.missing", config.Get("rpc"),
                        string.Join(", ", schema.Methods.Select(x => x.FullName).Take(12))));
                else if (!m.IsUnary)
                    p.Add(Localizer.T("dest.grpc.e.unary", m.FullName));
            }
            catch (IntegrationConfigException ex) { p.Add(ex.Message); }
        }
        var auth = config.Get("auth", "none").ToLowerInvariant();
        if (auth is "bearer" or "basic" or "header")
        {
            // Only the non-secret parts are checked here: the basic username and the custom header
            // name.
            if (config.Get("username").Length == 0 && auth == "basic")
                p.Add(Localizer.T("dest.http.e.user"));
            if (config.Get("hname").Length == 0 && auth == "header")
                p.Add(Localizer.T("dest.http.e.hname"));
        }
        else if (auth != "none") p.Add(Localizer.T("dest.http.e.auth", config.Get("auth")));
        // Custom headers must not clash with headers SendOneAsync sets itself (grpc-*,
        // content-type, te, user-agent) or with HTTP/2 pseudo-headers starting with ':'. Names
        // ending in "-bin" are refused, since values are sent as plain text.
        foreach (var x in config.Headers.Where(x => x.Name.Trim().Length > 0))
        {
            var name = x.Name.Trim().ToLowerInvariant();
            if (name.StartsWith("grpc-", StringComparison.Ordinal) || name is "content-type" or "te" or "user-agent" || name.StartsWith(':'))
                p.Add(Localizer.T("dest.grpc.e.hreserved", x.Name));
            else if (name.EndsWith("-bin", StringComparison.Ordinal))
                p.Add(Localizer.T("dest.grpc.e.hbin", x.Name));
        }
        return p;
    }

    /// <summary>
    /// The test reuses the REST destination's connection probe on the trimmed address.
    /// </summary>
    public Task TestAsync(CancellationToken ct) => RestDestination.ProbeConnectAsync(_address, ct);

    public async Task<IReadOnlyList<DeliveryResult>> SendAsync(IReadOnlyList<DeliveryEnvelope> batch, CancellationToken ct)
    {
        // Results are index-aligned with the batch, one per envelope.
        var results = new DeliveryResult[batch.Count];
        for (var i = 0; i < batch.Count; i++)
        {
            // A FormatException, from bad JSON or a bad header value, fails only that row as
            // NotSent. Other exceptions propagate out of the whole batch.
            try { results[i] = await SendOneAsync(batch[i], ct).ConfigureAwait(false); }
            catch (FormatException x) { results[i] = DeliveryResult.NotSent(x.Message); }
        }
        return results;
    }

    /// <summary>The wire body of one request: the schema-encoded message with its 5-byte length-prefix
    /// (no compression). Exposed so the wire shape is testable without a network.</summary>
    public byte[] BuildFrame(byte[] payload)
    {
        JsonObject model;
        try
        {
            // A payload that is valid JSON but not an object, such as "[1,2]" or "null", becomes a
            // FormatException as well.
            model = JsonNode.Parse(payload) as JsonObject
                    ?? throw new FormatException(Localizer.T("dest.grpc.e.jsonobj"));
        }
        catch (System.Text.Json.JsonException x) { throw new FormatException(Localizer.T("dest.grpc.e.json", x.Message)); }
        var msg = _schema.Encode(_method.InputType, model);
        // gRPC framing: byte 0 is the compressed flag, left 0 by array initialisation, and bytes
        // 1–4 hold the big-endian length. A 3-byte message gives 00 00 00 00 03 followed by the 3
        // bytes, 8 bytes in all.
        var frame = new byte[5 + msg.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), (uint)msg.Length);
        msg.CopyTo(frame, 5);
        return frame;
    }

    async Task<DeliveryResult> SendOneAsync(DeliveryEnvelope item, CancellationToken ct)
    {
        // The frame is built once, so every retry sends the same bytes. If encoding fails here,
        // nothing is sent.
        var frame = BuildFrame(item.Payload);
        for (var attempt = 0;; attempt++)
        {
            // A fresh request is built on each attempt, because an HttpRequestMessage cannot be
            // sent twice.
            using var msg = new HttpRequestMessage(HttpMethod.Post,
                _address + "/" + _method.Service + "/" + _method.Name);
            msg.Version = new Version(2, 0);
            msg.Content = new ByteArrayContent(frame);
            msg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/grpc");
            // "TE: trailers" is required by gRPC over HTTP/2.
            msg.Headers.TE.Add(new TransferCodingWithQualityHeaderValue("trailers"));
            // gRPC timeout syntax, a number plus a unit: 30 becomes "30S", meaning seconds.
            msg.Headers.TryAddWithoutValidation("grpc-timeout", _timeoutSeconds + "S");
            msg.Headers.TryAddWithoutValidation("user-agent", "DorvaRo/1.0");
            foreach (var x in _config.Headers.Where(x => x.Name.Trim().Length > 0))
            {
                // Anything outside printable ASCII in a header value would make the
                // whole request unsendable.
                var v = IntegrationTemplate.Resolve(x.Value, item.ModelValues);
                if (v.Any(c => c < ' ' || c > '~'))
                    throw new FormatException(Localizer.T("dest.grpc.e.thvalue", x.Name.Trim()));
                // Header values are resolved per row from its model values, and header names are
                // lowercased.
                msg.Headers.TryAddWithoutValidation(x.Name.Trim().ToLowerInvariant(), v);
            }
            ApplyAuth(msg);
            HttpResponseMessage response;
            byte[] body;
            try
            {
                // ResponseContentRead buffers the whole reply, within the 4 MiB cap, before status
                // handling.
                response = await _http.SendAsync(msg, HttpCompletionOption.ResponseContentRead, ct)
                    .ConfigureAwait(false);
                body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) { return DeliveryResult.Unknown(Localizer.T("dest.grpc.e.tout")); }
            catch (HttpRequestException x)
            {
                // Only failures to reach the server at all count as retryable: refused,
                // unreachable, name resolution or TLS setup. Once retries run out these become
                // NotSent. Any other transport error becomes Unknown.
                var retryable = x.InnerException is SocketException s && s.SocketErrorCode
                                    is SocketError.NetworkUnreachable or SocketError.ConnectionRefused
                                    or SocketError.HostUnreachable or SocketError.HostNotFound
                                || x.InnerException is WebException { Status: WebExceptionStatus.NameResolutionFailure
                                    or WebExceptionStatus.ConnectFailure or WebExceptionStatus.SecureChannelFailure };
                if (retryable && attempt < _retries) { await RestDestination.DelayBeforeRetryAsync(attempt, null, ct).ConfigureAwait(false); continue; }
                return retryable
                    ? DeliveryResult.NotSent(Localizer.T("dest.http.e.transport", x.Message))
                    : DeliveryResult.Unknown(Localizer.T("dest.http.e.aborted", x.Message));
            }
            // Disposes the response when this iteration ends, whether it returns or continues.
            using var _ = response;

            // 429 and 503 wait, honouring Retry-After. On the last attempt they fall through to
            // the check below and end as Rejected, since only 500, 502 and 504 map to Unknown.
            if (response.StatusCode == (HttpStatusCode)429 || response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                if (attempt < _retries) { await RestDestination.DelayBeforeRetryAsync(attempt, response.Headers.RetryAfter, ct).ConfigureAwait(false); continue; }
            }
            // For any non-200 status, 500, 502 and 504 give Unknown and every other status gives
            // Rejected.
            if (response.StatusCode != HttpStatusCode.OK)
                return response.StatusCode is HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway
                    or HttpStatusCode.GatewayTimeout
                    ? DeliveryResult.Unknown(Localizer.T("dest.grpc.e.http", (int)response.StatusCode))
                    : DeliveryResult.Rejected(Localizer.T("dest.http.e.http", (int)response.StatusCode));

            // grpc-status travels in trailers on a full response, or in the initial headers on a
            // trailers-only one (error before any message) — both are allowed by the protocol.
            var grpcStatus = ReadHeader(response.Headers, "grpc-status");
            // A 200 without a parseable grpc-status leaves the outcome unknown.
            if (grpcStatus is null || !int.TryParse(grpcStatus, out var gs))
                return DeliveryResult.Unknown(Localizer.T("dest.grpc.e.nostatus"));
            if (gs == 0)
                return DeliveryResult.Confirmed(Localizer.T("dest.grpc.ok", Math.Max(0, body.Length - 5)));
            var msgText = ReadHeader(response.Headers, "grpc-message");
            // grpc-message is percent-encoded on the wire. It is decoded, then cut to 300
            // characters.
            var detail = msgText is { Length: > 0 } ? " " + SanitizeDetail(Uri.UnescapeDataString(msgText)) : "";
            var code = StatusName(gs);
            // In the final mapping, 3, 5–12 and 16 describe the request itself and give Rejected.
            // Others, such as 4 DEADLINE_EXCEEDED or 13 INTERNAL, give Unknown.
            if (gs is 8 or 14 && attempt < _retries)
            {
                await RestDestination.DelayBeforeRetryAsync(attempt, null, ct).ConfigureAwait(false);
                continue;
            }
            // 8 RESOURCE_EXHAUSTED and 14 UNAVAILABLE are retried; at the final attempt 14 leaves
            // the call outcome unknown.
            return gs switch
            {
                3 or 5 or 6 or 7 or 8 or 9 or 10 or 11 or 12 or 16 => DeliveryResult.Rejected(code + detail),
                _ => DeliveryResult.Unknown(Localizer.T("dest.grpc.e.status", code, detail))
            };
        }
    }

    /// <summary>
    /// Runs on each attempt's new request. "none" or any unrecognised value adds nothing.
    /// </summary>
    void ApplyAuth(HttpRequestMessage msg)
    {
        switch (_auth)
        {
            case "bearer":
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Secret(SecretNames.Token));
                break;
            case "basic":
                // Credentials are "user:password" as UTF-8, then Base64. For example, "a:b"
                // becomes "YTpi".
                msg.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_config.Get("username") + ":" + Secret(SecretNames.Password))));
                break;
            case "header":
                // The custom header name is lowercased, the same way as in Validate's header
                // checks.
                msg.Headers.TryAddWithoutValidation(_config.Get("hname").Trim().ToLowerInvariant(), Secret(SecretNames.HeaderValue));
                break;
        }
    }

    /// <summary>
    /// Only the first value of a repeated header is used.
    /// </summary>
    static string? ReadHeader(HttpHeaders headers, string name) =>
        headers.TryGetValues(name, out var v) ? v.FirstOrDefault() : null;

    /// <summary>
    /// A 500-character message becomes its first 300 characters plus "…".
    /// </summary>
    static string SanitizeDetail(string text) => text.Length <= 300 ? text : text[..300] + "…";

    /// <summary>The standard gRPC status codes.</summary>
    public static string StatusName(int status) => status switch
    {
        0 => "OK",
        1 => "dest.grpc.s1.cancelled",
        2 => "dest.grpc.s2.unknown",
        3 => "dest.grpc.s3.arg",
        4 => "dest.grpc.s4.deadline",
        5 => "dest.grpc.s5.found",
        6 => "dest.grpc.s6.exists",
        7 => "dest.grpc.s7.perm",
        8 => "dest.grpc.s8.exhausted",
        9 => "dest.grpc.s9.pre",
        10 => "dest.grpc.s10.abort",
        11 => "dest.grpc.s11.range",
        12 => "dest.grpc.s12.impl",
        13 => "dest.grpc.s13.intern",
        14 => "dest.grpc.s14.unavail",
        15 => "dest.grpc.s15.data",
        16 => "dest.grpc.s16.auth",
        _ => $"dest.grpc.s.other{status}"
    };

    /// <summary>
    /// A missing secret yields an empty string, so the request is still sent, with an empty
    /// credential.
    /// </summary>
    string Secret(string key) => _secrets.TryGetValue(key, out var v) ? v : "";

    /// <summary>
    /// Disposing the client also disposes the handler only when the constructor created it.
    /// </summary>
    public ValueTask DisposeAsync() { _http.Dispose(); return ValueTask.CompletedTask; }
}
