using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorvaRo.Application.Cli;

/// <summary>Posts a job's report as JSON to the webhook of its outcome, after the run. Best effort: a
/// failure is returned as text and changes nothing else.</summary>
public static class WebhookNotifier
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>An absolute http(s) URL.</summary>
    public static bool IsValidUrl(string? url)
        => Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    /// <summary>The URL to post to: the job's own for this outcome when it asks for webhooks, else the
    /// settings' one; null when there is none.</summary>
    public static string? ResolveUrl(JobDefinition job, bool success, string? settingsOkUrl, string? settingsFailUrl)
    {
        var own = job.AlertWebhook ? (success ? job.WebhookOk : job.WebhookFail) : null;
        var url = !string.IsNullOrWhiteSpace(own) ? own : success ? settingsOkUrl : settingsFailUrl;
        return IsValidUrl(url) ? url!.Trim() : null;
    }

    /// <summary>The report as the webhook receives it.</summary>
    public static string BuildPayload(JobReport report, string appVersion, string? licenseNotice = null)
    {
        var metrics = new JsonObject();
        foreach (var (name, value) in report.Metrics) metrics[name] = value;
        return new JsonObject
        {
            ["event"] = report.Success ? "job.succeeded" : "job.failed",
            ["app"] = "dorvaRo",
            ["version"] = appVersion,
            ["job"] = report.Name,
            ["type"] = JobTypeConverter.Name(report.Type),
            ["success"] = report.Success,
            ["source"] = report.Source,
            ["target"] = report.Target,
            ["object"] = report.ObjectName,
            ["startUtc"] = report.StartUtc,
            ["endUtc"] = report.EndUtc,
            ["durationSeconds"] = Math.Round(report.Duration.TotalSeconds, 3),
            ["rows"] = report.RowsProcessed,
            ["summary"] = report.Summary,
            ["error"] = report.Error,
            ["output"] = report.OutputPath,
            ["metrics"] = metrics,
            ["licenseNotice"] = licenseNotice,
        }.ToJsonString();
    }

    /// <summary>A sample payload, to try a webhook from the settings.</summary>
    public static string BuildTestPayload(bool success, string appVersion) => BuildPayload(new JobReport
    {
        Type = JobType.Export, Name = "webhook-test", Source = "test", Success = success,
        StartUtc = DateTime.UtcNow, EndUtc = DateTime.UtcNow, Summary = "Webhook test",
        Error = success ? null : "Webhook test",
    }, appVersion);

    /// <summary>POSTs the payload; null when the receiver answered 2xx, else why not.</summary>
    public static async Task<string?> TryPostAsync(string url, string payload, CancellationToken ct = default)
    {
        try
        {
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? null : $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return ex.Message;
        }
    }

    /// <summary>The URL as it may be logged: scheme, host and path, without credentials or query.</summary>
    public static string SafeTarget(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) ? $"{u.Scheme}://{u.Authority.Split('@').Last()}{u.AbsolutePath}" : "?";
}
