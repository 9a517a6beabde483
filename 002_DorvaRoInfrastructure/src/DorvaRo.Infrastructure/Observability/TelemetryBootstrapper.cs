using System.Diagnostics.Tracing;
using DorvaRo.Domain.Observability;
using DorvaRo.Infrastructure.Services;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace DorvaRo.Infrastructure.Observability;

// Wires the in-process activity and metrics already recorded by
// DorvaRo.Domain.Observability.DorvaRoTelemetry to an OTLP/HTTP collector.
// Owned by the host lifecycle so the providers stay alive for the life of
// the process and are flushed on the way down.
public sealed class TelemetryBootstrapper : IDisposable
{
    // The same `Key=Value,Key=Value` header list the OpenTelemetry SDK reads from
    // OTEL_EXPORTER_OTLP_HEADERS, just spelled with the rest of the DORVARO_* switches.
    public const string HeadersEnvironmentVariable = "DORVARO_OTEL_HEADERS";

    const int ShutdownMilliseconds = 4000;
    const int MetricIntervalMilliseconds = 15_000;

    readonly TracerProvider _tracer;
    readonly MeterProvider _meter;
    readonly LogEventForwarder? _events;

    TelemetryBootstrapper(TracerProvider tracer, MeterProvider meter, LogEventForwarder? events)
    {
        _tracer = tracer;
        _meter = meter;
        _events = events;
    }

    // Headers handed to the exporters themselves rather than only through the
    // OTEL_EXPORTER_OTLP_HEADERS environment variable, so a token saved in
    // Settings reaches the exporter without first being copied somewhere else.
    //
    // Returns null when telemetry is off, the endpoint will not parse or the
    // wiring fails, so the host keeps its no-op path.
    public static TelemetryBootstrapper? Start(
        TelemetrySettings settings,
        string serviceVersion,
        ILogger? log = null,
        string secret = "")
    {
        if (settings is null || !settings.Enabled || string.IsNullOrWhiteSpace(settings.Endpoint))
            return null;

        if (!TryParseEndpoint(settings.Endpoint, out var baseUri))
        {
            log?.LogWarning("Telemetry export skipped - endpoint is not a usable http(s) URL");
            return null;
        }

        try
        {
            var environment = string.IsNullOrWhiteSpace(settings.Environment)
                ? DorvaRoTelemetry.ProductTrack
                : settings.Environment.Trim();

            // Each Start produces its own random instance id instead of the SDK's generated one.
            var resource = ResourceBuilder.CreateEmpty()
                .AddService(DorvaRoTelemetry.ServiceName, serviceVersion: serviceVersion,
                    autoGenerateServiceInstanceId: false,
                    serviceInstanceId: Guid.NewGuid().ToString())
                .AddAttributes([
                    new KeyValuePair<string, object>("deployment.track", environment)]);

            // Every header the export will carry, auth first.
            var headers = TelemetryBackend.Headers(settings, secret);

            // The timeout is clamped to 500..30000 ms, so 0 becomes 500 and 60000 becomes 30000.
            // The same value bounds both the exporter and its HttpClient.
            var timeout = Math.Clamp(settings.ExportTimeoutMilliseconds, 500, 30_000);
            var delta = string.Equals(settings.MetricTemporality, TelemetryBackend.Delta,
                StringComparison.OrdinalIgnoreCase);

            // The listener starts receiving OpenTelemetry event sources as soon as it is
            // constructed. It exists only when there is a log to write to.
            var failures = log is null ? null : new LogEventForwarder(log);

            void Configure(OtlpExporterOptions options, string path)
            {
                options.Protocol = OtlpExportProtocol.HttpProtobuf;
                options.Endpoint = new Uri(baseUri!, path);
                options.TimeoutMilliseconds = timeout;
                options.HttpClientFactory = () =>
                {
                    var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) };
                    TelemetryBackend.ApplyHeaders(client.DefaultRequestHeaders, headers);
                    return client;
                };
            }

            // A sampled or unsampled parent decides for its children, so the ratio applies only to
            // root spans. An out-of-range ratio is clamped, for example 1.5 becomes 1.
            var tracer = Sdk.CreateTracerProviderBuilder()
                .SetResourceBuilder(resource)
                .AddSource(DorvaRoTelemetry.ActivitySourceName)
                .SetSampler(new ParentBasedSampler(new TraceIdRatioBasedSampler(
                    Math.Clamp(settings.TraceSampleRatio, 0d, 1d))))
                .AddOtlpExporter(options => Configure(options, "v1/traces"))
                .Build();

            var metricsBuilder = Sdk.CreateMeterProviderBuilder()
                .SetResourceBuilder(resource)
                .AddMeter(DorvaRoTelemetry.MeterName);

            if (settings.RuntimeMetrics)
                metricsBuilder.AddMeter(DorvaRoTelemetry.RuntimeMeterName);

            var meter = metricsBuilder
                .AddOtlpExporter((options, reader) =>
                {
                    Configure(options, "v1/metrics");
                    reader.TemporalityPreference = delta
                        ? MetricReaderTemporalityPreference.Delta
                        : MetricReaderTemporalityPreference.Cumulative;
                    reader.PeriodicExportingMetricReaderOptions.ExportIntervalMilliseconds = MetricIntervalMilliseconds;
                })
                .Build();

            // Names are opt-in because a driver text or project name gives a third
            // party more than this install ever chose to expose.
            DorvaRoTelemetry.IncludeNames = settings.IncludeNames;

            log?.LogInformation(
                "Observability export enabled \u2192 {Host} (track '{Track}', traces {Ratio:P0}, auth {Auth}, metrics {Temporality}, names {Names})",
                baseUri.Host, environment, settings.TraceSampleRatio,
                headers.Count > 0 ? settings.Auth : "none",
                delta ? TelemetryBackend.Delta : TelemetryBackend.Cumulative,
                settings.IncludeNames ? "included" : "redacted");

