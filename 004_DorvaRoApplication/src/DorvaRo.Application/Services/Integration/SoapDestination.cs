using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// Sends each record as a SOAP 1.1 or 1.2 envelope: the JSON model becomes the request element
/// (<c>operation</c> in <c>namespace</c>), one child element per member — a dotted name or a nested
/// object nests, an array repeats — and the action travels in the <c>SOAPAction</c> header (1.1) or
/// the content type's <c>action</c> parameter (1.2). A SOAP Fault is a rejection; the settings are
/// the ones a WSDL operation fills (<see cref="WsdlReader"/>).
/// </summary>
public sealed class SoapDestination : IIntegrationDestination, IAsyncDisposable
{
    const int MaxResponseBytes = 4 * 1024 * 1024;

    static readonly XNamespace Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";
    static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    public static readonly DestinationField[] Fields =
    [
        new("address", "dest.soap.f.url", DestinationFieldKind.Text, "", null, "dest.soap.f.url.h"),
        new("soapVersion", "dest.soap.f.version", DestinationFieldKind.Choice, "1.1", ["1.1", "1.2"], "dest.soap.f.version.h"),
        new("soapAction", "dest.soap.f.action", DestinationFieldKind.Text, "", null, "dest.soap.f.action.h"),
        new("operation", "dest.soap.f.element", DestinationFieldKind.Text, "", null, "dest.soap.f.element.h"),
        new("namespace", "dest.soap.f.ns", DestinationFieldKind.Text, "", null, "dest.soap.f.ns.h"),
        new("qualifyChildren", "dest.soap.f.qualify", DestinationFieldKind.Check, "true", null, "dest.soap.f.qualify.h", true),
        new("authentication", "dest.http.f.auth", DestinationFieldKind.Choice, "none", ["none", "basic", "bearer"], "dest.http.f.auth.h"),
        new("BasicUser", "dest.http.f.user", DestinationFieldKind.Text, "", null, "", false, "authentication=basic"),
        new(SecretNames.Password, "dest.http.f.pass", DestinationFieldKind.Secret, "", null, "", false, "authentication=basic"),
        new(SecretNames.Token, "dest.http.f.token", DestinationFieldKind.Secret, "", null, "", false, "authentication=bearer"),
        new("timeout", "dest.http.f.timeout", DestinationFieldKind.Number, "30", null, "dest.http.f.timeout.h", true),
        new("retries", "dest.http.f.retries", DestinationFieldKind.Number, "2", null, "dest.http.f.retries.h", true),
        new("protocol", "dest.http.f.https", DestinationFieldKind.Choice, "https", ["https", "httpdown"], "dest.http.f.protocol.h", true),
    ];

    readonly IntegrationDestination _config;
    readonly IReadOnlyDictionary<string, string> _secrets;
    readonly HttpClient _http;
    readonly string _address;
    readonly bool _soap12;
    readonly string _action;
    readonly XNamespace _ns;
    readonly string _element;
    readonly bool _qualify;
    readonly string _auth;
    readonly int _retries;

