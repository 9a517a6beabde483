using System.Net.Http.Headers;
using System.Text;
using DorvaRo.Infrastructure.Services;

namespace DorvaRo.Infrastructure.Observability;

// One catalog of the OTLP/HTTP destinations DorvaRo can be pointed at. Every
// one of them is just an OTLP endpoint - the client never changes, only the
// base URL and how the collector authenticates - so the Settings page offers
// them as presets and every caller resolves a backend through here instead of
// guessing from a raw URL.
public sealed record TelemetryBackend(
    string Id,
    string Label,
    string EndpointExample,
    string Auth,
    string HeaderName,
    string Scheme,
    string Temporality,
    string Note)
{
    public const string AuthNone = "none";
    public const string AuthBearer = "bearer";
    public const string AuthHeader = "header";
    public const string AuthBasic = "basic";

    public const string Cumulative = "cumulative";
    public const string Delta = "delta";

    public static readonly IReadOnlyList<TelemetryBackend> All =
    [
        new(TelemetrySettings.DefaultBackend, "Local OpenTelemetry Collector",
            "http://localhost:4318", AuthNone, "", "",
            Cumulative, "any OTLP/HTTP receiver on this machine, no credentials"),
        new("axiom", "Axiom",
            "https://api.axiom.co", AuthBearer, "", "",
            Cumulative, "set Dataset to the service name"),
        new("honeycomb", "Honeycomb",
            "https://api.honeycomb.io", AuthHeader, "x-honeycomb-team", "",
            Delta, "single team \u2022 keeps delta metrics"),
        new("dynatrace", "Dynatrace",
            "https://<environment-id>.live.dynatrace.com/api/v2/otlp", AuthHeader, "Authorization", "Api-Token",
            Delta, ""),
        new("newrelic", "New Relic",
            "https://otlp.nr-data.net", AuthHeader, "api-key", "",
            Delta, "EU data centre: https://otlp.eu01.nr-data.net"),
        new("grafana-cloud", "Grafana Cloud",
            "https://otlp-gateway-<region>.grafana.net/otlp", AuthBasic, "", "",
            Cumulative, "user \u2022 API token"),
        new("elastic", "Elastic Cloud",
            "https://<project>.apm.<region>.cloud.es.io", AuthHeader, "Authorization", "Bearer",
            Cumulative, ""),
        new("azure", "Azure Monitor",
            "https://your-stamp.in.applicationinsights.azure.com/v1.1/OTLP", AuthNone, "", "",
            Cumulative, "send it to the collector this page lists, and leave this setting off"),
    ];

    /// <summary>
    /// An unknown, null or differently spelt id never yields null. It falls back to All[0], the
    /// local collector entry.
    /// </summary>
    public static TelemetryBackend Find(string id) =>
        All.FirstOrDefault(b => b.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    // Every request header the export needs: the backend's auth credential,
    // then whatever the operator spelt out in the headers environment variable.
    public static IReadOnlyList<KeyValuePair<string, string>> Headers(TelemetrySettings settings, string secret)
    {
        // Names compare case-insensitively, so a name that appears twice replaces the earlier
        // entry instead of being sent twice.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // With an empty secret no credential header is added, whatever auth mode is selected.
        if (secret.Length > 0)
        {
            switch ((settings.Auth ?? "").ToLowerInvariant())
            {
                case AuthBearer:
                    headers["Authorization"] = "Bearer " + secret;
                    break;

                case AuthHeader: {
                    if (!string.IsNullOrWhiteSpace(settings.AuthHeaderName))
                        headers[settings.AuthHeaderName.Trim()] =
                            string.IsNullOrWhiteSpace(settings.AuthScheme)
                                ? secret
                                : settings.AuthScheme.Trim() + " " + secret;
                    break;
                }

                case AuthBasic: {
                    var user = (settings.AuthUser ?? "").Trim();

                    // The basic credential is Base64 of "user:secret". For example, user "u" with
                    // secret "p" gives "Basic dTpw". An empty user still produces a header;
                    // Problem reports that case.
                    headers["Authorization"] = "Basic "
                        + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + secret));
                    break;
                }
            }
        }

        // These entries run after the credential, so an entry with the same header name overrides
        // it. Blank parts are dropped, and values are URL-decoded: "x-team=a%20b, ,k=v" gives
        // x-team "a b" and k "v".
        foreach (var pair in (Environment.GetEnvironmentVariable(TelemetryBootstrapper.HeadersEnvironmentVariable) ?? "")
                 .Split(',').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray())
        {
            var separator = pair.IndexOf('=');

            // Only the first '=' splits a pair, so "a=b=c" gives a value of "b=c". Parts with no
            // '=' or an empty name are ignored.
            if (separator > 0)
                headers[pair[..separator].Trim()] = Uri.UnescapeDataString(pair[(separator + 1)..].Trim());
        }

        return headers.ToList();
    }

    // What is missing from the auth settings before the export headers can be
    // built: a header name, a valid header name, or the basic-auth username.
    public static string? Problem(TelemetrySettings settings)
    {
        var auth = (settings.Auth ?? "").ToLowerInvariant();

        if (auth == AuthHeader && string.IsNullOrWhiteSpace(settings.AuthHeaderName))
            return AuthHeader;

        // AuthHeaderName is known to be non-blank here because the check above returned. Both
        // header problems report the same value.
        if (auth == AuthHeader && !IsHeaderName(settings.AuthHeaderName.Trim()))
            return AuthHeader;

        if (auth == AuthBasic && string.IsNullOrWhiteSpace(settings.AuthUser))
            return "username";

        return null;
    }

    // HTTP field-name, i.e. a token.
    static bool IsHeaderName(string name) => name.All(c =>
        char.IsAsciiLetterOrDigit(c) || "!#$%&'*+-.^_`|~".Contains(c));

    // Replaces any header of the same name already on the request.
    internal static void ApplyHeaders(HttpRequestHeaders request, IEnumerable<KeyValuePair<string, string>> headers)
    {
        foreach (var pair in headers)
        {
            // TryAddWithoutValidation appends to any existing values, so removing first makes each
            // pair replace rather than add.
            request.Remove(pair.Key);
            request.TryAddWithoutValidation(pair.Key, pair.Value);
        }
    }
}