            return new TelemetryBootstrapper(tracer, meter, failures);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // An observability wiring problem must never take the tool down.
            log?.LogWarning(ex, "Telemetry export could not be started; continuing without it");
            return null;
        }
    }

    // Accepts either the bare collector base URL or a URL that already names a
    // signal path, so a setting lifted from another OTLP tool still resolves to
    // exactly one exporter rather than being appended a second time.
    public static bool TryParseEndpoint(string? endpoint, out Uri? baseUri)
    {
        baseUri = null;

        var raw = (endpoint ?? "").Trim();

        foreach (var path in new[] { "/v1/traces", "/v1/metrics" })
            if (raw.EndsWith(path, StringComparison.OrdinalIgnoreCase))
                raw = raw[..^path.Length];

        // Forcing exactly one trailing slash is what makes the relative paths in Configure and
        // TestAsync append correctly.
        if (!Uri.TryCreate(raw.TrimEnd('/') + "/", UriKind.Absolute, out var uri))
            return false;

        // A URL carrying credentials or a query string is rejected, because relative resolution of
        // the signal path drops the query.
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0)
            return false;

        // https is accepted for any host; plain http is accepted only for a loopback host.
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            // Plain http is only safe against a collector on this machine.
            if (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)
                return false;
        }

        baseUri = uri;
        return true;
    }

    // Sends one minimal span over OTLP/HTTP protobuf. Backing operation for the
    // health-check probe on the telemetry settings card.
    public static Task<string> TestAsync(string endpoint, CancellationToken ct = default) =>
        TestAsync(endpoint, TelemetryBackend.Headers(new TelemetrySettings(), ""), ct);

    public static async Task<string> TestAsync(
        string endpoint,
        IEnumerable<KeyValuePair<string, string>> headers,
        CancellationToken ct = default)
    {
        if (!TryParseEndpoint(endpoint, out var baseUri))
            return "Not a usable URL - use http(s)://host[:port][/base-path]";

        var url = new Uri(baseUri!, "v1/traces");

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

            TelemetryBackend.ApplyHeaders(client.DefaultRequestHeaders, headers);

            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new ByteArrayContent(TestSpan.OtlpRequest())
            };

            request.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue(TestSpan.ContentType);

            // ConfigureAwait(false): nothing after the send needs the caller's context.
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);

            // The success text shows only scheme, host and port, never the path.
            return response.IsSuccessStatusCode
                ? $"Reached {url.GetLeftPart(UriPartial.Authority)} - HTTP {(int)response.StatusCode}"
                : $"{(int)response.StatusCode} {response.ReasonPhrase}";
        }
        // Only the caller's own cancellation propagates; a client timeout is
        // reported like any other failure.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return $"Unreachable - {ex.Message}";
        }
    }

    // Flushes and shuts down both providers on background threads, waiting at
    // most the shutdown budget plus a margin so a stuck export cannot hold the host.
    public void Dispose()
    {
        // Both flushes are started before any wait, so traces and metrics shut down in parallel.
        var traceFlush = Flush(Shutdown);
        var metricFlush = Flush(ShutdownMetrics);

        // There is one shared deadline of 4500 ms in total; the second Join only gets whatever
        // time the first left over.
        var deadline = Environment.TickCount + ShutdownMilliseconds + 500;

        traceFlush.Join(Math.Max(0, deadline - Environment.TickCount));
        metricFlush.Join(Math.Max(0, deadline - Environment.TickCount));

        // Last, once the final flush has had its say above.
        _events?.Dispose();
    }

    static Thread Flush(Action work)
    {
        var thread = new Thread(() =>
        {
            try { work(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // nothing left to deliver to - the host is on its way out
            }
        })
        { IsBackground = true, Name = "dorvaro-otel-shutdown" };

        thread.Start();
        return thread;
    }

    void Shutdown()
    {
        // ForceFlush and Shutdown each get the full 4000 ms, so this thread may outlive the join
        // deadline.
        _tracer.ForceFlush(ShutdownMilliseconds);
        _tracer.Shutdown(ShutdownMilliseconds);
    }

    void ShutdownMetrics()
    {
        _meter.ForceFlush(ShutdownMilliseconds);
        _meter.Shutdown(ShutdownMilliseconds);
    }

    // Writes OpenTelemetry SDK warnings and errors to the host's own log, so a
    // failing export says why instead of failing silently.
    sealed class LogEventForwarder(ILogger log) : EventListener
    {
        const int MaxLines = 20;

        int _lines;

        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            // Only sources whose names start with "OpenTelemetry" are enabled, with a
            // case-sensitive match. The Warning level also lets errors and critical events
            // through.
            if (eventSource.Name.StartsWith("OpenTelemetry", StringComparison.Ordinal))
                EnableEvents(eventSource, EventLevel.Warning);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            // A dead collector fails every export; the cap keeps the log from
            // filling with identical lines.
            var line = Interlocked.Increment(ref _lines);
            if (line > MaxLines)
                return;

            string message;
            try
            {
                // Message uses composite-format placeholders. A payload that does not match throws
                // FormatException, and the event name is used instead.
                message = e.Message is null
                    ? e.EventName ?? ""
                    : string.Format(e.Message, e.Payload?.ToArray() ?? []);
            }
            catch (FormatException)
            {
                message = e.EventName ?? "";
            }

            log.LogWarning("Telemetry exporter {Source}: {Message}{Muted}",
                e.EventSource.Name, message,
                line == MaxLines ? " (further exporter warnings from this process are muted)" : "");
        }
    }
}
