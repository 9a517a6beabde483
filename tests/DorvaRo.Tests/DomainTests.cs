using System.Globalization;
using System.Text.RegularExpressions;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using Xunit;

namespace DorvaRo.Tests;

public class DomainTests
{
    [Fact]
    public void SyncOperation_effective_key_is_key_then_tie_breaks_and_validate_refuses_missing_parts()
    {
        var op = new SyncOperation { SourceProfileId = Guid.NewGuid(), TargetProfileId = Guid.NewGuid(), SourceTableName = "orders", DestTableName = "orders", KeyColumn = "id", TieBreakColumns = " tenant , ,line " };
        Assert.Equal(new[] { "id", "tenant", "line" }, op.EffectiveKeyColumns);
        Assert.Equal(new[] { "id" }, (op with { TieBreakColumns = null }).EffectiveKeyColumns);
        op.Validate();
        var ex = Assert.Throws<InvalidOperationException>(() => (op with { KeyColumn = "" }).Validate());
        Assert.Equal("The key column is required.", ex.Message);
        Assert.Throws<InvalidOperationException>(() => (op with { WatermarkColumn = "updated_at", Mode = SyncMode.Upsert }).Validate());
    }

    [Fact]
    public void SyncImpact_and_profile_access_rules_block_writes_and_deletes()
    {
        Assert.True(ProfileAccess.ReadOnly.WriteBlockedByProfile(SyncImpact.Of(SyncMode.InsertOnly)));
        Assert.False(ProfileAccess.Write.WriteBlockedByProfile(SyncImpact.Of(SyncMode.Upsert)));
        Assert.True(ProfileAccess.Write.DeleteNotGrantedByProfile(SyncImpact.Of(SyncMode.ForceLoad)));
        Assert.False(ProfileAccess.WriteDelete.DeleteNotGrantedByProfile(SyncImpact.Of(SyncMode.ForceLoad)));
        Assert.False(ProfileAccess.Write.DeleteNotGrantedByProfile(SyncImpact.Of(SyncMode.Upsert)));
    }

    [Fact]
    public void DatabaseTypeInfo_parses_names_and_aliases_and_refuses_unknown()
    {
        Assert.Equal(DatabaseType.PostgreSql, DatabaseTypeInfo.Parse("postgresql"));
        Assert.Equal(DatabaseType.PostgreSql, DatabaseTypeInfo.Parse(" postgres "));
        Assert.Equal(DatabaseType.SqlServer, DatabaseTypeInfo.Parse("mssql"));
        Assert.Equal(DatabaseType.Sqlite, DatabaseTypeInfo.Parse("sqlite3"));
        Assert.Throws<ArgumentException>(() => DatabaseTypeInfo.Parse("nosuchdb"));
        Assert.Throws<ArgumentException>(() => DatabaseTypeInfo.Parse(" "));
        Assert.Equal(5432, DatabaseType.PostgreSql.DefaultPort());
    }

    [Fact]
    public void RowDictionary_reads_schema_slots_case_insensitively_and_keeps_extra_keys()
    {
        var row = new RowDictionary(new RowSchema(new[] { "Id", "Name" }), new object[] { 7, "Ann" });
        Assert.Equal("Ann", row["name"]);
        Assert.True(row.ContainsKey("ID"));
        row["extra"] = 1;
        Assert.Equal(3, row.Count);
        Assert.Throws<ArgumentException>(() => row.Add("Id", 8));
        Assert.False(row.TryGetValue("missing", out _));
    }

    [Fact]
    public void ColumnMapping_default_pairs_columns_by_name_and_marks_the_key()
    {
        var map = ColumnMapping.BuildDefault(new[] { "ID", "name", "only_src" }, new[] { "id", "Name", "only_dest" }, "ID", "id");
        Assert.Equal(new[] { "id", "Name", "only_dest" }, map.Select(m => m.DestColumn));
        Assert.True(map[0].IsKey && map[0].IsMapped);
        Assert.Equal("name", map[1].SourceColumn);
        Assert.False(map[2].IsMapped);
    }

    [Fact]
    public void KeyList_splits_trims_and_tells_composite_keys()
    {
        Assert.Equal(new[] { "a", "b" }, KeyList.Split(" a , b ,"));
        Assert.Empty(KeyList.Split(null));
        Assert.True(KeyList.IsComposite("a,b"));
        Assert.False(KeyList.IsComposite("a"));
        Assert.Equal(new List<string> { "c" }, KeyList.NonKey(new[] { "a", "B", "c" }, "A, b"));
    }

