using DorvaRo.Application.Presets;
using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Dialects;
using DorvaRo.Infrastructure.Factories;
using DorvaRo.Infrastructure.Services;
using Xunit;

namespace DorvaRo.Tests;

/// <summary>The providers against the servers .ci/servers starts (PostgreSQL, MariaDB) and a SQLite file.</summary>
public class InfrastructureTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dorvaro-infra-" + Guid.NewGuid().ToString("N"));

    public InfrastructureTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    public static TheoryData<DatabaseType> Engines => new() { DatabaseType.Sqlite, DatabaseType.PostgreSql, DatabaseType.MariaDb };

    internal static ConnectionProfile Server(DatabaseType type, string dir) => type == DatabaseType.Sqlite
        ? new ConnectionProfile { Name = "lite", Type = type, DatabaseName = Path.Combine(dir, "test.db") }
        : new ConnectionProfile { Name = type.ToString(), Type = type, Host = "127.0.0.1", Port = type == DatabaseType.PostgreSql ? 5432 : 3306,
            DatabaseName = "dorvaro_test", Username = "dorvaro", Password = "dorvaro" };

    private static IDictionary<string, object?> Row(int id, string name, decimal amount)
        => new Dictionary<string, object?> { ["id"] = id, ["name"] = name, ["amount"] = amount };

    [Theory]
    [MemberData(nameof(Engines))]
    public async Task Provider_lists_pages_writes_and_totals_a_table(DatabaseType type)
    {
        var provider = new ProviderFactory().GetProvider(type);
        var profile = Server(type, _dir);
        var table = "t_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        await provider.ExecuteDdlAsync(profile, $"CREATE TABLE {table} (id INT NOT NULL PRIMARY KEY, name VARCHAR(40), amount DECIMAL(10,2))");
        try
        {
            Assert.Contains(await provider.GetTablesAsync(profile), t => t.TableName == table);
            var columns = await provider.GetColumnsAsync(profile, table);
            Assert.Equal(new[] { "id", "name", "amount" }, columns.Select(c => c.ColumnName.ToLowerInvariant()));
            Assert.True(columns[0].IsPrimaryKey);
            Assert.Equal(TypeCategory.Decimal, ColumnType.Categorize(columns[2]));

            var names = new[] { "id", "name", "amount" };
            Assert.Equal(4, await provider.BulkInsertAsync(profile, table, names, Enumerable.Range(1, 4).Select(i => Row(i, "n" + i, i * 1.5m)).ToList()));
            var first = await provider.FetchPageAsync(profile, table, "id", null, 3, null);
            Assert.Equal(new long[] { 1, 2, 3 }, first.Select(r => Convert.ToInt64(r["id"])));
            var next = await provider.FetchPageAsync(profile, table, "id", first.Last()["id"], 3, null);
            Assert.Equal(4L, Convert.ToInt64(Assert.Single(next)["id"]));

            await provider.BulkUpsertAsync(profile, table, "id", names, new[] { Row(4, "changed", 10m), Row(5, "new", 2m) });
            var keyed = await provider.FetchRowsByKeysAsync(profile, table, "id", new object?[] { 4, 5 });
            Assert.Equal(new[] { "changed", "new" }, keyed.OrderBy(r => Convert.ToInt64(r["id"])).Select(r => r["name"]));
            Assert.Equal(5, await provider.CountAsync(profile, table, ""));

            var checksum = await provider.ChecksumAsync(profile, table, names);
            Assert.Equal(type == DatabaseType.PostgreSql ? 5 : null, checksum?.Count);
            var totals = await provider.ColumnTotalsAsync(profile, table, new[] { ("amount", TypeCategory.Decimal) });
            Assert.Equal(5L, Convert.ToInt64(totals![0]));
            Assert.Equal(1.5m + 3m + 4.5m + 10m + 2m, Convert.ToDecimal(totals[2]));
        }
        finally
        {
            await provider.ExecuteDdlAsync(profile, $"DROP TABLE {table}");
        }
    }

    [Theory]
    [InlineData(DatabaseType.PostgreSql)]
    [InlineData(DatabaseType.MariaDb)]
    public async Task Foreign_keys_are_read_so_the_suggested_order_puts_the_parent_before_its_child(DatabaseType type)
    {
        var provider = new ProviderFactory().GetProvider(type);
        var profile = Server(type, _dir);
        var id = Guid.NewGuid().ToString("N").Substring(0, 8);
        string child = $"fk_{id}_a", parent = $"fk_{id}_b";
        await provider.ExecuteDdlAsync(profile, $"CREATE TABLE {parent} (id INT NOT NULL PRIMARY KEY)");
        await provider.ExecuteDdlAsync(profile, $"CREATE TABLE {child} (id INT NOT NULL PRIMARY KEY, parent_id INT NOT NULL REFERENCES {parent} (id))");
        try
        {
            var expanded = await ReplicatorRun.ExpandPatternAsync(provider, profile, new ReplicatorPreset { TablePattern = $"*fk_{id}_*" }, null, default);
            Assert.Equal(new[] { parent, child }, expanded.Tables.Select(t => t.Table.Substring(t.Table.LastIndexOf('.') + 1)));
            Assert.Equal(new ForeignKeyRef("parent_id", parent, "id"), Assert.Single(await provider.GetForeignKeyReferencesAsync(profile, child)));
        }
        finally
        {
            await provider.ExecuteDdlAsync(profile, $"DROP TABLE {child}");
            await provider.ExecuteDdlAsync(profile, $"DROP TABLE {parent}");
        }
    }

    [Fact]
    public async Task Clone_from_PostgreSql_to_MariaDb_creates_bare_named_tables_with_their_index_foreign_key_and_rows()
    {
        var repo = new ProfileRepository(Path.Combine(_dir, "profiles.json"));
        var pg = Server(DatabaseType.PostgreSql, _dir);
        var maria = Server(DatabaseType.MariaDb, _dir);
        await repo.SaveAsync(pg);
        await repo.SaveAsync(maria);
        var factory = new ProviderFactory();
        var src = (factory.GetProvider(pg.Type), pg);
        var dst = (factory.GetProvider(maria.Type), maria);
        var id = Guid.NewGuid().ToString("N").Substring(0, 8);
        string child = $"cl_{id}_a", parent = $"cl_{id}_b";
        await src.Item1.ExecuteDdlAsync(pg, $"CREATE TABLE {parent} (id INT NOT NULL PRIMARY KEY, name VARCHAR(20))");
        await src.Item1.ExecuteDdlAsync(pg, $"CREATE TABLE {child} (id INT NOT NULL PRIMARY KEY, parent_id INT NOT NULL REFERENCES {parent} (id))");
        await src.Item1.ExecuteDdlAsync(pg, $"CREATE INDEX ix_{child} ON {child} (parent_id)");
        await src.Item1.ExecuteDdlAsync(pg, $"INSERT INTO {parent} VALUES (1, 'one'), (2, 'two'); INSERT INTO {child} VALUES (10, 2)");
        var preset = new CloneTablePreset { Tables = { "public." + child, "public." + parent }, CopyData = true };
        var plan = await CloneTableRun.PlanAsync(src, dst, preset.Tables, default, targetOf: preset.TargetOf);
        var cloned = await CloneTableRun.RunAsync(new SyncService(repo, factory), preset, plan, src, dst, _ => { }, default);
        try
        {
            Assert.True(cloned.Success, cloned.Error);
            Assert.Equal(new[] { parent, child }, cloned.Created);
            Assert.Contains(plan.Items[1].IndexSql, sql => sql.Contains($"ix_{child}"));
            Assert.Equal(new ForeignKeyRef("parent_id", parent, "id"), Assert.Single(await dst.Item1.GetForeignKeyReferencesAsync(maria, child)));
            Assert.Equal(2, await dst.Item1.CountAsync(maria, parent, ""));
            Assert.Equal(2L, Convert.ToInt64(Assert.Single(await dst.Item1.FetchPageAsync(maria, child, "id", null, 10, null))["parent_id"]));
        }
        finally
        {
            foreach (var table in new[] { child, parent })
            {
                await dst.Item1.ExecuteDdlAsync(maria, $"DROP TABLE IF EXISTS {table}");
                await src.Item1.ExecuteDdlAsync(pg, $"DROP TABLE {table}");
            }
        }
    }

    [Fact]
    public async Task Sqlite_table_edits_update_insert_and_delete_rows()
    {
        var provider = new ProviderFactory().GetProvider(DatabaseType.Sqlite);
        var profile = Server(DatabaseType.Sqlite, _dir);
        await provider.ExecuteDdlAsync(profile, "CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT)");
        await provider.ExecuteDdlAsync(profile, "INSERT INTO customers VALUES (1, 'Ann'), (2, 'Bob')");
        var schema = await provider.GetColumnsAsync(profile, "customers");
        Assert.Empty(await provider.GetReadOnlyColumnsAsync(profile, "customers"));
        Dictionary<string, object?> Values(long key, string name) => new() { ["id"] = key, ["name"] = name };
        var statements = DataEditScript.Build(provider.GetDialect(), "customers", "id", schema, new[]
        {
            new DataEdit(DataEditKind.Update, Values(1, "Ann"), new Dictionary<string, object?> { ["name"] = "Anna" }),
            new DataEdit(DataEditKind.Insert, null!, Values(3, "Cy")),
            new DataEdit(DataEditKind.Delete, Values(2, "Bob"), new Dictionary<string, object?>()),
        });
        await provider.ApplyEditsAsync(profile, "customers", statements);
        var rows = await provider.FetchPageAsync(profile, "customers", "id", null, 10, null);
        Assert.Equal(new[] { "1 Anna", "3 Cy" }, rows.Select(r => $"{r["id"]} {r["name"]}"));

        // Only a sole INTEGER primary key is SQLite's rowid; the first column of a composite key keeps the values written.
        Assert.True(schema.Single(c => c.ColumnName == "id").IsIdentity);
        await provider.ExecuteDdlAsync(profile, "CREATE TABLE lines (order_id INTEGER, line INTEGER, PRIMARY KEY (order_id, line))");
        Assert.DoesNotContain(await provider.GetColumnsAsync(profile, "lines"), c => c.IsIdentity);
    }

    [Theory]
    [InlineData(DatabaseType.PostgreSql, "public", "integer", "LANGUAGE sql AS 'SELECT a'", "LANGUAGE sql AS 'SELECT 1'")]
    [InlineData(DatabaseType.MariaDb, "dorvaro_test", "int", "RETURN a", "SELECT 1")]
    public async Task Lists_a_function_and_a_procedure_with_their_parameters(DatabaseType type, string schema, string integer, string fnBody, string prBody)
    {
        var provider = new ProviderFactory().GetProvider(type);
        var profile = Server(type, _dir);
        var id = Guid.NewGuid().ToString("N").Substring(0, 8);
        await provider.ExecuteDdlAsync(profile, $"CREATE FUNCTION fn_{id}(a integer, b text) RETURNS integer {fnBody}");
        await provider.ExecuteDdlAsync(profile, $"CREATE PROCEDURE pr_{id}(a integer) {prBody}");
        try
        {
            var routines = await provider.GetRoutinesAsync(profile);
            var fn = Assert.Single(routines, r => r.Name == $"{schema}.fn_{id}");
            Assert.Equal(RoutineKind.Function, fn.Kind);
            Assert.Equal(new[] { "a " + integer, "b text" }, fn.Parameters.Select(p => p.Name + " " + p.DataType));
            Assert.Equal(RoutineKind.Procedure, Assert.Single(routines, r => r.Name == $"{schema}.pr_{id}").Kind);
        }
        finally
        {
            await provider.ExecuteDdlAsync(profile, $"DROP FUNCTION fn_{id}");
            await provider.ExecuteDdlAsync(profile, $"DROP PROCEDURE pr_{id}");
        }
    }

    private sealed class ManifestHandler(string json) : System.Net.Http.HttpMessageHandler
    {
        protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new System.Net.Http.StringContent(json) });
    }

    [Fact]
    public async Task Update_check_reports_a_build_with_a_later_timestamp_revision_as_newer()
    {
        var http = new System.Net.Http.HttpClient(new ManifestHandler("{\"version\":\"17.2.8.202507171234\",\"exe\":{\"sha256\":\"00\",\"size\":1}}"));
        var result = await new DorvaRo.Infrastructure.Update.HttpUpdateChecker("17.2.8.202507171000", http, "http://127.0.0.1/latest.json").CheckAsync();
        Assert.Equal((true, "17.2.8.202507171234"), (result.Available, result.LatestVersion));
    }

    [Fact]
    public void Dialects_quote_page_and_upsert_in_their_engines_syntax()
    {
        Assert.Equal("\"order\".\"id\"", new PostgreSqlDialect().QuoteIdentifier("order.id"));
        Assert.Equal("`order`", new MySqlDialect().QuoteIdentifier("order"));
        Assert.Equal("[order]", new SqlServerDialect().QuoteIdentifier("order"));
        var page = new SqliteDialect().BuildSelectPage(DataOrigin.Table("t"), "id", true, "", 50);
        Assert.Contains("\"id\" >", page);
        Assert.Contains("limit 50", page.ToLowerInvariant());
        Assert.Contains("ON CONFLICT (\"id\") DO UPDATE SET \"name\" = EXCLUDED.\"name\"", new PostgreSqlDialect().BuildUpsert("t", new[] { "id", "name" }, "id", 1));
        Assert.Contains("ON DUPLICATE KEY UPDATE", new MySqlDialect().BuildUpsert("t", new[] { "id", "name" }, "id", 2).ToUpperInvariant());
    }

    [Fact]
    public void Settings_and_profiles_are_saved_and_read_back_with_the_password_encrypted()
    {
        var settings = new AppSettingsStore(Path.Combine(_dir, "settings.json"));
        settings.Current.DefaultPageSize = 1234;
        settings.Save();
        Assert.Equal(1234, new AppSettingsStore(Path.Combine(_dir, "settings.json")).Current.DefaultPageSize);

        var path = Path.Combine(_dir, "profiles.json");
        var store = new ProfileStore(path);
        var profile = Server(DatabaseType.PostgreSql, _dir);
        profile.Password = "s3cret-pw";
        store.Upsert(profile);
        store.Save();
        Assert.DoesNotContain("s3cret-pw", File.ReadAllText(path));
        var reread = new ProfileStore(path);
        reread.Load();
        Assert.Equal("s3cret-pw", reread.Get(profile.Id).Password);
    }

    [Fact]
    public void Secrets_and_configuration_exports_round_trip_and_a_wrong_password_is_refused()
    {
        var protectedText = SecretProtector.Protect("p@ss");
        Assert.NotEqual("p@ss", protectedText);
        Assert.Equal("p@ss", SecretProtector.Unprotect(protectedText));
        Assert.False(SecretProtector.TryUnprotect(Convert.ToBase64String(new byte[40]), out _));

        var file = Path.Combine(_dir, "export.dat");
        var profile = Server(DatabaseType.MariaDb, _dir);
        ConfigPortability.Export(new[] { profile }, file, "passphrase!");
        var imported = Assert.Single(ConfigPortability.Import(file, "passphrase!"));
        Assert.Equal(profile.Password, imported.Password);
        Assert.Throws<InvalidOperationException>(() => ConfigPortability.Import(file, "wrong-passphrase"));
    }
}
