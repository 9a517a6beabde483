namespace DorvaRo.Application.Cli;

/// <summary>The route table of the local API. Every route answers only with the bearer token:
/// <list type="bullet">
/// <item>GET api/jobs/health — the engine's totals.</item>
/// <item>GET api/jobs/jobs — the job names of the jobs folder; POST api/jobs/jobs/{name}/run — queue a run
/// (202, the run, Location of its status).</item>
/// <item>GET api/jobs/runs — every run; GET api/jobs/runs/{id} — one run; GET api/jobs/runs/{id}/log — its log;
/// POST api/jobs/runs/{id}/priority?priority=1..9; DELETE api/jobs/runs/{id} or POST api/jobs/runs/{id}/cancel.</item>
/// <item>GET api/jobs/queues; POST api/jobs/queues/{name}/pause | resume.</item>
/// <item>GET api/jobs/repeats; POST api/jobs/repeats/{name}?every=seconds[&amp;maxFailures&amp;queue&amp;priority] — add or
/// replace; POST api/jobs/repeats/{name}/resume; DELETE api/jobs/repeats/{name}.</item>
/// </list></summary>
public sealed partial class LocalJobApi
{
    private Reply HandleCore(string method, string[] seg, string? authorization, bool hasBody, string? queue,
                             string? priority, string? every, string? maxFailures, string? by)
    {
        if (!Authorized(authorization))
            return Err(401, "unauthorized", "Authorization: Bearer with the daemon token required.");
        if (seg.Length < 3 || seg[0] != "api" || seg[1] != "jobs")
            return Err(404, "not_found");

        var m = method.ToUpperInvariant();
        string? name = seg.Length > 3 ? seg[3] : null;
        string? action = seg.Length > 4 ? seg[4] : null;
        if (seg.Length > 5) return Err(404, "not_found");

        switch (seg[2])
        {
            case "health" when name == null:
                return m == "GET" ? Health() : Err(405, "method_not_allowed");

            case "jobs":
                if (name == null) return m == "GET" ? Ok(JobNames()) : Err(405, "method_not_allowed");
                if (action == "run") return m == "POST" ? Enqueue(name, hasBody, queue, priority, by) : Err(405, "method_not_allowed");
                break;

            case "runs":
                if (name == null)
                    return m == "GET" ? Ok(_engine.Runs.OrderByDescending(r => r.QueuedUtc).Select(RunDto)) : Err(405, "method_not_allowed");
                var run = RunById(name);
                switch (action, m)
                {
                    case (null, "GET"):
                        return run == null ? Err(404, "run_not_found") : Ok(RunDto(run));
                    case ("log", "GET"):
                        return run == null ? Err(404, "run_not_found") : new Reply(200, "text/plain", run.Log);
                    case (null, "DELETE"):
                    case ("cancel", "POST"):
                        return Cancel(name);
                    case ("priority", "POST"):
                        return SetPriority(name, priority);
                    case (null, _):
                    case ("log", _):
                    case ("cancel", _):
                    case ("priority", _):
                        return Err(405, "method_not_allowed");
                }
                break;

            case "queues":
                if (name == null) return m == "GET" ? Ok(Queues()) : Err(405, "method_not_allowed");
                if (action is "pause" or "resume")
                    return m == "POST" ? SetPaused(name, action == "pause") : Err(405, "method_not_allowed");
                break;

            case "repeats":
                if (name == null)
                    return m == "GET"
                        ? Ok(_engine.Repeats.OrderBy(r => r.Job, StringComparer.OrdinalIgnoreCase).Select(RepeatDto))
                        : Err(405, "method_not_allowed");
                switch (action, m)
                {
                    case (null, "POST"):
                    case (null, "PUT"):
                        return Enqueue(name, queue, priority, every, maxFailures);
                    case (null, "DELETE"):
                        return _engine.StopRepeat(name) ? new Reply(204, "application/json", "") : Err(404, "repeat_not_found");
                    case ("resume", "POST"):
                        return _engine.ResumeRepeat(name) ? new Reply(204, "application/json", "") : Err(404, "repeat_not_found");
                    case (null, _):
                    case ("resume", _):
                        return Err(405, "method_not_allowed");
                }
                break;
        }
        return Err(404, "not_found");
    }
}