    [Fact]
    public void QueryParameters_reads_header_binds_values_and_detects_read_only_selects()
    {
        const string sql = "-- :from date = 2024-01-31\n-- :n int = 5\nSELECT * FROM t WHERE d >= :from AND n = :n AND s = ':n'";
        var header = QueryParameters.ReadHeader(sql);
        Assert.Equal(new[] { "from", "n" }, header.Select(p => p.Name));
        Assert.Equal(new DateTime(2024, 1, 31), header[0].ToValue());
        Assert.Equal(5L, header[1].ToValue());
        Assert.Equal(new[] { "from", "n" }, QueryParameters.FindNames(sql));
        var (bound, bind) = QueryParameters.Prepare(sql, "@p", positional: false);
        Assert.Contains(">= @p_from AND n = @p_n AND", bound);
        Assert.Contains("':n'", bound);
        Assert.Equal(2, bind.Count);
        Assert.Throws<FormatException>(() => new QueryParameter("n", QueryParamType.Integer, "x").ToValue());
        Assert.True(QueryParameters.IsReadOnlySelect("WITH x AS (SELECT 1) SELECT * FROM x;"));
        Assert.False(QueryParameters.IsReadOnlySelect("SELECT 1; DELETE FROM t"));
        Assert.False(QueryParameters.IsReadOnlySelect("SELECT * INTO t2 FROM t"));
    }

    [Fact]
    public void License_tiers_unlock_capabilities_and_free_tier_caps_rows()
    {
        var free = LicenseSnapshot.Trial("none");
        Assert.Equal(LicenseTier.Free, free.Tier);
        Assert.Equal(TrialLimits.MaxRowsPerRun, free.MaxRowsPerRun);
        Assert.False(free.Allows(Capability.Replicator));
        var desktop = new LicenseSnapshot(LicenseEdition.Full, "L1", "a@b.c", null, null, null, EditionCode: "standard");
        Assert.Equal(LicenseTier.Desktop, desktop.Tier);
        Assert.Null(desktop.MaxRowsPerRun);
        Assert.False(desktop.Allows(Capability.Jobs));
        Assert.Equal(LicenseTier.Pro, EditionCapabilities.TierFor("anything"));
        Assert.Equal(LicenseTier.Server, EditionCapabilities.TierFor(" SERVER "));
        Assert.True(EditionCapabilities.Allows(LicenseTier.Server, Capability.Mcp));
        Assert.False(EditionCapabilities.Allows(LicenseTier.Pro, Capability.Mcp));
    }

    [Fact]
    public void Localizer_falls_back_to_English_and_brackets_unknown_keys()
    {
        var before = CultureInfo.CurrentUICulture;
        try
        {
            L.SetCulture("pt-BR");
            Assert.Equal("pt-BR", L.Culture.Name);
            Assert.Equal("The key column is required.", L.T(L.Key_column_Required));
            Assert.Equal("Parameter :n of type int has an invalid value: x", Localizer.T("query.param.invalid", "n", "int", "x"));
            Assert.Equal("[no.such.key]", L.T("no.such.key"));
            L.SetCulture("xx");
            Assert.Equal("en", L.Culture.Name);
        }
        finally { CultureInfo.CurrentUICulture = before; CultureInfo.CurrentCulture = before; }
    }

    [Fact]
    public void Every_key_the_code_passes_to_the_localizer_as_a_literal_has_an_English_text()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "DorvaRo.slnx"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        var call = new Regex(@"\b(?:L|Localizer)\.(?:T|Translate)\(\s*""((?:[^""\\]|\\.)*)""\s*[,)]");
        var missing = (from dir in Directory.GetDirectories(root, "00?_*")
                       from file in Directory.EnumerateFiles(dir, "*.cs", SearchOption.AllDirectories)
                       let rel = file.Substring(root.Length)
                       where !rel.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                       from Match m in call.Matches(File.ReadAllText(file))
                       let key = Regex.Unescape(m.Groups[1].Value)
                       where L.T(key) == "[" + key + "]"
                       select key + "  (" + rel + ")").Distinct().ToList();
        Assert.Empty(missing);
    }
}