    public SoapDestination(IntegrationDestination config, IReadOnlyDictionary<string, string> secrets,
        HttpMessageHandler? handler = null)
    {
        _config = config;
        _secrets = secrets;
        _address = config.Get("address");
        _soap12 = config.Get("soapVersion", "1.1") == "1.2";
        _action = config.Get("soapAction");
        _ns = config.Get("namespace");
        _element = config.Get("operation");
        _qualify = config.GetBool("qualifyChildren", true);
        _auth = config.Get("authentication", "none").ToLowerInvariant();
        _retries = Math.Clamp(config.GetInt("retries", 2), 0, 10);
        var timeout = Math.Clamp(config.GetInt("timeout", 30), 1, 600);
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false },
            disposeHandler: handler is null)
        {
            Timeout = TimeSpan.FromSeconds(timeout),
            MaxResponseContentBufferSize = MaxResponseBytes
        };
    }

    /// <summary>One envelope per request, so a fault maps to exactly one row.</summary>
    public int PreferredBatchSize => 1;

    public string Describe() => $"SOAP {(_soap12 ? "1.2" : "1.1")} {_address} {_element}";

    public static IReadOnlyList<string> Validate(IntegrationDestination config)
    {
        var p = new List<string>();
        if (!Uri.TryCreate(config.Get("address"), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            p.Add(Localizer.T("dest.soap.e.url"));
        else if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback
                 && !config.Get("protocol").Equals("httpdown", StringComparison.OrdinalIgnoreCase))
            p.Add(Localizer.T("dest.http.e.plain"));
        if (config.Get("soapVersion", "1.1") is not ("1.1" or "1.2"))
            p.Add(Localizer.T("dest.soap.e.version", config.Get("soapVersion")));
        var element = config.Get("operation");
        if (element.Length == 0)
            p.Add(Localizer.T("dest.soap.e.element"));
        else
        {
            try { XmlConvert.VerifyNCName(element); }
            catch (XmlException) { p.Add(Localizer.T("dest.soap.e.elementname", element)); }
        }
        var auth = config.Get("authentication", "none").ToLowerInvariant();
        if (auth is not ("none" or "basic" or "bearer"))
            p.Add(Localizer.T("dest.http.e.auth", config.Get("authentication")));
        else if (auth == "basic" && config.Get("BasicUser").Length == 0)
            p.Add(Localizer.T("dest.http.e.user"));
        return p;
    }

    /// <summary>The endpoint answers, and, when it publishes its WSDL, declares the configured action or
    /// request element.</summary>
    public async Task TestAsync(CancellationToken ct)
    {
        await RestDestination.ProbeConnectAsync(_address, ct).ConfigureAwait(false);
        IReadOnlyList<WsdlOperation> operations;
        try
        {
            operations = await WsdlReader.ReadAsync(_address.Contains('?') ? _address : _address + "?wsdl", ct).ConfigureAwait(false);
        }
        catch (IntegrationConfigException)
        {
            return; // no WSDL published there: reachability is all that can be checked
        }
        if (!operations.Any(o => (_action.Length > 0 && o.SoapAction == _action) || o.Element == _element))
            throw new IntegrationConfigException(Localizer.T("dest.soap.e.notfound", _action.Length > 0 ? _action : _element,
                string.Join(", ", operations.Select(o => o.Name).Take(12))));
    }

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
        var envelope = Encoding.UTF8.GetBytes(BuildEnvelope(item.Payload));
        for (var attempt = 0;; attempt++)
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, _address);
            msg.Content = new ByteArrayContent(envelope);
            if (_soap12)
            {
                var type = new MediaTypeHeaderValue("application/soap+xml") { CharSet = "utf-8" };
                if (_action.Length > 0) type.Parameters.Add(new NameValueHeaderValue("action", "\"" + _action + "\""));
                msg.Content.Headers.ContentType = type;
            }
            else
            {
                msg.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
                msg.Headers.TryAddWithoutValidation("SOAPAction", "\"" + _action + "\"");
            }
            RestDestination.ApplyHeaders(msg, _config, item);
            RestDestination.ApplyAuth(msg, _auth, _config, _secrets);
            var outcome = await RestDestination.ExchangeAsync(_http, msg, attempt, _retries, ct, Classify).ConfigureAwait(false);
            if (outcome is null) continue;
            return outcome;
        }
    }

    /// <summary>A SOAP Fault in the answer, whatever the status, is the service refusing the record.</summary>
    static DeliveryResult? Classify(HttpStatusCode status, string body)
    {
        if (body.IndexOf("Fault", StringComparison.Ordinal) < 0) return null;
        try
        {
            var fault = XDocument.Parse(body).Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
            if (fault is null) return null;
            var reason = fault.Descendants().FirstOrDefault(e => e.Name.LocalName is "faultstring" or "Text")?.Value
                         ?? fault.Value;
            return DeliveryResult.Rejected(Localizer.T("dest.soap.e.fault", reason.Trim()));
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>The envelope of one record. Exposed so the wire shape is testable without a network.</summary>
    public string BuildEnvelope(byte[] payload)
    {
        JsonObject model;
        try
        {
            model = JsonNode.Parse(payload) as JsonObject
                    ?? throw new FormatException(Localizer.T("dest.http.e.jsonobj"));
        }
        catch (System.Text.Json.JsonException x) { throw new FormatException(Localizer.T("dest.http.e.json", x.Message)); }

        XNamespace env = _soap12 ? Soap12 : Soap11;
        var request = new XElement(_ns + _element);
        foreach (var member in model)
            Add(request, member.Key.Split('.'), 0, member.Value);
        var document = new XDocument(
            new XElement(env + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", env.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
                new XElement(env + "Body", request)));
        if (_ns != XNamespace.None) request.Add(new XAttribute(XNamespace.Xmlns + "m", _ns.NamespaceName));
        using var writer = new Utf8StringWriter();
        document.Save(writer, SaveOptions.DisableFormatting);
        return writer.ToString();
    }

    void Add(XElement parent, string[] path, int index, JsonNode? value)
    {
        XName name = (_qualify ? _ns : XNamespace.None) + XmlConvert.EncodeLocalName(path[index]);
        if (index < path.Length - 1)
        {
            var next = parent.Element(name) ?? new XElement(name);
            if (next.Parent is null) parent.Add(next);
            Add(next, path, index + 1, value);
            return;
        }
        switch (value)
        {
            case null:
                parent.Add(new XElement(name, new XAttribute(Xsi + "nil", "true")));
                break;
            case JsonArray items:
                foreach (var entry in items)
                    Add(parent, path, index, entry);
                break;
            case JsonObject nested:
                var element = new XElement(name);
                foreach (var member in nested)
                    Add(element, [member.Key], 0, member.Value);
                parent.Add(element);
                break;
            default:
                var scalar = (JsonValue)value;
                parent.Add(new XElement(name, scalar.TryGetValue<string>(out var text) ? text : scalar.ToJsonString()));
                break;
        }
    }

    sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }

    public ValueTask DisposeAsync() { _http.Dispose(); return default; }
}
