using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using ClosedXML.Excel;
using DorvaRo.Application.Presets;
using DorvaRo.Application.Services;
using DorvaRo.Application.Services.DataGen;
using DorvaRo.Application.Services.Health;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Application.Services.Postback;
using DorvaRo.Application.Services.SqlAssist;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Factories;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Licensing.Api;
using DorvaRo.Licensing.Crypto;
using DorvaRo.Licensing.Hardware;
using DorvaRo.Licensing.Services;
using DorvaRo.Licensing.Storage;
using Xunit;

namespace DorvaRo.Tests;

/// <summary>The Application's services as the program creates them, on tables the tests make.</summary>
public class ApplicationTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dorvaro-app-" + Guid.NewGuid().ToString("N"));
    private readonly ProviderFactory _providers = new();
    private readonly ProfileRepository _repo;

    public ApplicationTests()
    {
        Directory.CreateDirectory(_dir);
        _repo = new ProfileRepository(Path.Combine(_dir, "profiles.json"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    public static TheoryData<DatabaseType> Engines => InfrastructureTests.Engines;

    /// <summary>The licence service with no licence stored: the Free tier.</summary>
    private LicenseService FreeTier() => new(new WindowsHardwareIdentityProvider(), new LocalLicenseStorage(Path.Combine(_dir, "licence.dat")),
        new LicenseSignatureVerifier(), new OfflineLicenseApiClient(), "1.0.0");

    private async Task<ConnectionProfile> SavedAsync(DatabaseType type, string name)
    {
        var profile = InfrastructureTests.Server(type, _dir);
        profile.Name = name;
        if (type == DatabaseType.Sqlite) profile.DatabaseName = Path.Combine(_dir, name + ".db");
        await _repo.SaveAsync(profile);
        return profile;
    }

    private async Task<string> TableAsync(ConnectionProfile profile, int rows, Func<int, string>? name = null)
    {
        var table = "a_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var provider = _providers.GetProvider(profile.Type);
        await provider.ExecuteDdlAsync(profile, $"CREATE TABLE {table} (id INT NOT NULL PRIMARY KEY, name VARCHAR(40), amount DECIMAL(10,2))");
        if (rows > 0)
            await provider.BulkInsertAsync(profile, table, new[] { "id", "name", "amount" },
                Enumerable.Range(1, rows).Select(i => (IDictionary<string, object?>)new Dictionary<string, object?>
                    { ["id"] = i, ["name"] = name?.Invoke(i) ?? "n" + i, ["amount"] = i * 1.25m }).ToList());
        return table;
    }

    private async Task<List<IDictionary<string, object?>>> RowsAsync(ConnectionProfile profile, string table)
        => await _providers.GetProvider(profile.Type).FetchPageAsync(profile, table, "id", null, 1000, null);

    [Theory]
    [MemberData(nameof(Engines))]
    public async Task Sync_copies_and_updates_rows_by_key_in_each_mode(DatabaseType type)
    {
        var source = await SavedAsync(DatabaseType.Sqlite, "src");
        var target = await SavedAsync(type, "dst");
        var from = await TableAsync(source, 6, i => "new" + i);
        var sync = new SyncService(_repo, _providers);
        SyncOperation Op(SyncMode mode, string to) => new()
        {
            SourceProfileId = source.Id, TargetProfileId = target.Id, SourceTableName = from, DestTableName = to, KeyColumn = "id", Mode = mode, PageSize = 4
        };
        foreach (var (mode, expected) in new[]
        {
            (SyncMode.InsertNew, new[] { "old1", "old2", "new3", "new4", "new5", "new6" }),
            (SyncMode.Upsert, new[] { "new1", "new2", "new3", "new4", "new5", "new6" }),
            (SyncMode.UpdateOnly, new[] { "new1", "new2" }),
            (SyncMode.ForceLoad, new[] { "new1", "new2", "new3", "new4", "new5", "new6" }),
        })
        {
            var to = await TableAsync(target, 2, i => "old" + i);
            try
            {
                var result = await sync.SynchronizeAsync(Op(mode, to));
                Assert.True(result.Success, mode + ": " + result.Message);
                Assert.Equal(expected, (await RowsAsync(target, to)).Select(r => r["name"]));
            }
            finally { await _providers.GetProvider(type).ExecuteDdlAsync(target, $"DROP TABLE {to}"); }
        }
        var empty = await TableAsync(target, 0);
        var inserted = await sync.SynchronizeAsync(Op(SyncMode.InsertOnly, empty));
        Assert.Equal(6, inserted.Inserted);
        await _providers.GetProvider(type).ExecuteDdlAsync(target, $"DROP TABLE {empty}");
    }

    [Fact]
    public async Task Sync_on_the_free_tier_stops_at_its_row_cap()
    {
        var source = await SavedAsync(DatabaseType.Sqlite, "src");
        var target = await SavedAsync(DatabaseType.Sqlite, "dst");
        var from = await TableAsync(source, 130);
        var to = await TableAsync(target, 0);
        var result = await new SyncService(_repo, _providers, license: FreeTier()).SynchronizeAsync(new SyncOperation
        {
            SourceProfileId = source.Id, TargetProfileId = target.Id, SourceTableName = from, DestTableName = to, KeyColumn = "id", Mode = SyncMode.Upsert
        });
        Assert.Equal(TrialLimits.MaxRowsPerRun, (await RowsAsync(target, to)).Count);
        Assert.Equal(TrialLimits.MaxRowsPerRun, result.Inserted);
    }

    [Fact]
    public async Task Run_history_filter_finds_a_sync_by_its_table_and_profile()
    {
        var source = await SavedAsync(DatabaseType.Sqlite, "src");
        var target = await SavedAsync(DatabaseType.Sqlite, "dst");
        var from = await TableAsync(source, 3);
        var to = await TableAsync(target, 0);
        var history = new SyncHistoryStore(Path.Combine(_dir, "history.json"));
        await new SyncService(_repo, _providers, history: history).SynchronizeAsync(new SyncOperation
        {
            SourceProfileId = source.Id, TargetProfileId = target.Id, SourceTableName = from, DestTableName = to, KeyColumn = "id", Mode = SyncMode.Upsert
        });
        // The history window's own filter, over the run as the store reads it back.
        var matches = Type.GetType("App.ColumnMappingUi.SyncHistoryForm, DorvaRo", true)!.GetMethod("MatchesFilter", BindingFlags.NonPublic | BindingFlags.Static)!;
        var run = Assert.Single(await history.GetRecentAsync());
        foreach (var needle in new[] { to.ToUpperInvariant(), "dst" })
            Assert.True((bool)matches.Invoke(null, new object[] { run, needle })!, needle);
        Assert.False((bool)matches.Invoke(null, new object[] { run, "clone" })!);
    }

    [Theory]
    [MemberData(nameof(Engines))]
    public async Task Compare_finds_missing_extra_and_changed_rows(DatabaseType type)
    {
        var source = await SavedAsync(DatabaseType.Sqlite, "src");
        var target = await SavedAsync(type, "dst");
        var left = await TableAsync(source, 5);
        var right = await TableAsync(target, 6, i => i == 2 ? "changed" : "n" + i);
        var provider = _providers.GetProvider(type);
        try
        {
            await provider.ExecuteDdlAsync(target, $"DELETE FROM {right} WHERE id = 4");
            var result = await new CompareService(_repo, _providers).CompareAsync(new CompareOperation
            {
                SourceProfileId = source.Id, TargetProfileId = target.Id, SourceTableName = left, DestTableName = right, KeyColumn = "id"
            });
            Assert.True(result.Success, result.Message);
            Assert.Equal((1, 1, 1, 3), (result.MissingInDestinationCount, result.MissingInSourceCount, result.MismatchedCount, result.MatchedCount));
            var keys = Path.Combine(_dir, "keys");
            foreach (var (profile, table) in new[] { (source, left), (target, right) })
            {
                await _providers.GetProvider(profile.Type).ExecuteDdlAsync(profile, $"CREATE TABLE {table}k (id INT NOT NULL, name VARCHAR(40) NOT NULL, PRIMARY KEY (id, name))");
                await _providers.GetProvider(profile.Type).ExecuteDdlAsync(profile, $"INSERT INTO {table}k SELECT id, name FROM {table}");
            }
            await new CompareService(_repo, _providers).CompareAsync(new CompareOperation
            {
                SourceProfileId = source.Id, TargetProfileId = target.Id, SourceTableName = left + "k", DestTableName = right + "k", KeyColumn = "id", KeysFileBase = keys
            });
            Assert.Equal(new[] { "(2,'n2')", "(4,'n4')" }, DivergentKeysFile.ReadLiterals(keys + ".dest.json").OrderBy(k => k));
        }
        finally { await provider.ExecuteDdlAsync(target, $"DROP TABLE {right}"); await provider.ExecuteDdlAsync(target, $"DROP TABLE IF EXISTS {right}k"); }
    }

    [Fact]
    public async Task Export_writes_a_table_in_each_file_format_that_reads_back()
    {
        var source = await SavedAsync(DatabaseType.Sqlite, "src");
        var table = await TableAsync(source, 3, i => i == 2 ? "a \"quoted\", name" : "n" + i);
        var export = new ExportService(_repo, _providers);
        async Task<string> Export(ExportFormat format, string ext)
        {
            var path = Path.Combine(_dir, "out." + ext);
            var result = await export.ExportAsync(new ExportOperation
            {
                SourceProfileId = source.Id, SourceTableName = table, KeyColumn = "id", Format = format, DestinationPath = path,
                CsvDelimiter = ",", EncodingName = "utf-8", SqlTerminator = ";", TargetObjectName = "copy"
            });
            Assert.True(result.Success, format + ": " + result.Message);
            Assert.Equal(3, result.RowsWritten);
            return path;
        }
        var csv = File.ReadAllLines(await Export(ExportFormat.Csv, "csv"));
        Assert.Equal(4, csv.Length);
        Assert.Contains("\"a \"\"quoted\"\", name\"", csv[2]);
        using (var json = JsonDocument.Parse(File.ReadAllText(await Export(ExportFormat.Json, "json"))))
            Assert.Equal("a \"quoted\", name", json.RootElement[1].GetProperty("name").GetString());
        Assert.Equal(3, XDocument.Load(await Export(ExportFormat.Xml, "xml")).Root!.Elements().Count());
        Assert.Contains("<table", File.ReadAllText(await Export(ExportFormat.Html, "html")), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("| n3 |", File.ReadAllText(await Export(ExportFormat.Markdown, "md")));
        using (var book = new XLWorkbook(await Export(ExportFormat.Excel, "xlsx")))
            Assert.Equal("n3", book.Worksheet(1).Cell(4, 2).GetString());

        var script = File.ReadAllText(await Export(ExportFormat.SqlInsert, "sql"));
        var target = await SavedAsync(DatabaseType.Sqlite, "dst");
        var copy = await TableAsync(target, 0);
        await _providers.GetProvider(DatabaseType.Sqlite).ExecuteDdlAsync(target, script.Replace("copy", copy));
        Assert.Equal(3, (await RowsAsync(target, copy)).Count);
    }

    [Fact]
    public async Task Code_generation_writes_a_csharp_record_with_the_csharp_type_of_each_column()
    {
        var source = await SavedAsync(DatabaseType.PostgreSql, "src");
        var table = "a_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var provider = _providers.GetProvider(source.Type);
        await provider.ExecuteDdlAsync(source, $"CREATE TABLE {table} (id BIGINT NOT NULL PRIMARY KEY, n INT, name VARCHAR(40), amount NUMERIC(10,2), "
            + "f DOUBLE PRECISION, active BOOLEAN, born TIMESTAMP, g UUID, b BYTEA, \"default\" INT)");
        try
        {
            var code = await new ExportService(_repo, _providers).GenerateAsync(new ExportOperation
            {
                SourceProfileId = source.Id, SourceTableName = table, KeyColumn = "id", Format = ExportFormat.CSharpModel, TargetObjectName = "people", DestinationPath = "SEED_ONLY"
            });
            var lines = code.Split('\n').Select(l => string.Join(" ", l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))).ToList();
            var parameters = lines.Skip(lines.IndexOf("public sealed record peopleRecord") + 2).TakeWhile(l => l != ");");
            Assert.Equal(new[] { "long id,", "int? n,", "string name,", "decimal? amount,", "double? f,", "bool? active,", "DateTime? born,", "Guid? g,", "byte[] b,", "int? _default" }, parameters);
        }
        finally { await provider.ExecuteDdlAsync(source, $"DROP TABLE {table}"); }
    }

    [Fact]
    public async Task Code_generation_writes_a_node_module_whose_column_records_name_the_columns()
    {
        var source = await SavedAsync(DatabaseType.PostgreSql, "src");
        var table = "a_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var provider = _providers.GetProvider(source.Type);
        await provider.ExecuteDdlAsync(source, $"CREATE TABLE {table} (id SERIAL PRIMARY KEY, name VARCHAR(40) NOT NULL, email TEXT)");
        try
        {
            var code = await new ExportService(_repo, _providers).GenerateAsync(new ExportOperation
            {
                SourceProfileId = source.Id, SourceTableName = table, KeyColumn = "id", Format = ExportFormat.NodeRepository, DestinationPath = "SEED_ONLY"
            });
            var line = code.Split('\n').Single(l => l.StartsWith("const columns = "));
            using var columns = JsonDocument.Parse(line.Substring("const columns = ".Length).TrimEnd('\r', ';'));
            var records = columns.RootElement.EnumerateArray().ToList();
            Assert.Equal(new[] { "id", "name", "email" }, records.Select(c => c.GetProperty("name").GetString()));
            Assert.Equal(new[] { true, false, false }, records.Select(c => c.GetProperty("identity").GetBoolean()));
        }
        finally { await provider.ExecuteDdlAsync(source, $"DROP TABLE {table}"); }
    }

    [Theory]
    [MemberData(nameof(Engines))]
    public async Task Data_generation_inserts_rows_that_keep_their_rules(DatabaseType type)
    {
        var target = await SavedAsync(type, "dst");
        var table = await TableAsync(target, 0);
        var service = new DataGeneratorService(_providers);
        var request = new DataGenRequest(new List<ColumnGenPlan>
        {
            new() { ColumnName = "id", Category = TypeCategory.Int32, IsPrimaryKey = true, Strategy = GenStrategy.Sequence },
            new() { ColumnName = "name", Category = TypeCategory.Text, MaxLength = 40, Strategy = GenStrategy.PickList, Options = "red, green" },
            new() { ColumnName = "amount", Category = TypeCategory.Decimal, Strategy = GenStrategy.IntRange, Options = "5,9" },
        }, 50, Seed: 7);
        Assert.DoesNotContain(service.Validate(request), w => w.Blocking);
        Assert.Equal(50, await service.WriteToTableAsync(target, table, request));
        var rows = await RowsAsync(target, table);
        Assert.Equal(Enumerable.Range(1, 50).Select(i => (long)i), rows.Select(r => Convert.ToInt64(r["id"])));
        Assert.All(rows, r => Assert.Contains((string)r["name"]!, new[] { "red", "green" }));
        Assert.All(rows, r => Assert.InRange(Convert.ToDecimal(r["amount"]), 5m, 9m));
        Assert.Contains(service.Validate(request with { Columns = new List<ColumnGenPlan> { new() { ColumnName = "name", Strategy = GenStrategy.PickList } } }), w => w.Blocking);
        await _providers.GetProvider(type).ExecuteDdlAsync(target, $"DROP TABLE {table}");
    }

    [Fact]
    public async Task Data_generation_into_a_sqlite_file_keeps_all_rows_when_the_identity_key_is_skipped()
    {
        var path = Path.Combine(_dir, "people.db");
        var request = new DataGenRequest(new List<ColumnGenPlan>
        {
            new() { ColumnName = "id", Category = TypeCategory.Int32, IsPrimaryKey = true, IsIdentity = true, Strategy = GenStrategy.Auto },
            new() { ColumnName = "name", Category = TypeCategory.Text, MaxLength = 60, Strategy = GenStrategy.PickList, Options = "red, green" },
        }, 300, Seed: 7);
        Assert.Equal(300, await new DataGeneratorService(_providers).WriteToFileAsync(path, DataGenFileKind.SqliteDatabase, "people", request));
        var file = ConnectionProfile.Create("people", DatabaseType.Sqlite, "", 0, path, null, null, null, null, "", null, null);
        Assert.Equal(300, (await _providers.GetProvider(DatabaseType.Sqlite).FetchPageAsync(file, "people", "name", null, 1000, null)).Count);
    }

    [Theory]
    [MemberData(nameof(Engines))]
    public async Task Integration_sends_a_csv_file_to_a_table_and_a_json_file_to_a_file(DatabaseType type)
    {
        var target = await SavedAsync(type, "dst");
        var table = await TableAsync(target, 0);
        var csv = Path.Combine(_dir, "people.csv");
        File.WriteAllText(csv, "id;name;amount\n1;Ana;10.5\n2;\"Bo; Jr\";7\n", new UTF8Encoding(false));
        var service = new IntegrationService(_repo, _providers, new IntegrationDestinationFactory(null, _repo, _providers), null, null, _dir);
        List<IntegrationFieldMap> Maps(params string[] names) => names.Select(n => new IntegrationFieldMap { Source = n, Target = n, Type = IntegrationFieldType.String }).ToList();
        var toTable = new IntegrationDefinition
        {
            Name = "csv-table", Source = new IntegrationSource { Kind = IntegrationSourceKind.Csv, FilePath = csv, Encoding = "utf-8" },
            Mapping = Maps("id", "name", "amount"),
            Destination = new IntegrationDestination { Kind = IntegrationDestinationKind.DatabaseTable, Settings = new() { ["profile"] = target.Name, ["table"] = table } },
        };
        var result = await service.RunAsync(toTable);
        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { "Ana", "Bo; Jr" }, (await RowsAsync(target, table)).Select(r => r["name"]));
        await _providers.GetProvider(type).ExecuteDdlAsync(target, $"DROP TABLE {table}");

        var json = Path.Combine(_dir, "people.json");
        File.WriteAllText(json, "[{\"id\":1,\"addr\":{\"city\":\"Lx\"}},{\"id\":2,\"addr\":{\"city\":\"Po\"}}]");
        var output = Path.Combine(_dir, "cities.csv");
        var toFile = new IntegrationDefinition
        {
            Name = "json-file", Source = new IntegrationSource { Kind = IntegrationSourceKind.Json, FilePath = json, Encoding = "utf-8" },
            Mapping = new() { new() { Source = "addr.city", Target = "city", Type = IntegrationFieldType.String } },
            Destination = new IntegrationDestination { Kind = IntegrationDestinationKind.File, Settings = new() { ["path"] = output, ["format"] = "csv" } },
        };
        Assert.True((await service.RunAsync(toFile)).Success);
        Assert.Contains("Po", File.ReadAllText(output));
    }

    [Fact]
    public async Task Grpc_destination_sends_each_record_to_the_method_its_settings_name()
    {
        var proto = Path.Combine(_dir, "people.proto");
        File.WriteAllText(proto, "syntax = \"proto3\";\npackage vint;\nmessage Person { int64 id = 1; string name = 2; }\nmessage Ack { bool ok = 1; }\n"
            + "service People { rpc AddPerson (Person) returns (Ack); rpc DropPerson (Person) returns (Ack); }\n");
        var config = new IntegrationDestination
        {
            Kind = IntegrationDestinationKind.Grpc, Settings = new() { ["endpoint"] = "http://127.0.0.1:50051", ["schema"] = proto, ["rpc"] = "vint.People.AddPerson" },
        };
        Assert.Empty(GrpcDestination.Validate(config));
        var server = new RecordingHandler();
        var destination = new GrpcDestination(config, new Dictionary<string, string>(), server);
        var sent = await destination.SendAsync(new[] { new DeliveryEnvelope("d1", 1, Encoding.UTF8.GetBytes("{\"id\":7,\"name\":\"Ana\"}"), new Dictionary<string, string>()) }, default);
        Assert.Equal(DeliveryStatus.Confirmed, Assert.Single(sent).Status);
        Assert.Equal("/vint.People/AddPerson", Assert.Single(server.Paths));
    }

    /// <summary>A gRPC server that answers every call with OK and keeps the paths it was called at.</summary>
    private sealed class RecordingHandler : HttpMessageHandler
    {
        public List<string> Paths { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[5]) };
            response.Headers.Add("grpc-status", "0");
            return Task.FromResult(response);
        }
    }

    [Fact]
    public void A_fhir_bundle_written_in_xml_reads_to_the_fields_of_its_json_twin()
    {
        var json = "{\"resourceType\":\"Bundle\",\"type\":\"collection\",\"entry\":["
            + "{\"resource\":{\"resourceType\":\"Patient\",\"id\":\"p1\",\"active\":true,\"name\":[{\"family\":\"Doe\",\"given\":[\"John\"]}],\"gender\":\"male\","
            + "\"birthDate\":\"1980-01-01\",\"maritalStatus\":{\"coding\":[{\"code\":\"M\"}]},\"contact\":[{\"name\":{\"family\":\"Doe\",\"given\":[\"Jane\"]}}]}},"
            + "{\"resource\":{\"resourceType\":\"Patient\",\"id\":\"p2\",\"name\":[{\"family\":\"Roe\",\"given\":[\"Ann\",\"Marie\"]}],\"multipleBirthInteger\":2}}]}";
        var xml = "<Bundle xmlns=\"http://hl7.org/fhir\"><type value=\"collection\"/>"
            + "<entry><resource><Patient><id value=\"p1\"/><active value=\"true\"/><name><family value=\"Doe\"/><given value=\"John\"/></name><gender value=\"male\"/>"
            + "<birthDate value=\"1980-01-01\"/><maritalStatus><coding><code value=\"M\"/></coding></maritalStatus><contact><name><family value=\"Doe\"/><given value=\"Jane\"/></name></contact></Patient></resource></entry>"
            + "<entry><resource><Patient><id value=\"p2\"/><name><family value=\"Roe\"/><given value=\"Ann\"/><given value=\"Marie\"/></name><multipleBirthInteger value=\"2\"/></Patient></resource></entry></Bundle>";
        // XML carries every value as text: the fields and their values match, as text.
        static List<string> Fields(string text) => FhirResource.ParseAll(text).SelectMany(r =>
            r.Flatten().Select(f => f.Key + "=" + Convert.ToString(f.Value, System.Globalization.CultureInfo.InvariantCulture)!.ToLowerInvariant()).OrderBy(f => f, StringComparer.Ordinal).Prepend(r.Unreadable + ":" + r.Version)).ToList();
        Assert.Contains("name(1).given(1)=john", Fields(xml));
        Assert.Equal(Fields(json), Fields(xml));
    }

    [Fact]
    public void Health_messages_are_parsed_and_an_unreadable_one_is_reported()
    {
        var hl7 = Hl7Message.Parse("MSH|^~\\&|LAB|HOSP|EHR|HOSP|20240101120000||ADT^A01|MSG0001|P|2.5\rPID|1||12345^^^HOSP||Doe^John||19800101|M\r");
        Assert.Equal(Hl7Unreadable.None, hl7.Unreadable);
        Assert.Equal("ADT^A01", hl7.MessageType);
        Assert.Equal("Doe^John", hl7.Field("PID", 5));
        Assert.NotEqual(Hl7Unreadable.None, Hl7Message.Parse("MSH/bad separators").Unreadable);

        var bundle = "{\"resourceType\":\"Bundle\",\"type\":\"collection\",\"entry\":[{\"resource\":{\"resourceType\":\"Patient\",\"id\":\"p1\",\"name\":[{\"family\":\"Doe\"}]}}]}";
        var resources = FhirResource.ParseAll(bundle);
        Assert.Contains(resources, r => r.Unreadable == Hl7Unreadable.None && r.Flatten().Values.Contains("Doe"));

        var tiss = "<ans:mensagemTISS xmlns:ans=\"http://www.ans.gov.br/padroes/tiss/schemas\"><ans:cabecalho><ans:Padrao>3.05.00</ans:Padrao></ans:cabecalho>"
            + "<ans:prestadorParaOperadora><ans:loteGuias><ans:numeroLote>12</ans:numeroLote><ans:guiasTISS><ans:guiaConsulta><ans:numeroGuiaPrestador>777</ans:numeroGuiaPrestador>"
            + "</ans:guiaConsulta></ans:guiasTISS></ans:loteGuias></ans:prestadorParaOperadora></ans:mensagemTISS>";
        var guide = Assert.Single(TissGuide.ParseAll(tiss));
        Assert.Equal(Hl7Unreadable.None, guide.Unreadable);
        Assert.Contains("777", guide.Fields.Values.Select(v => v?.ToString()));
        Assert.NotEqual(Hl7Unreadable.None, Assert.Single(TissGuide.ParseAll("not xml at all")).Unreadable);
        // The de-identifying transform each format suggests for an identifying field is one the send can run.
        foreach (var key in new[] { "PID-3", "PID-5" })
            Assert.True(IntegrationTransforms.Deidentifies(Hl7Fields.DeidentifyTransform(key, "k")), key);
    }

    [Fact]
    public void Postback_template_generated_for_the_columns_is_accepted_and_rendered_by_its_own_parser()
    {
        string[] columns = ["id", "name"];
        var template = PostbackTemplate.Generate(columns);
        Assert.Empty(PostbackTemplate.Validate(template, columns));
        Assert.Empty(PostbackTemplate.Validate(PostbackTemplate.Generate([]), []));
        var variables = new Dictionary<string, object?> { ["uuid"] = "u-1", ["date"] = DateTime.Today, ["seq"] = 1L, ["now"] = DateTime.Now, ["next"] = 2L };
        var body = PostbackTemplate.Render(template, variables, new Dictionary<string, object?> { ["id"] = 7L, ["name"] = "Ana" }, null);
        using var json = JsonDocument.Parse(body);
        Assert.Equal((7, "Ana", "u-1"), (json.RootElement.GetProperty("id").GetInt32(), json.RootElement.GetProperty("name").GetString(), json.RootElement.GetProperty("$uuid").GetString()));
    }

    [Fact]
    public async Task Sync_in_postback_mode_posts_the_template_with_the_values_of_its_variables()
    {
        var source = await SavedAsync(DatabaseType.Sqlite, "src");
        var target = await SavedAsync(DatabaseType.Sqlite, "dst");
        var from = await TableAsync(source, 2);
        var to = await TableAsync(target, 0);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var receiver = new HttpListener();
        receiver.Prefixes.Add($"http://127.0.0.1:{port}/");
        receiver.Start();
        var bodies = new List<JsonDocument>();
        var receiving = Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                var context = await receiver.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream)) bodies.Add(JsonDocument.Parse(reader.ReadToEnd()));
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        });
        var postback = new PostbackOptions
        {
            Destination = new IntegrationDestination { Kind = IntegrationDestinationKind.Rest, Settings = new() { ["address"] = $"http://127.0.0.1:{port}/" } },
            Template = PostbackTemplate.Generate(["id", "name"]),
        };
        var result = await new SyncService(_repo, _providers, destinations: new IntegrationDestinationFactory(), secrets: new DorvaRo.Infrastructure.Integration.DpapiIntegrationSecrets()).SynchronizeAsync(new SyncOperation
        {
            SourceProfileId = source.Id, TargetProfileId = target.Id, SourceTableName = from, DestTableName = to, KeyColumn = "id", Mode = SyncMode.Postback, Postback = postback
        });
        Assert.True(result.Success, result.Message);
        await receiving;
        Assert.Equal(new[] { "1", "2" }, bodies.Select(b => b.RootElement.GetProperty("$seq").GetString()));
        Assert.All(bodies, b => Assert.DoesNotContain("", new[] { b.RootElement.GetProperty("$uuid").GetString(), b.RootElement.GetProperty("$now").GetString() }));
    }

    [Fact]
    public void Sql_assist_formats_a_query_and_completes_tables_and_columns()
    {
        var formatted = SqlFormatter.Format("select a.id,b.name from orders a join items b on a.id=b.order_id where a.id>1 and b.name like 'x%'");
        Assert.StartsWith("SELECT", formatted);
        Assert.Contains("\nFROM", formatted.Replace("\r", ""));
        Assert.Contains("\n  AND", formatted.Replace("\r", ""));
        Assert.Equal(formatted, SqlFormatter.Format(formatted));
        const string sql = "SELECT u. FROM users u WHERE ";
        var column = SqlCompletion.At(sql, sql.IndexOf("u.") + 2);
        Assert.Equal((CompletionKind.Column, "users"), (column.Kind, column.Table));
        Assert.Equal(CompletionKind.Table, SqlCompletion.At("SELECT * FROM us", 16).Kind);
        Assert.Equal(CompletionKind.None, SqlCompletion.At("SELECT 'FROM x", 14).Kind);
    }

    [Theory]
    [MemberData(nameof(Engines))]
    public async Task Clone_table_copies_a_table_with_its_data_and_the_replicated_pair_checks_by_checksum(DatabaseType type)
    {
        var source = await SavedAsync(DatabaseType.Sqlite, "src");
        var target = await SavedAsync(type, "dst");
        var table = await TableAsync(source, 5);
        var src = (_providers.GetProvider(source.Type), source);
        var dst = (_providers.GetProvider(type), target);
        var preset = new CloneTablePreset { Tables = { table }, CopyData = true };
        var plan = await CloneTableRun.PlanAsync(src, dst, preset.Tables, default);
        var cloned = await CloneTableRun.RunAsync(new SyncService(_repo, _providers), preset, plan, src, dst, _ => { }, default);
        try
        {
            Assert.True(cloned.Success, cloned.Error);
            Assert.Equal(new[] { "n1", "n2", "n3", "n4", "n5" }, (await RowsAsync(target, table)).Select(r => r["name"]));

            var pair = new ReplicatorPreset { Tables = { new ReplicatorTable { Table = table, Key = "id", Selected = true } } };
            var same = Assert.Single(await ReplicatorRun.ChecksumAsync(pair, src, dst, null, default));
            Assert.True(same.Success && same.ContentEqual == true && same.SourceCount == 5 && same.TargetCount == 5, same.Message);
            await dst.Item1.ExecuteDdlAsync(target, $"UPDATE {table} SET name = 'a longer name' WHERE id = 3");
            Assert.False(Assert.Single(await ReplicatorRun.ChecksumAsync(pair, src, dst, null, default)).ContentEqual);
        }
        finally { await dst.Item1.ExecuteDdlAsync(target, $"DROP TABLE {table}"); }
    }
}
