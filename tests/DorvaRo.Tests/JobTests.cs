using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using DorvaRo.Application.Cli;
using DorvaRo.Application.Presets;
using DorvaRo.Application.Services;
using DorvaRo.Application.Services.DataGen;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Factories;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using Xunit;

namespace DorvaRo.Tests;

/// <summary>Job files run by the job runner, the MCP server, the local job API and the engine's queues,
/// on SQLite databases the tests make.</summary>
public class JobTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dorvaro-jobs-" + Guid.NewGuid().ToString("N"));
    private readonly ProfileRepository _profiles;
    private readonly ProviderFactory _factory = new();
    private readonly ConnectionProfile _src, _dst;
    private readonly JobRunner _runner;

    /// <summary>The licence the test sets: every capability, no row cap.</summary>
    private sealed class TestGate : ILicenseGate
    {
        public bool IsActivated => true;
        public int? MaxRowsPerRun => null;
        public bool Allows(Capability capability) => true;
    }

    public JobTests()
    {
        Directory.CreateDirectory(_dir);
        _profiles = new ProfileRepository(Path.Combine(_dir, "profiles.json"));
        _src = new ConnectionProfile { Name = "src", Type = DatabaseType.Sqlite, DatabaseName = Path.Combine(_dir, "src.db") };
        _dst = new ConnectionProfile { Name = "dst", Type = DatabaseType.Sqlite, DatabaseName = Path.Combine(_dir, "dst.db") };
        _profiles.SaveAsync(_src).GetAwaiter().GetResult();
        _profiles.SaveAsync(_dst).GetAwaiter().GetResult();
        Sql(_src, "CREATE TABLE customers (id INT NOT NULL PRIMARY KEY, name VARCHAR(40), amount DECIMAL(10,2))",
            "INSERT INTO customers VALUES (1,'Ana',10.5),(2,'Bruno',20),(3,'Carla',30),(4,'Davi',40),(5,'Eva',50)");
        var gate = new TestGate();
        _runner = new JobRunner(_profiles, _factory,
            new SyncService(_profiles, _factory, license: gate),
            new CompareService(_profiles, _factory),
            new ExportService(_profiles, _factory, license: gate),
            integration: new IntegrationService(_profiles, _factory, new IntegrationDestinationFactory(null, _profiles, _factory),
                null, gate, Path.Combine(_dir, "integration")),
            dataGen: new DataGeneratorService(_factory, license: gate));
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private void Sql(ConnectionProfile p, params string[] statements)
    {
        foreach (var s in statements) _factory.GetProvider(p.Type).ExecuteDdlAsync(p, s).GetAwaiter().GetResult();
    }

    private long Count(ConnectionProfile p, string table)
        => _factory.GetProvider(p.Type).CountAsync(p, table, "").GetAwaiter().GetResult();

    /// <summary>Writes the job file and runs it as the program does: load, then the runner.</summary>
    private async Task<JobReport> RunJobFile(string json, string name = "job.job.json")
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, json);
        return await _runner.RunAsync(JobDefinition.Load(path));
    }

    private static void AssertOk(JobReport report) => Assert.True(report.Success, report.Error);

    [Fact]
    public async Task Export_job_writes_the_table_to_its_file()
    {
        var report = await RunJobFile("""{"nome":"exp","tipo":"export","origem":{"db":"src","object":"customers","key":"id"},"format":"CSV","directory":"out","file":"customers.csv"}""");
        AssertOk(report);
        Assert.Equal(JobType.Export, report.Type);
        Assert.Equal(5, report.RowsProcessed);
        Assert.Equal(6, File.ReadAllLines(Path.Combine(_dir, "out", "customers.csv")).Count(l => l.Length > 0));
    }

    [Fact]
    public async Task Sync_job_upserts_the_target()
    {
        Sql(_dst, "CREATE TABLE customers (id INT NOT NULL PRIMARY KEY, name VARCHAR(40), amount DECIMAL(10,2))",
            "INSERT INTO customers VALUES (1,'Ana',10.5),(2,'old',1)");
        var report = await RunJobFile("""{"nome":"sync","tipo":"sync","mode":"Upsert","origem":{"db":"src","object":"customers","key":"id"},"destino":{"db":"dst","object":"customers"}}""");
        AssertOk(report);
        Assert.Equal(5, Count(_dst, "customers"));
        Assert.Equal(3, report.Metrics[Localizer.T(Strings.Job_MetricInserted)]);
    }

    [Fact]
    public async Task Compare_job_reports_the_differences_and_fails_on_them_when_asked()
    {
        Sql(_dst, "CREATE TABLE customers (id INT NOT NULL PRIMARY KEY, name VARCHAR(40), amount DECIMAL(10,2))",
            "INSERT INTO customers VALUES (1,'Ana',10.5),(2,'changed',20),(9,'extra',1)");
        var report = await RunJobFile("""{"nome":"cmp","tipo":"status","falharSeDiferente":true,"origem":{"db":"src","object":"customers","key":"id"},"destino":{"db":"dst","object":"customers"}}""");
        Assert.False(report.Success);
        Assert.Equal(1, report.Metrics[Localizer.T(I18nKeys.CmpMetricRowsMatched)]);
        Assert.Equal(3, report.Metrics[Localizer.T(I18nKeys.CmpMetricMissingInDestination)]);
        Assert.Equal(1, report.Metrics[Localizer.T(I18nKeys.CmpMetricMissingInSource)]);
        Assert.Equal(1, report.Metrics[Localizer.T(I18nKeys.CmpMetricMismatched)]);
        Assert.Contains(report.Details!, d => d.StartsWith("2: "));
    }

    [Fact]
    public async Task Send_job_runs_the_integration_file()
    {
        var output = Path.Combine(_dir, "sent.jsonl");
        IntegrationDefinitionFile.Save(Path.Combine(_dir, "customers.integration.json"), new IntegrationDefinition
        {
            Name = "customers",
            Source = new IntegrationSource { Kind = IntegrationSourceKind.Database, ProfileName = "src", ObjectKind = SourceKind.Table, ObjectName = "customers", KeyColumn = "id" },
            Mapping = [new IntegrationFieldMap { Source = "id", Target = "id", Type = IntegrationFieldType.Integer }, new IntegrationFieldMap { Source = "name", Target = "name" }],
            Destination = new IntegrationDestination { Kind = IntegrationDestinationKind.File, Settings = new() { ["path"] = output, ["format"] = "jsonl" } },
        });
        var report = await RunJobFile("""{"nome":"send","tipo":"send","integration":"customers.integration.json"}""");
        AssertOk(report);
        Assert.Equal(5, report.RowsProcessed);
        Assert.Equal(5, File.ReadAllLines(output).Count(l => l.Contains("\"name\"")));
    }

    [Fact]
    public async Task Generate_job_fills_the_layouts_table()
    {
        Sql(_dst, "CREATE TABLE people (id INT NOT NULL PRIMARY KEY, name VARCHAR(40))");
        File.WriteAllText(Path.Combine(_dir, "people.datagen.json"), """
            {"toTable":true,"targetConnection":"dst","targetTable":"people","rowCount":20,"seed":7,"columns":[
              {"columnName":"id","category":"Int32","isPrimaryKey":true,"strategy":"Sequence"},
              {"columnName":"name","category":"Text","maxLength":40,"strategy":"FirstName"}]}
            """);
        var report = await RunJobFile("""{"nome":"gen","tipo":"generate","datagen":"people.datagen.json"}""");
        AssertOk(report);
        Assert.Equal(20, report.RowsProcessed);
        Assert.Equal(20, Count(_dst, "people"));
    }

    [Fact]
    public async Task Clone_table_job_creates_and_fills_the_target_table()
    {
        new CloneTablePreset
        {
            Source = new() { SourceProfile = "src" }, Target = new() { TargetProfile = "dst" }, Tables = ["customers"],
        }.Save(Path.Combine(_dir, "customers.clonetable.json"));
        var report = await RunJobFile("""{"nome":"clone","tipo":"clonetable","cloneTable":"customers.clonetable.json"}""");
        AssertOk(report);
        Assert.Equal(JobType.CloneTable, report.Type);
        Assert.Equal(5, Count(_dst, "customers"));
    }

    [Fact]
    public async Task A_job_without_a_required_field_is_refused_with_the_field()
    {
        var path = Path.Combine(_dir, "bad.job.json");
        File.WriteAllText(path, """{"nome":"bad","tipo":"sync","origem":{"db":"src","object":"customers"},"destino":{"db":"dst"}}""");
        var refused = Assert.Throws<JobException>(() => JobDefinition.Load(path).Validate());
        Assert.StartsWith("\"origem.key\"", refused.Message);
        var report = await _runner.RunAsync(JobDefinition.Load(path));
        Assert.False(report.Success);
        Assert.Equal(refused.Message, report.Error);
        File.WriteAllText(path, """{"nome":"no type"}""");
        Assert.StartsWith("\"tipo\"", Assert.Throws<JobException>(() => JobDefinition.Load(path)).Message);
    }

    [Fact]
    public async Task Mcp_server_answers_initialize_tools_list_and_list_tables_over_its_stream()
    {
        var server = new McpServer(_profiles, _factory, new McpOptions(_dir, ["DEV"], (_, _) => Task.FromResult((0, "")), "9.9"));
        var input = string.Join("\n",
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"list_tables","arguments":{"connection":"src"}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"get_job","arguments":{"name":"copy.json"}}}""");
        File.WriteAllText(Path.Combine(_dir, "copy.json"), """{"nome":"copy","tipo":"sync","origem":{"db":"src","object":"customers","key":"id"},"destino":{"db":"src","object":"copy"}}""");
        var output = new StringWriter();
        await server.RunAsync(new StringReader(input), output);

        var replies = output.ToString().Split('\n').Where(l => l.Trim().Length > 0).Select(l => JsonNode.Parse(l)!).ToList();
        Assert.Equal(4, replies.Count);   // the notification gets no answer
        Assert.Equal("2025-03-26", replies[0]["result"]!["protocolVersion"]!.GetValue<string>());
        Assert.Contains("list_tables", replies[1]["result"]!["tools"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()));
        var call = replies[2]["result"]!;
        Assert.False(call["isError"]!.GetValue<bool>());
        var tables = JsonNode.Parse(call["content"]![0]!["text"]!.GetValue<string>())!;
        Assert.Contains("customers", tables["tables"]!.AsArray().Select(t => t!.GetValue<string>()));
        // A key column's name is not a secret: get_job hands it back as written.
        Assert.Equal("id", JsonNode.Parse(replies[3]["result"]!["content"]![0]!["text"]!.GetValue<string>())!["origem"]!["key"]!.GetValue<string>());
    }

    [Fact]
    public async Task Local_api_runs_an_enqueued_job_to_its_end_and_refuses_a_request_without_the_token()
    {
        var jobs = Path.Combine(_dir, "jobs");
        Directory.CreateDirectory(jobs);
        File.WriteAllText(Path.Combine(jobs, "nightly.job.json"), """{"nome":"nightly","tipo":"export","origem":{"db":"src","object":"customers","key":"id"},"format":"JSON","directory":"..","file":"nightly.json"}""");
        using var engine = new JobEngine(() => new EngineConfig(2, [new EngineQueue(EngineConfig.DefaultQueue)]), async (launch, ct) =>
        {
            var report = await _runner.RunAsync(JobDefinition.Load(launch.File), null, ct);
            return new EngineResult(report.Success ? 0 : 1, report.OneLine);
        });
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var ready = new TaskCompletionSource<string>();
        using var stop = new CancellationTokenSource();
        var host = new EngineServer(engine, jobs, () => new ApiSettings(true, port, "t0ken"), line => ready.TrySetResult(line),
            TimeSpan.FromMilliseconds(100)).RunAsync(stop.Token);
        Assert.Contains("ready", await ready.Task);

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("api/jobs/jobs/nightly.job/run", null)).StatusCode);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "t0ken");
        var queued = await http.PostAsync("api/jobs/jobs/nightly.job/run", null);
        Assert.Equal(HttpStatusCode.Accepted, queued.StatusCode);
        var id = JsonNode.Parse(await queued.Content.ReadAsStringAsync())!["id"]!.GetValue<string>();

        JsonNode run;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        do
        {
            await Task.Delay(200);
            run = JsonNode.Parse(await http.GetStringAsync("api/jobs/runs/" + id))!;
        } while (run["status"]!.GetValue<string>() is EngineRunStatus.Queued or EngineRunStatus.Running && DateTime.UtcNow < deadline);
        Assert.Equal(EngineRunStatus.Succeeded, run["status"]!.GetValue<string>());
        Assert.Contains("src", await http.GetStringAsync("api/jobs/runs/" + id + "/log"));
        Assert.True(File.Exists(Path.Combine(_dir, "nightly.json")));

        stop.Cancel();
        Assert.True(await host);
    }

    [Fact]
    public void Local_api_lists_each_job_file_under_the_name_its_run_takes()
    {
        var jobs = Path.Combine(_dir, "jobs");
        Directory.CreateDirectory(jobs);
        File.WriteAllText(Path.Combine(jobs, "nightly.job.json"), """{"nome":"nightly","tipo":"export","origem":{"db":"src","object":"customers","key":"id"},"format":"JSON","directory":"..","file":"nightly.json"}""");
        using var engine = new JobEngine(() => new EngineConfig(1, [new EngineQueue(EngineConfig.DefaultQueue)]),
            (_, _) => Task.FromResult(new EngineResult(0, "")));
        using var api = new LocalJobApi(jobs, "t0ken", engine);

        var name = Assert.Single(JsonNode.Parse(api.Handle("GET", "/api/jobs/jobs", "Bearer t0ken").Body)!.AsArray())!.GetValue<string>();
        Assert.Equal(202, api.Handle("POST", "/api/jobs/jobs/" + name + "/run", "Bearer t0ken").Status);
    }

    /// <summary>A clock the test moves by hand.</summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now = new(2025, 1, 1, 8, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task Engine_takes_the_highest_effective_priority_first_and_an_old_run_ages_up()
    {
        var clock = new ManualClock();
        var started = new List<string>();
        var release = new Dictionary<string, TaskCompletionSource<bool>>();
        using var engine = new JobEngine(() => new EngineConfig(1, [new EngineQueue(EngineConfig.DefaultQueue)]), async (launch, ct) =>
        {
            TaskCompletionSource<bool> gate;
            lock (started) { started.Add(launch.File); gate = release[launch.File] = new TaskCompletionSource<bool>(); }
            await gate.Task;
            return new EngineResult(0, "");
        }, clock);

        async Task<string> NextStarted(int count)
        {
            for (var i = 0; i < 200 && started.Count < count; i++) await Task.Delay(25);
            lock (started) return started[count - 1];
        }

        engine.Enqueue("blocker", "blocker", "test");
        await NextStarted(1);
        engine.Enqueue("old", "old", "test", priority: 3);
        clock.Now += TimeSpan.FromTicks(JobEngine.AgingStep.Ticks * 2);   // two aging steps: 3 -> 5
        engine.Enqueue("low", "low", "test", priority: 4);
        engine.Enqueue("high", "high", "test", priority: 5);

        var order = new List<string>();
        for (var n = 2; n <= 4; n++)
        {
            lock (started) release[started[n - 2]].SetResult(true);
            order.Add(await NextStarted(n));
        }
        release[order[2]].SetResult(true);
        Assert.Equal(new[] { "old", "high", "low" }, order);   // old aged to 5 and waited longer than high
    }

    [Fact]
    public async Task Engine_repeat_backs_off_after_each_failure_and_pauses_at_the_limit()
    {
        var clock = new ManualClock();
        var runs = 0;
        using var engine = new JobEngine(() => new EngineConfig(1, [new EngineQueue(EngineConfig.DefaultQueue)]),
            (_, _) => { Interlocked.Increment(ref runs); return Task.FromResult(new EngineResult(1, "failed")); }, clock);
        EngineRepeat? paused = null;
        engine.RepeatPaused += r => paused = r;

        var repeat = engine.Repeat("flaky", "flaky", TimeSpan.FromSeconds(10), maxFailures: 3);
        var waits = new List<TimeSpan>();
        for (var failures = 1; failures <= 3; failures++)
        {
            for (var i = 0; i < 200 && repeat.Failures < failures; i++) await Task.Delay(25);
            Assert.Equal(failures, repeat.Failures);
            if (failures < 3)
            {
                waits.Add(repeat.NextUtc - clock.Now.UtcDateTime);
                clock.Now = repeat.NextUtc;
                engine.HoldRepeats(false);   // a wake: the due repeat starts now
            }
        }
        Assert.Equal(new[] { TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60) }, waits);
        Assert.True(repeat.Paused);
        Assert.Same(repeat, paused);
        Assert.Equal(3, runs);
    }
}
