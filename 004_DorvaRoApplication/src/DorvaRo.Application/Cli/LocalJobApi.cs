/*
 * Runs an optional loopback HTTP server that puts the daemon's job engine on the wire, and also
 * passes MCP JSON-RPC bodies to a supplied handler. Start binds the listener and launches an
 * accept loop that gives each connection its own task. That task sends "/mcp" POSTs to
 * HandleMcpAsync and every other path to Handle, then writes the returned Reply. Handle records a
 * telemetry span and metric around the route logic. The enqueue, pause, priority and cancel
 * helpers all check their inputs first, and each reports failures as a JSON error Reply instead of
 * throwing.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorvaRo.Domain.Observability;

namespace DorvaRo.Application.Cli;

/// <summary>
/// Optional loopback HTTP API onto the daemon's in-memory engine — the REST mirror of the
/// live verbs the CLI offers, and the live-queue data source for the desktop Jobs screen.
/// Off unless <c>--port</c> is given; binds 127.0.0.1 only and requires
/// <c>Authorization: Bearer</c> on every request. One-shot job editing stays file-based.
/// </summary>
public sealed partial class LocalJobApi : IDisposable
{
    /// <summary>
    /// Shared serializer settings for every Ok reply and error body. Members of serialized types
    /// come out in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>An HTTP answer as pure data — the wire-level half of the CLI's
    /// control/wire split: <see cref="Handle"/> decides, the socket only writes.</summary>
    public sealed record Reply(int Status, string ContentType, string Body, string? Location = null);

    /// <summary>
    /// The token is fixed at construction. An empty token makes Authorized reject every request.
    /// </summary>
    private readonly string _jobsFolder, _token;
    private readonly JobEngine _engine;
    /// <summary>
    /// Takes a JSON-RPC request body and returns the reply text, or null when there is nothing to
    /// send back.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string?>>? _mcp;
    /// <summary>
    /// Stays null until Start runs. The accept loop runs only while this listener reports
    /// IsListening.
    /// </summary>
    private HttpListener? _listener;

    /// <param name="mcp">The MCP JSON-RPC handler — null
    /// when the desktop GUI runs: the MCP port exists only with --port.</param>
    public LocalJobApi(string jobsFolder, string token, JobEngine engine,
                       Func<string, CancellationToken, Task<string?>>? mcp = null)
    {
        _jobsFolder = jobsFolder;
        _token = token;
        _engine = engine;
        _mcp = mcp;
    }

    /// <summary>Binds 127.0.0.1:<paramref name="port"/> and starts serving. Throws
    /// <see cref="HttpListenerException"/> when the port is unavailable (the caller
    /// reports a domain error rather than swallowing it).</summary>
    public void Start(int port)
    {
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The loop is started and not awaited, so Start returns as soon as the listener is bound.
        _ = Task.Run(AcceptLoop);
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync throw, and that exception ends
        // AcceptLoop.
        try { _listener?.Close(); }
        catch (ObjectDisposedException)
        {
            // already closed
        }
    }

    private async Task AcceptLoop()
    {
        // Checked again on every pass, so a closed listener stops the loop even between requests.
        while (_listener is { IsListening: true })
        {
            HttpListenerContext ctx;
            // Only the exception types a closed listener produces end the loop. Any other
            // exception escapes and ends the fire-and-forget task.
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            { break; }                                       // listener closed → loop ends
            // Each request runs on its own task, so a slow client does not hold up accepting the
            // next connection.
            _ = Task.Run(async () =>
            {
                try
                {
                    var q = ctx.Request.QueryString;
                    Reply r;
                    // "/mcp/" also matches because the trailing slash is trimmed. Every other path
                    // goes through the REST router below.
                    if (ctx.Request.Url!.AbsolutePath.TrimEnd('/') == "/mcp")
                    {
                        using var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                        // The body is read only for POST. Any other method gets 405 without
                        // reading the stream.
                        string body = ctx.Request.HttpMethod == "POST" ? await sr.ReadToEndAsync().ConfigureAwait(false) : "";
                        r = ctx.Request.HttpMethod == "POST"
                            ? await HandleMcpAsync(ctx.Request.Headers["Authorization"], body,
                                ctx.Request.Headers["Origin"]).ConfigureAwait(false)
                            : Err(405, "method_not_allowed", null);
                    }
                    else r = Handle(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath,
                        ctx.Request.Headers["Authorization"], ctx.Request.ContentLength64 > 0,
                        q["queue"], q["priority"], q["every"], q["maxFailures"], q["by"]);

                    // The body is encoded as UTF-8 to match the charset declared on the
                    // Content-Type below.
                    var bytes = Encoding.UTF8.GetBytes(r.Body);
                    ctx.Response.StatusCode = r.Status;
                    // charset=utf-8 on JSON — without it clients default to latin-1,
                    // mojibaking non-ASCII input.
                    ctx.Response.ContentType = r.ContentType + "; charset=utf-8";
                    if (r.Location != null) ctx.Response.Headers["Location"] = r.Location;
                    await ctx.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
                { /* client went away */ }
                finally
                {
                    // The response is closed in every case, including when writing fails, so the
                    // connection is never left open.
                    try { ctx.Response.Close(); }
                    catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
                    { /* already closed */ }
                }
            });
        }
    }

    /// <summary>Handles one request: validates the bearer token, then maps the
    /// live-engine routes — GETs for the Jobs screen, POST/DELETE for the CLI's
    /// cancel/queue-pause/priority. Returns the reply to write.</summary>
    public Reply Handle(string method, string path, string? authorization, bool hasBody = false, string? queue = null,
                        string? priority = null, string? every = null, string? maxFailures = null, string? by = null)
    {
        // Path segments are URL-decoded after splitting. The span route uses only the first five
        // segments, with the id replaced. For example, "/api/jobs/runs/abc/cancel" becomes
        // "/api/jobs/runs/{id}/cancel", and "/api/jobs" becomes "unknown".
        string[] seg = [.. path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString)];
        // Bounded route template for the per-request HTTP span's name: no raw
        // run id / queue / repeat name in Jobs span names.
        string route = seg.Length >= 3 && seg[0] == "api" && seg[1] == "jobs"
            ? "/api/jobs/" + seg[2] + (seg.Length > 3 ? "/{id}" + (seg.Length > 4 ? "/" + seg[4] : "") : "")
            : "unknown";
        // Elapsed time covers only HandleCore. Socket I/O and any body reading in AcceptLoop are
        // not counted.
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        using var span = DorvaRoTelemetry.StartApiRequest(method.ToUpperInvariant(), route);
        // The routing and the auth check live in HandleCore. Handle only adds telemetry around its
        // result.
        var reply = HandleCore(method, seg, authorization, hasBody, queue, priority, every, maxFailures, by);
        DorvaRoTelemetry.ApiRequest(method.ToUpperInvariant(), route, reply.Status,
            System.Diagnostics.Stopwatch.GetElapsedTime(started));
        span?.SetTag("http.status_code", reply.Status);
        return reply;
    }

    /// <summary>The MCP door: validates the bearer token + Origin (none = CLI),
    /// then hands the JSON-RPC body to the engine's handler — one message in,
    /// one out, 202 for notifications.</summary>
    public async Task<Reply> HandleMcpAsync(string? authorization, string body,
        string? origin = null, CancellationToken ct = default)
    {
        // The token is checked before the Origin, so a request with a bad token gets 401 even if
        // its origin would also be rejected.
        if (!Authorized(authorization))
            return Err(401, "unauthorized", "Authorization: Bearer with the daemon token required.");
        if (!string.IsNullOrEmpty(origin) && (!Uri.TryCreate(origin, UriKind.Absolute, out var o)
            || !o.IsLoopback && o.Host != "localhost"))
            return Err(403, "forbidden", null);
        // With no handler configured, authorized callers get 404 instead of an error thrown from
        // inside the call.
        if (_mcp == null) return Err(404, "mcp_unavailable", null);
        // A null result means a notification, which returns 202 with an empty body. Any text is
        // returned as 200.
        string? reply = await _mcp(body, ct).ConfigureAwait(false);
        return reply == null
            ? new Reply(202, "application/json", "")
            : new Reply(200, "application/json", reply);
    }

    /// <summary>The live-health header: totals + the daemon's up-since timestamp.</summary>
    private Reply Health()
    {
        // The engine returns a tuple of running count, queued count and start time, and it is
        // unpacked here.
        var (running, queued, since) = _engine.Health();
        return Ok(new
        {
            status = "ok",
            daemon = EngineRunStatus.Running,
            running,
            queued,
            queues = _engine.Queues.Count,
            upSince = since,    // the daemon's up-since
        });
    }

    /// <summary>
    /// The scheme name is matched case-insensitively and the token after it is trimmed.
    /// FixedTimeEquals returns false when the lengths differ, so a shorter or longer token fails
    /// without a separate length check.
    /// </summary>
    private bool Authorized(string? header) =>
        _token.Length > 0 && header != null
        && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
        && CryptographicOperations.FixedTimeEquals(    // token compare without a timing side-channel
            Encoding.UTF8.GetBytes(header["Bearer ".Length..].Trim()), Encoding.UTF8.GetBytes(_token));

    /// <summary>
    /// Always status 200. Other success codes are built as a Reply directly.
    /// </summary>
    private static Reply Ok(object o) => new(200, "application/json", JsonSerializer.Serialize(o, Json));
    /// <summary>
    /// The body always has error, status and detail. Detail is serialized as null when not given.
    /// </summary>
    private static Reply Err(int status, string error, string? detail = null) =>
        new(status, "application/json; charset=utf-8",
            JsonSerializer.Serialize(new { error, status, detail }, Json));

    // ── Jobs (the scheduled-jobs folder) ─────────────────────────────────────
    private List<string> JobNames() =>
        Directory.Exists(_jobsFolder)
            ? Directory.EnumerateFiles(_jobsFolder, "*" + DaemonHost.JobFile).Select(f => Path.GetFileName(f)[..^DaemonHost.JobFile.Length])
                .Order(StringComparer.OrdinalIgnoreCase).ToList() : [];

    private string? Resolve(string name)
    {
        // A name containing a directory part fails the GetFileName comparison. For example, "../x"
        // gives "x", which differs, so it returns null. Together with the invalid-character check,
        // this keeps lookups inside the jobs folder.
        if (name.Length == 0 || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        // The job-file suffix is added here, so callers pass the bare job name.
        var f = Path.Combine(_jobsFolder, name + DaemonHost.JobFile);
        return File.Exists(f) ? f : null;
    }

    // ── Runs & queues ────────────────────────────────────────────────────────
    private EngineRun? RunById(string id) => Guid.TryParse(id, out var g) ? _engine.Get(g) : null;
    /// <summary>
    /// Peak memory is converted from bytes to MiB and rounded to one decimal. For example,
    /// 157286400 bytes becomes 150.0. Wait and CPU stay null when the engine has not set them.
    /// </summary>
    private static object RunDto(EngineRun r) => new
    {
        id = r.Id, job = r.Job, origin = r.Origin, status = r.Status, queue = r.Queue,
        priority = r.Priority, queuedUtc = r.QueuedUtc, startedUtc = r.StartedUtc,
        endedUtc = r.EndedUtc, summary = r.Summary,
        waitSeconds = r.Wait?.TotalSeconds,            // time spent queued
        cpuSeconds = r.Usage?.CpuSeconds,              // null until finished
        peakMemoryMb = r.Usage is { } u ? Math.Round(u.PeakMemoryBytes / 1048576.0, 1) : (double?)null,
        traceId = r.TraceId,
    };

    /// <summary>
    /// Runs are read once, then each queue counts its running and queued entries by comparing queue
    /// names case-insensitively.
    /// </summary>
    private object Queues()
    {
        var runs = _engine.Runs;
        return _engine.Queues.Select(q => new
        {
            name = q.Name, concurrency = q.Parallel, priority = q.Priority,
            cpuCores = q.CpuCores, memoryMb = q.MemoryMb,
            paused = _engine.IsPaused(q.Name),
            running = runs.Count(r => r.Status == EngineRunStatus.Running && string.Equals(r.Queue, q.Name, StringComparison.OrdinalIgnoreCase)),
            queued = runs.Count(r => r.Status == EngineRunStatus.Queued && string.Equals(r.Queue, q.Name, StringComparison.OrdinalIgnoreCase)),
        });
    }

    /// <summary>
    /// Returns true with a null priority when the value is absent. That lets the enqueue routes
    /// make priority optional, while SetPriority rejects null separately.
    /// </summary>
    private static bool ParsePriority(string? s, out int? priority, out Reply? error)
    {
        priority = null; error = null;
        if (string.IsNullOrEmpty(s)) return true;
        // Only 1 through 9 are accepted. "0", "10" and "abc" all produce a bad_priority error.
        if (int.TryParse(s, out var p) && p is >= 1 and <= 9) { priority = p; return true; }
        error = Err(400, "bad_priority", "Priority must be 1 (low) .. 9 (high).");
        return false;
    }

    // ── Repeats ──────────────────────────────────────────────────────────────
    private static object RepeatDto(EngineRepeat r) => new
    {
        job = r.Job, everySeconds = (int)r.Every.TotalSeconds,
        queue = r.Queue ?? EngineConfig.DefaultQueue, priority = r.Priority, maxFailures = r.MaxFailures,
        failures = r.Failures, paused = r.Paused, last = r.Last, lastEndedUtc = r.LastEndedUtc,
        nextUtc = r.Paused || r.NextUtc == DateTime.MaxValue ? (DateTime?)null : r.NextUtc,
    };

    /// <summary>
    /// This overload creates a repeat. Checks run in a fixed order, and the first failure is
    /// returned: every, then maxFailures, then priority, then the job file.
    /// </summary>
    private Reply Enqueue(string name, string? queue, string? priority, string? every, string? maxFailures)
    {
        // A missing or non-integer every fails here, so a repeat always has an interval.
        if (!int.TryParse(every, out var seconds) || seconds < JobEngine.MinEvery.TotalSeconds)
            return Err(400, "bad_every", $"every must be a whole number of seconds >= {JobEngine.MinEvery.TotalSeconds}");
        // The default of five applies only when maxFailures is absent or empty. An explicit value
        // below 1 is rejected.
        int maxFails = 5;
        if (!string.IsNullOrEmpty(maxFailures) && (!int.TryParse(maxFailures, out maxFails) || maxFails < 1))
            return Err(400, "bad_maxFailures", "maxFailures must be >= 1.");
        if (!ParsePriority(priority, out var prio, out var err)) return err!;
        // Validate resolves the file as well, so an unknown name gets 404 before the engine is
        // called.
        if (Validate(name, out var path) is { } bad) return bad;
        try
        {
            // An empty queue is passed as null. RepeatDto shows a null queue as the engine's
            // default queue.
            return Ok(RepeatDto(_engine.Repeat(name, path, TimeSpan.FromSeconds(seconds), string.IsNullOrEmpty(queue) ? null : queue, prio, maxFails, false)));
        }
        catch (ArgumentException ex) when (ex is not ArgumentOutOfRangeException)
        { return Err(400, "unknown_queue", "unknown queue: " + string.Join(", ", _engine.Queues.Select(q => q.Name))); }
    }

    /// <summary>
    /// One-off run with no interval. The job's parameters come only from its file on disk.
    /// </summary>
    private Reply Enqueue(string name, bool hasBody, string? queue, string? priority, string? by)
    {
        // An unknown job gets 404 before the body check, so a missing job is reported even when a
        // body was sent.
        if (Resolve(name) == null) return Err(404, "job_not_found");
        // The body is never read. Any positive Content-Length is rejected.
        if (hasBody) return Err(400, "no_params", "Enqueued runs take their parameters from the job file.");
        if (!ParsePriority(priority, out var prio, out var err)) return err!;
        if (Validate(name, out var path) is { } bad) return bad;
        try
        {
            // The origin is "gui" only when by is exactly "gui". Any other value, or none, is
            // recorded as "api".
            var run = _engine.Enqueue(name, path, by == "gui" ? "gui" : "api",
                string.IsNullOrEmpty(queue) ? null : queue, prio);
            return new Reply(202, "application/json", JsonSerializer.Serialize(RunDto(run), Json), $"/api/jobs/runs/{run.Id}");
        }
        catch (ArgumentException)
        { return Err(400, "unknown_queue", "unknown queue: " + string.Join(", ", _engine.Queues.Select(q => q.Name))); }
        catch (InvalidOperationException) { return Err(409, "job_busy"); }       // repeat or queued run in flight
    }

    /// <summary>Validates a job file for the enqueue routes; null = valid.</summary>
    private Reply? Validate(string name, out string path)
    {
        // Resolve's null is mapped to an empty path so the out parameter is always assigned.
        path = Resolve(name) ?? "";
        if (path.Length == 0) return Err(404, "job_not_found");
        // Load and Validate failures of these three types become 422 with the exception message.
        // Any other exception type propagates to the caller.
        try { JobDefinition.Load(path).Validate(); return null; }
        catch (Exception ex) when (ex is JobException or JsonException or InvalidOperationException)
        { return Err(422, "job_invalid", ex.Message); }
    }

    /// <summary>
    /// 204 with an empty body on success. The engine reports an unknown queue with
    /// ArgumentException, which becomes 404.
    /// </summary>
    private Reply SetPaused(string queue, bool paused)
    {
        // Passing the same paused state twice is handed to the engine as is. No current state is
        // read here.
        try { _engine.SetQueuePaused(queue, paused); return new Reply(204, "application/json", ""); }
        catch (ArgumentException)
        { return Err(404, "unknown_queue", "unknown queue: " + string.Join(", ", _engine.Queues.Select(q => q.Name))); }
    }

    /// <summary>
    /// The run is looked up before the priority is parsed, so an unknown id gets 404 even when the
    /// priority is malformed.
    /// </summary>
    private Reply SetPriority(string id, string? priority)
    {
        var run = RunById(id);
        if (run == null) return Err(404, "run_not_found");
        if (!ParsePriority(priority, out var prio, out var err)) return err!;
        // Here priority is required. ParsePriority alone would accept an absent value.
        if (prio == null) return Err(400, "bad_priority", "Priority must be 1 (low) .. 9 (high).");
        // A false result from the engine becomes 409.
        return _engine.SetPriority(run.Id, prio.Value)
            ? Ok(RunDto(run))
            : Err(409, "not_queued");      // reordering applies to runs waiting in a queue
    }

    /// <summary>
    /// An id that is not a GUID cannot be parsed in RunById and gets the same 404 as an unknown id.
    /// </summary>
    private Reply Cancel(string id)
    {
        EngineRun? run = RunById(id);
        if (run == null) return Err(404, "run_not_found");
        // The result of Cancel is not checked. The reply is always 202 with a Location pointing at
        // the run.
        _engine.Cancel(run.Id);
        return new Reply(202, "application/json", JsonSerializer.Serialize(RunDto(run), Json), $"/api/jobs/runs/{run.Id}");
    }

    /// <summary>The run-your-jobs token.</summary>
    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
