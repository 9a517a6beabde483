/*
 * Implements a Model Context Protocol server over line-based JSON-RPC. RunAsync reads one request
 * per line and HandleAsync parses it, then dispatches initialize, ping, tools/list and tools/call.
 * CallToolAsync routes each tool name to a method that reads saved connection profiles, queries a
 * database provider, or reads, validates, saves or runs job files. Protocol faults travel as
 * McpServerException and become JSON-RPC error replies, while any other failure inside a tool
 * becomes a text result flagged isError. Job file names pass through JobPath, which keeps access
 * directly inside the configured jobs folder, and run_job first checks the target connection's
 * environment and sync mode.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorvaRo.Application.Presets;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Application.Cli;

/// <summary>
/// Serves the dorvaRo CLI to AI tools over the Model Context Protocol (stdio, newline-delimited
/// JSON-RPC 2.0). Saved connections, table structures and job files can be read; jobs can be saved
/// and run, but only inside the environments allowed in Settings - and never with a full load
/// (TRUNCATE), which stays a visible human decision.
/// </summary>
public sealed partial class McpServer
{
    /// <summary>
    /// Read afresh through GetAllAsync by each tool call and run check that needs connections;
    /// nothing from it is kept in this class.
    /// </summary>
    private readonly IProfileRepository profiles;
    /// <summary>
    /// Maps a profile's database type to the provider that lists tables, describes columns and
    /// takes part in checksums.
    /// </summary>
    private readonly IProviderFactory factory;
    /// <summary>
    /// Supplies the jobs folder, the allowed run environments, the version reported by initialize
    /// and the RunJob delegate that executes a job.
    /// </summary>
    private readonly McpOptions options;

    // The protocol versions we know; we speak with the one the client asks, else the newest.
    private static readonly string[] Protocols = ["2025-06-18", "2025-03-26", "2024-11-05"];

    // Indented rather than the ToJsonString() default: tool output is read by people too.
    private static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        Encoder      = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,  // keep accents readable
    };

    private const string Redacted = "***";           // the placeholder used for any secret value
    private const int    MaxTables = 2000;            // truncate very large schemas

    /// <summary>
    /// Parsed afresh and returned on every tools/list; each tool name here must match a case in
    /// CallToolAsync, or calling it ends in an unknown tool error.
    /// </summary>
    private const string ToolsJson = """
[
  {"name":"list_connections","description":"List the saved database connections (name, database type, environment). Passwords are never returned.","inputSchema":{"type":"object","properties":{}}},
  {"name":"list_tables","description":"List the tables of a connection.","inputSchema":{"type":"object","properties":{"connection":{"type":"string","description":"Connection name from list_connections"},"environment":{"type":"string","description":"Environment, when two connections share the name"}},"required":["connection"]}},
  {"name":"describe_table","description":"Columns of a table: name, native type, max length, nullable, primary key.","inputSchema":{"type":"object","properties":{"connection":{"type":"string"},"environment":{"type":"string"},"table":{"type":"string"}},"required":["connection","table"]}},
  {"name":"list_jobs","description":"List the job files (.json) in the dorvaRo jobs folder, with the job type.","inputSchema":{"type":"object","properties":{}}},
  {"name":"get_job","description":"Read a job file. Secret values are returned as ***.","inputSchema":{"type":"object","properties":{"name":{"type":"string","description":"File name, e.g. customers_job.json"}},"required":["name"]}},
  {"name":"validate_job","description":"Check that a saved job file is valid, without running it.","inputSchema":{"type":"object","properties":{"name":{"type":"string"}},"required":["name"]}},
  {"name":"save_job","description":"Create or replace a job file in the jobs folder. The definition is validated first; nothing is executed. Minimal sync job: {\"nome\":\"x\",\"tipo\":\"sync\",\"mode\":\"Upsert\",\"origem\":{\"db\":\"SOURCE_CONNECTION\",\"object\":\"table\",\"key\":\"id\"},\"destino\":{\"db\":\"TARGET_CONNECTION\",\"object\":\"table\"}}. Types: export, insert, clone, status, sync, replicate, send, assess, generate.","inputSchema":{"type":"object","properties":{"name":{"type":"string","description":"File name ending in .json"},"definition":{"type":"object","description":"The job definition"}},"required":["name","definition"]}},
  {"name":"verify_tables","description":"Read-only check that tables hold the same data on two connections: row count plus a content hash (same database type) or per-column totals (different types). Returns which columns differ. No rows are transferred.","inputSchema":{"type":"object","properties":{"source":{"type":"string"},"source_environment":{"type":"string"},"target":{"type":"string"},"target_environment":{"type":"string"},"tables":{"type":"array","items":{"type":"string"},"description":"Table names (same name on both sides)"}},"required":["source","target","tables"]}},
  {"name":"run_job","description":"Run a saved job through the dorvaRo CLI and return the exit code and the end of the log. Only works when the user allowed MCP runs for the environment of the target connection; never runs a full load (TRUNCATE).","inputSchema":{"type":"object","properties":{"name":{"type":"string"}},"required":["name"]}}
]
""";

    /// <summary>
    /// Stores the collaborators as given; no argument is checked here.
    /// </summary>
    public McpServer(IProfileRepository profiles, IProviderFactory factory, McpOptions options)
    {
        this.profiles = profiles;
        this.factory  = factory;
        this.options  = options;
    }

    /// <summary>Serve newline-delimited JSON-RPC over the given streams until stdin closes.</summary>
    public async Task RunAsync(TextReader input, TextWriter output, CancellationToken ct = default)
    {
        // ReadLineAsync yields null at end of stream, which ends the loop; each non-blank line is
        // treated as one complete JSON-RPC message.
        while (await input.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Requests are handled one at a time, so a long tool call holds back the next line
            // until it finishes.
            var response = await HandleAsync(line, ct).ConfigureAwait(false);
            if (response is null) continue;          // notifications get no answer
            await output.WriteLineAsync(response.AsMemory(), ct).ConfigureAwait(false);
            await output.FlushAsync(ct).ConfigureAwait(false);             // clients read line by line - don't buffer
        }
    }

    /// <summary>Handle one JSON-RPC message. Returns the serialized response, or null for notifications.</summary>
    public async Task<string?> HandleAsync(string line, CancellationToken ct = default)
    {
        JsonNode? msg;
        // A line that is not JSON gets a -32700 error with a null id, since no id can be read from
        // it.
        try { msg = JsonNode.Parse(line); }
        catch (JsonException) { return Error(null, -32700, "Parse error."); }

        // Only a JSON object with a string method is a request or notification; anything else is
        // dropped without a reply.
        if (msg is not JsonObject obj || obj["method"]?.GetValue<string>() is not { } method)
            return null;                             // a response or nonsense - nothing to do

        if (!obj.ContainsKey("id")) return null;     // notifications carry no id and get no reply
        // DeepClone is needed because a JsonNode can belong to only one parent, so attaching obj's
        // own id node to the reply would throw. The id is echoed unchanged, whether number, string
        // or null.
        var id    = obj["id"]?.DeepClone();

        try
        {
            // An unknown method becomes -32601 through the catch below; only McpServerException is
            // turned into an error reply here, so other exceptions, such as cancellation, leave
            // HandleAsync.
            JsonNode result = method switch
            {
                "initialize"                => Initialize(obj["params"]),
                "ping"                      => new JsonObject(),
                "tools/list"                => new JsonObject { ["tools"] = JsonNode.Parse(ToolsJson) },
                "tools/call"                => await CallToolAsync(obj["params"], ct).ConfigureAwait(false),
                _ => throw new McpServerException(-32601, "Unknown method: " + method),
            };

            return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }.ToJsonString();
        }
        catch (McpServerException ex)
        {
            return Error(id, ex.Code, ex.Message);
        }
    }

    // ------------------------------------------------------------------ plumbing

    /// <summary>Carries a JSON-RPC error code out of a handler.</summary>
    private sealed class McpServerException(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    /// <summary>
    /// Builds the JSON-RPC error envelope; id stays null when the request could not be parsed.
    /// </summary>
    private static string Error(JsonNode? id, int code, string message) =>
        new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"]      = id,
            ["error"]   = new JsonObject { ["code"] = code, ["message"] = message },
        }.ToJsonString();

    /// <summary>
    /// Echoes the client's protocolVersion when it appears in Protocols; a missing or unknown
    /// value, or absent params, falls back to the first entry. Capabilities advertise tools only.
    /// </summary>
    private JsonObject Initialize(JsonNode? p)
    {
        var requested = p?["protocolVersion"]?.GetValue<string>();
        return new JsonObject
        {
            ["protocolVersion"] = Protocols.Contains(requested) ? requested : Protocols[0],
            ["capabilities"]    = new JsonObject { ["tools"] = new JsonObject() },
            ["serverInfo"]      = new JsonObject
            {
                ["name"]    = "dorvaRo",
                ["title"]   = "dorvaRo",
                ["version"] = options.Version,
            },
            ["instructions"]    = "dorvaRo lets you read the user's saved database connections and table "
                                + "structures, read, create and change jobs in the jobs folder, and run them "
                                + "with the dorvaRo CLI - in the environments the user allowed in Settings "
                                + "(DorvaRo: MCP: Run environments), shown by list_connections. "
                                + "Rules the user expects:\n"
                                + "- Back up the database before running, updating or deleting anything.\n"
                                + "- Never run a full load (TRUNCATE); later steps in a chain may also not truncate.\n"
                                + "- When asked to ANALYSE a database you may create a job; otherwise changes wait for an instruction.\n"
                                + "- Connection names with letters, digits, '-' and '_' work directly in the CLI.\n"
                                + "- On Windows use PowerShell: PowerShell 5.1 treats stderr as an error "
                                + "('2>&1' turns a warning such as dotnet's first-run note into a terminating NativeCommandError), "
                                + "'&&' does not exist and a global 'dorvaro' does not exist - and use '^' (CMD) or '\\' "
                                + "(bash) for line continuation, never PowerShell's backtick:\n"
                                + "  dotnet run -- sync --job=\"D:\\path\\nightly.json\"   (or: dotnet run -- <command>)\n"
                                + "- dotnet run may print exit 1 with an empty out-file while rebuilding the CLI; run once more.\n"
                                + "- Catalog mode: `dotnet run -- db [--out=file.xlsx]`, `dorvaRo db …` on the installed version. "
                                + "Define shared data once into an xlsx and items of type \"catalog-ref\", "
                                + "\"catalog-joint\" or \"catalog-scope-replace\" take its place; the xlsx syncs first if it is a job file.\n"
                                + "- After a run say where the log is (Logs folder) instead of reading it into the chat.",
        };
    }

    private async Task<JsonObject> CallToolAsync(JsonNode? p, CancellationToken ct)
    {
        // A missing tool name is a protocol error (-32602), not a tool result; arguments that are
        // absent or not an object become an empty object, so the required-argument checks report
        // the gap as a tool error instead.
        var name = p?["name"]?.GetValue<string>() ?? throw new McpServerException(-32602, "Tool name missing.");
        var args = p?["arguments"] as JsonObject ?? new JsonObject();

        try
        {
            // Each handler returns the JSON that is sent back, indented, as the single text item
            // of the tool result.
            JsonNode? out_ = name switch
            {
                "list_connections"  => await ListConnectionsAsync(ct).ConfigureAwait(false),
                "list_tables"       => await ListTablesAsync(args, ct).ConfigureAwait(false),
                "describe_table"    => await DescribeTableAsync(args, ct).ConfigureAwait(false),
                "list_jobs"         => ListJobs(),
                "get_job"           => GetJob(args),
                "validate_job"      => ValidateJob(args),
                "save_job"          => SaveJob(args),
                "verify_tables"     => await VerifyTablesAsync(args, ct).ConfigureAwait(false),
                "run_job"           => await RunJobAsync(args, ct).ConfigureAwait(false),
                _ => throw new McpServerException(-32602, "Unknown tool: " + name),
            };

            return ToolResult(out_.ToJsonString(Indented), isError: false);
        }
        catch (McpServerException) { throw; }        // protocol problem, not a tool result
        catch (OperationCanceledException) { throw; } // cancellation crosses the boundary untouched
        catch (Exception ex)
        {
            // A Tool Execution Error (isError) - the model gets the text and may retry - rather than
            // a JSON-RPC protocol error. Profiles, provider and file errors are all recoverable.
            return ToolResult(ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Wraps text in the tools/call result shape: one text content item plus the isError flag.
    /// </summary>
    private static JsonObject ToolResult(string text, bool isError) =>
        new()
        {
            ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = text } },
            ["isError"] = isError,
        };

    /// <summary>
    /// A missing, null or empty argument throws InvalidOperationException, which CallToolAsync
    /// reports as a tool error; a whitespace-only value is accepted.
    /// </summary>
    private static string ArgString(JsonObject args, string name)
    {
        var value = args[name]?.GetValue<string>();
        if (value is null || value.Length <= 0)
            throw new InvalidOperationException("The argument '" + name + "' is required.");
        return value;
    }

    // ------------------------------------------------------------------ tools

    private async Task<JsonNode> ListConnectionsAsync(CancellationToken ct)
    {
        // The local shadows the profiles field, hence this.profiles on the right.
        var profiles = await this.profiles.GetAllAsync(ct).ConfigureAwait(false);

        // A null environment is sent as an empty string so every entry carries the same three
        // string fields.
        return new JsonArray(profiles.Select(pr => (JsonNode)new JsonObject
        {
            ["name"]        = pr.Name,
            ["type"]        = pr.Type.ToString(),
            ["environment"] = pr.Environment ?? "",
        }).ToArray());
        // Deliberately nothing else: no host, no password, no connection string.
    }

    private async Task<JsonNode> ListTablesAsync(JsonObject args, CancellationToken ct)
    {
        var profile = await ResolveConnectionAsync(args, "connection", "environment", ct).ConfigureAwait(false);
        // The provider is chosen by the database type of the resolved profile.
        var tables  = await factory.GetProvider(profile.Type).GetTablesAsync(profile, ct).ConfigureAwait(false);

        // Each table is rendered with ReplicatorRun.QualifiedName before counting and truncation.
        var names = tables.Select(ReplicatorRun.QualifiedName).ToList();

        // total counts every table while tables keeps at most MaxTables: with 2500 tables the
        // reply has total 2500, truncated true and the first 2000 names in provider order.
        return new JsonObject
        {
            ["total"]     = names.Count,
            ["truncated"] = names.Count > MaxTables,
            ["tables"]    = new JsonArray(names.Take(MaxTables).Select(n => (JsonNode)n).ToArray()),
        };
    }

    private async Task<JsonNode> DescribeTableAsync(JsonObject args, CancellationToken ct)
    {
        var profile = await ResolveConnectionAsync(args, "connection", "environment", ct).ConfigureAwait(false);
        // The table name is passed as given to DataOrigin.Table; its existence is not checked
        // here, so an unknown table fails, if at all, inside the provider.
        var table   = ArgString(args, "table");

        var columns = await factory.GetProvider(profile.Type)
            .GetColumnsAsync(profile, DataOrigin.Table(table), ct).ConfigureAwait(false);

        // DataType as the provider reports it for that database type.
        return new JsonArray(columns.Select(c => (JsonNode)new JsonObject
        {
            ["name"]       = c.ColumnName,
            ["type"]       = c.DataType,
            ["max_length"] = c.MaxLength,
            ["nullable"]   = c.IsNullable,
            ["primary_key"] = c.IsPrimaryKey,
        }).ToArray());
    }

    private string JobPath(JsonObject args)
    {
        var file = ArgString(args, "name");
        // Rejects any directory part by comparing with Path.GetFileName: 'sub/a.json' or
        // '../a.json' reduce to 'a.json' and fail, so the path stays directly inside JobsFolder.
        // The extension check ignores case, so 'A.JSON' is accepted.
        if (file != Path.GetFileName(file) || !file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("name must be a job file name ending in .json.");
        return Path.Combine(options.JobsFolder, file);
    }

    private JsonNode ListJobs()
    {
        // A missing jobs folder is reported as an empty list rather than an error.
        if (!Directory.Exists(options.JobsFolder))
            return new JsonArray();

        // Sorted case-insensitively so the order does not depend on the file system; the .mcp.tmp
        // side files SaveJob writes do not match the pattern.
        var jobs = Directory.EnumerateFiles(options.JobsFolder, "*.json")
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(p =>
            {
                string? tipo = null;
                // A file that fails to load with a JSON, invalid-operation or I/O error is still
                // listed, with type null; any other exception propagates and fails the whole
                // listing as a tool error.
                try { tipo = JobDefinition.LoadDraft(p).Tipo.ToString(); }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or IOException) { }
                return (JsonNode)new JsonObject { ["name"] = Path.GetFileName(p), ["type"] = tipo };
            })
            .ToArray();

        return new JsonArray(jobs);
    }

    private JsonNode GetJob(JsonObject args)
    {
        var raw = File.ReadAllText(JobPath(args));
        // Comments and trailing commas are allowed so hand-edited job files still parse; the raw
        // text is parsed rather than loaded as a JobDefinition, so the client sees the file's own
        // structure.
        var jsonOptions = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        var node = JsonNode.Parse(raw, documentOptions: jsonOptions)!;
        // Masking happens on the parsed tree only; the file on disk is not changed.
        Redact(node);
        return node;
    }

    // Keys that may carry a secret. The model only reads; a job that needs a real secret is
    // still run by the CLI from the file on disk.
    private static readonly string[] SecretWords =
        ["password", "passwd", "secret", "token", "api_key", "apikey", "key", "sas", "credential"];

    /// <summary>
    /// A name matches when it contains any of the words, ignoring case, except the exact name
    /// 'key': 'apiKey', 'sasToken' and 'primaryKey' match, 'key' alone does not.
    /// </summary>
    private static bool SecretKey(string name) =>
        !name.Equals("key", StringComparison.OrdinalIgnoreCase)   // a key column name, not a secret
        && SecretWords.Any(word => name.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Walks the tree depth first; ToList snapshots the properties because replacing obj[key] while
    /// enumerating the same object would fail.
    /// </summary>
    private static void Redact(JsonNode? node)
    {
        switch (node)
        {
            case JsonArray array:
                foreach (var item in array) Redact(item);
                break;
            case JsonObject obj:
                foreach (var (key, value) in obj.ToList())
                {
                    // Only a non-empty string under a secret key is masked, so an empty secret
                    // stays visible as empty; objects and arrays under such a key are walked into,
                    // other values are left as they are.
                    if (SecretKey(key) && value is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0)
                        obj[key] = Redacted;
                    else
                        Redact(value);
                }
                break;
        }
    }

    /// <summary>
    /// True when any string anywhere in the tree equals Redacted, whatever its key, so a definition
    /// that really holds the text *** is refused as well.
    /// </summary>
    private static bool HasSecretValue(JsonNode? node) => node switch
    {
        JsonArray array   => array.Any(HasSecretValue),
        JsonObject obj    => obj.Any(p => HasSecretValue(p.Value)),
        JsonValue value   => value.TryGetValue<string>(out var s) && s == Redacted,  // did get_job leak through
        _ => false,
    };

    private JsonNode ValidateJob(JsonObject args)
    {
        // Load and Validate throw on a bad file and CallToolAsync turns that message into the tool
        // result, so the success object is built only for a valid job.
        var job = JobDefinition.Load(JobPath(args));
        job.Validate();
        return new JsonObject { ["valid"] = true, ["type"] = job.Tipo.ToString() };
    }

    private JsonNode SaveJob(JsonObject args)
    {
        var path = JobPath(args);
        // Checked before anything touches the disk: a bad name, a non-object definition or masked
        // values leave the folder unchanged.
        var definition = args["definition"] as JsonObject
            ?? throw new InvalidOperationException("definition must be a JSON object.");

        // get_job redacts secrets; saving that back would silently break the job.
        if (HasSecretValue(definition))
            throw new InvalidOperationException(
                "The definition contains redacted values (***). Save the original job JSON; "
              + "the CLI resolves secrets from the file on disk.");

        // Creates the jobs folder on the first save; does nothing when it already exists.
        Directory.CreateDirectory(options.JobsFolder);

        // Validate the exact file that gets saved, replacing the target only once it is known-good.
        var tmp = path + ".mcp.tmp";
        // The definition goes to a side file next to the target, is loaded and validated from
        // there, and only then replaces the target through File.Move, so a failing definition
        // never overwrites a working job.
        try
        {
            File.WriteAllText(tmp, definition.ToJsonString(Indented));
            var job = JobDefinition.Load(tmp);
            // Points the loaded job at the final path rather than the side file before Validate
            // runs.
            job.SourceFilePath = path;
            job.Validate();
            File.Move(tmp, path, overwrite: true);
            return new JsonObject
            {
                ["saved"] = Path.GetFileName(path),
                ["type"]  = job.Tipo.ToString(),
            };
        }
        finally
        {
            // Runs on both paths: after a successful move the side file is gone and File.Delete
            // ignores a missing file; after a failure it removes the leftover while any existing
            // job stays untouched.
            File.Delete(tmp);
        }
    }

    private async Task<JsonNode> VerifyTablesAsync(JsonObject args, CancellationToken ct)
    {
        // Each side is resolved with its own environment argument, so two connections sharing a
        // name in different environments can be compared.
        var source = await ResolveConnectionAsync(args, "source", "source_environment", ct).ConfigureAwait(false);
        var target = await ResolveConnectionAsync(args, "target", "target_environment", ct).ConfigureAwait(false);

        // Every named table is marked Selected and the same name is used on both connections; an
        // empty array is rejected before any database work.
        var tables = (args["tables"] as JsonArray
                ?? throw new InvalidOperationException("tables must be an array of table names."))
            .Select(t => new ReplicatorTable { Table = t!.GetValue<string>(), Selected = true })
            .ToList();
        if (tables.Count == 0)
            throw new InvalidOperationException("tables must name at least one table.");

        // Each side is paired with the provider for its own database type.
        var results = await ReplicatorRun.ChecksumAsync(
            new ReplicatorPreset { Tables = tables },
            (factory.GetProvider(source.Type), source),
            (factory.GetProvider(target.Type), target),
            null,
            ct).ConfigureAwait(false);

        // One entry per checksum result, in the order ChecksumAsync returns them.
        return new JsonArray(results.Select(ChecksumToJson).ToArray());
    }

    private async Task<JsonNode> RunJobAsync(JsonObject args, CancellationToken ct)
    {
        // The job is loaded and validated, then checked for permission before RunJob is called, so
        // a refused job never starts.
        var path = JobPath(args);
        var job  = JobDefinition.Load(path);
        job.Validate();

        await EnsureRunAllowedAsync(job, ct).ConfigureAwait(false);

        // The exit code and log come back from the RunJob delegate and are passed on unchanged;
        // success is simply exit code 0.
        var (exitCode, log) = await options.RunJob(path, ct).ConfigureAwait(false);
        return new JsonObject
        {
            ["exit_code"] = exitCode,
            ["success"]   = exitCode == 0,
            ["log"]       = log,
        };
    }

    internal async Task EnsureRunAllowedAsync(JobDefinition job, CancellationToken ct)
    {
        // An empty allow-list blocks every run, including the export, status and assess jobs that
        // skip the target check below.
        if (options.RunEnvironments.Count == 0)
            throw new InvalidOperationException(
                "MCP runs are not allowed in any environment. Allow them in Settings (DorvaRo: MCP: Run environments).");

        // These three types return without any target or mode check.
        if (job.Tipo is JobType.Export or JobType.Status or JobType.Assess)
            return;

        string? environment;
        string? profileName;
        string? mode;
        // Target and mode come from the referenced replicator preset file, not from the job
        // itself.
        if (job.Tipo == JobType.Replicate)
        {
            var preset = ReplicatorPreset.Load(job.ResolveReplicatorPath());
            environment = preset.Target.Environment;
            profileName = preset.Target.RawProfile;
            mode        = preset.Mode;
        }
        else if (job.Tipo == JobType.Sync && !string.IsNullOrWhiteSpace(job.Sync))
        {
            // A sync job naming a sync preset takes its target and mode from that preset; an
            // inline sync falls through to Destino.
            var preset = SyncPreset.Load(job.ResolveSyncPath());
            environment = preset.Target.Environment;
            profileName = preset.Target.RawProfile;
            mode        = preset.Mode;
        }
        else if (job.Destino != null && job.Tipo is JobType.Insert or JobType.Clone or JobType.Sync)
        {
            environment = job.Destino.Environment;
            profileName = job.Destino.Db;
            mode        = job.Tipo == JobType.Sync ? job.EffectiveSyncMode().ToString() : null;
        }
        else
        {
            // Any other job, such as send or generate, or an insert without Destino, is refused
            // because no target can be checked.
            throw new InvalidOperationException(
                $"A job of type {job.Tipo} has no target connection to check, so it cannot run through MCP.");
        }

        // The mode is compared as text, ignoring case, with the ForceLoad name, so 'forceload' in
        // a preset is caught too; a null mode never matches.
        if (string.Equals(mode, nameof(SyncMode.ForceLoad), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "A full load (TRUNCATE) is never run through MCP; start it from dorvaRo yourself.");

        var profiles = await this.profiles.GetAllAsync(ct).ConfigureAwait(false);
        // The target is looked up in the saved profiles with the environment and name taken from
        // the job or preset.
        var target   = ProfileLookup.TryResolve(profiles, environment, profileName)
            ?? throw new InvalidOperationException($"No saved connection named '{profileName}'.");

        // A connection without environment counts as '', which passes only if the allow-list holds
        // an empty entry. With dev and test allowed, a target in 'Test' passes and one in 'prod'
        // is refused, the message listing the allowed environments.
        var targetEnvironment = target.Environment ?? "";
        if (!options.RunEnvironments.Contains(targetEnvironment, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"The target connection '{target.Name}' is in environment '{targetEnvironment}', "
              + "where MCP runs are not allowed. "
              + $"Allowed environments: {string.Join(", ", options.RunEnvironments)}.");
    }

    private async Task<ConnectionProfile> ResolveConnectionAsync(JsonObject args, string nameArg, string envArg, CancellationToken ct)
    {
        // The environment argument is optional and passed as null when absent; the matching itself
        // is left to ProfileLookup.TryResolve.
        var profiles = await this.profiles.GetAllAsync(ct).ConfigureAwait(false);
        var name     = ArgString(args, nameArg);

        // A failed lookup becomes a tool error that points the client to list_connections.
        return ProfileLookup.TryResolve(profiles, args[envArg]?.GetValue<string>(), name)
            ?? throw new InvalidOperationException(
                $"No saved connection named '{name}'. Call list_connections to see what is available.");
    }
}
