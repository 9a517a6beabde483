/*
 * Provides the same job API over HTTP to a loopback port, with every request carrying the bearer
 * token set once on the shared client. A snapshot takes three sequential GETs for queues, runs and
 * repeats and maps each JSON object into a row; any missing required field throws through the
 * null-forgiving accesses. Steering calls build a path with escaped names and go through
 * SendAsync, which treats 409 as success and throws on other failures. Dispose the client to
 * release its HttpClient.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using App.ColumnMappingUi;

namespace JobEngineAdapters;

/// <summary>
/// Job API against the local daemon over its loopback HTTP API, authenticated with a bearer token.
/// Snapshots and steer operations are all served by the daemon's engine.
/// </summary>
internal sealed class RemoteJobClient : IEngineJobApi, IDisposable
{
    private readonly HttpClient _http;

    public RemoteJobClient(int port, string token)
    {
        // The five-second timeout applies per request, so a snapshot can take up to three timeouts
        // in total.
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(5) };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public void Dispose() => _http.Dispose();

    public async Task<EngineSnapshot> GetSnapshotAsync(CancellationToken ct)
    {
        // The JSON field "concurrency" fills the slot that the in-process path fills from
        // Parallel.
        var qArr = JsonNode.Parse(await _http.GetStringAsync("api/jobs/queues", ct).ConfigureAwait(false))!.AsArray();
        var queues = qArr.Select(q => new EngineQueueRow(
            q!["name"]!.GetValue<string>(), q["concurrency"]!.GetValue<int>(), q["priority"]!.GetValue<int>(),
            q["cpuCores"]!.GetValue<double>(), q["memoryMb"]!.GetValue<int>(), q["paused"]!.GetValue<bool>(),
            q["running"]!.GetValue<int>(), q["queued"]!.GetValue<int>())).ToList();

        var rArr = JsonNode.Parse(await _http.GetStringAsync("api/jobs/runs", ct).ConfigureAwait(false))!.AsArray();
        // queuedUtc is required: if it is absent or JSON null, ParseTime returns null and .Value
        // throws InvalidOperationException, while startedUtc and endedUtc may be null.
        var runs = rArr.Select(r => new EngineRun(
            Guid.Parse(r!["id"]!.GetValue<string>()), r["job"]!.GetValue<string>(), r["status"]!.GetValue<string>(),
            r["queue"]!.GetValue<string>(), r["priority"]!.GetValue<int>(), r["origin"]!.GetValue<string>(),
            ParseTime(r["queuedUtc"])!.Value, ParseTime(r["startedUtc"]), ParseTime(r["endedUtc"]))).ToList();

        var repArr = JsonNode.Parse(await _http.GetStringAsync("api/jobs/repeats", ct).ConfigureAwait(false))!.AsArray();
        // priority, last and nextUtc are optional and become null when absent; every other field
        // must be present.
        var repeats = repArr.Select(p => new EngineRepeatRow(
            p!["job"]!.GetValue<string>(), p["everySeconds"]!.GetValue<int>(), p["queue"]!.GetValue<string>(),
            p["priority"]?.GetValue<int>(), p["maxFailures"]!.GetValue<int>(), p["failures"]!.GetValue<int>(),
            p["paused"]!.GetValue<bool>(), p["last"]?.GetValue<string>(), ParseTime(p["nextUtc"]))).ToList();

        return new EngineSnapshot(queues, runs, repeats);
    }

    /// <summary>
    /// A missing node yields null instead of throwing, which is what makes the optional time fields
    /// possible.
    /// </summary>
    private static DateTime? ParseTime(JsonNode? n) => n?.GetValue<DateTime>().ToUniversalTime();

    /// <summary>
    /// Escaping keeps names with slashes or spaces inside one path segment; the paused flag selects
    /// the pause or resume action.
    /// </summary>
    public Task SetQueuePausedAsync(string name, bool paused, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, $"api/jobs/queues/{Uri.EscapeDataString(name)}/{(paused ? "pause" : "resume")}", ct);

    /// <summary>
    /// The new priority travels as a query parameter on the run's priority endpoint.
    /// </summary>
    public Task SetPriorityAsync(Guid id, int priority, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, $"api/jobs/runs/{id}/priority?priority={priority}", ct);

    /// <summary>
    /// Cancelling a run and stopping a repeat both use DELETE, on the run and on the repeat
    /// resource.
    /// </summary>
    public Task CancelAsync(Guid id, CancellationToken ct) => SendAsync(HttpMethod.Delete, $"api/jobs/runs/{id}", ct);

    public Task StopRepeatAsync(string name, CancellationToken ct) => SendAsync(HttpMethod.Delete, $"api/jobs/repeats/{Uri.EscapeDataString(name)}", ct);

    public Task ResumeRepeatAsync(string name, CancellationToken ct) => SendAsync(HttpMethod.Post, $"api/jobs/repeats/{Uri.EscapeDataString(name)}/resume", ct);

    /// <summary>Send a mutation through the daemon. 409 Conflict counts as success; any other
    /// non-success status throws with the status code and the response body.</summary>
    private async Task SendAsync(HttpMethod method, string url, CancellationToken ct)
    {
        using var resp = await _http.SendAsync(new HttpRequestMessage(method, url), ct).ConfigureAwait(false);
        // Because 409 returns normally, a steering call that conflicts with the daemon's current
        // state does not throw.
        if (resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.Conflict) return;
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The message is the numeric status followed by the body, so a 404 with body "not found"
        // becomes "404: not found".
        throw new HttpRequestException($"{(int)resp.StatusCode}: {body}");
    }
}
