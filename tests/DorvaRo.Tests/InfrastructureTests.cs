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
