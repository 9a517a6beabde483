using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace BrokerDestinations;

/// <summary>The connection work the document-store connectors share: ports and extra parameters of a profile,
/// and the HTTP calls of the stores that speak REST (Elasticsearch, Couchbase).</summary>
public static class ConnectionHelper
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(100) };

    /// <summary>How many documents one read asks the store for.</summary>
    public static int ReadPageSize => 1000;

    public static int ResolvePort(ConnectionProfile profile)
        => profile.Port > 0 ? profile.Port : profile.Type.DefaultPort();

    /// <summary>The value of <paramref name="name"/> in the profile's <c>key=value;key=value</c> extra parameters.</summary>
    public static string? FindExtraParam(ConnectionProfile profile, string name)
    {
        foreach (var pair in (profile.ExtraParams ?? string.Empty).Split(';'))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0 && pair[..eq].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return pair[(eq + 1)..].Trim();
        }
        return null;
    }

    public static ConnectionTestResult ToFailedResult(Exception ex)
        => ConnectionTestResult.Fail(ex.GetBaseException().Message);

    public static JsonNode? ConvertToJsonNode(object? value) => value switch
    {
        null or DBNull => null,
        JsonNode node => node.DeepClone(),
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        DateTime d => JsonValue.Create(d.ToString("o", CultureInfo.InvariantCulture)),
        DateTimeOffset d => JsonValue.Create(d.ToString("o", CultureInfo.InvariantCulture)),
        byte[] bytes => JsonValue.Create(Convert.ToBase64String(bytes)),
        Guid g => JsonValue.Create(g.ToString()),
        sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal
            => JsonNode.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!),
        _ => JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture))
    };

    /// <summary>The store's base address: http, or https when the profile's extra parameters ask for ssl.</summary>
    public static string BuildUrl(ConnectionProfile profile, int? port)
    {
        var ssl = FindExtraParam(profile, "ssl") ?? FindExtraParam(profile, "https");
        var scheme = ssl is not null && (ssl == "1" || ssl.Equals("true", StringComparison.OrdinalIgnoreCase)) ? "https" : "http";
        return $"{scheme}://{profile.Host.Trim()}:{port ?? ResolvePort(profile)}";
    }

    /// <summary>A request with the profile's basic credentials; the body goes as JSON, or as form fields.</summary>
    public static HttpRequestMessage BuildRequest(HttpMethod method, string url, ConnectionProfile profile, JsonNode? body, bool json)
    {
        var request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrEmpty(profile.Username))
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(profile.Username + ":" + profile.Password)));
        if (body is null) return request;
        request.Content = json || body is not JsonObject fields
            ? new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            : new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key,
                f.Value is JsonValue v && v.TryGetValue<string>(out var s) ? s : f.Value?.ToJsonString() ?? string.Empty)));
        return request;
    }

    /// <summary>Sends the request and reads the JSON answer; a refused request throws with its status first ("HTTP 404 …").</summary>
    public static async Task<JsonNode?> SendRequestAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using (request)
        using (var response = await Http.SendAsync(request, ct).ConfigureAwait(false))
        {
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {text}");
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }
    }
}
