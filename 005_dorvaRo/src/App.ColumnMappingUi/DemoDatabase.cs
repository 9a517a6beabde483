using System.Collections.Generic;
using System.IO;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using Microsoft.Data.Sqlite;

namespace App.ColumnMappingUi;

/// <summary>
/// Builds two synthetic, file-backed SQLite databases for the demo connections: a <b>source</b> loaded
/// with randomised commerce data (customers, a product catalogue, orders and order lines), and an
/// <b>empty target</b> holding the same schema but no rows, ready to receive slices exported from the
/// source. Both live in <see cref="Dir"/>.
/// </summary>
internal static class DemoDatabase
{
    public const string Environment = "TEST";

    public const string SourceName = "Demo Source (SQLite)";

    public const string TargetName = "Demo Target (SQLite)";

    public static string Dir => DemoFiles.Dir;

    private static string SourcePath => Path.Combine(Dir, "demo_source.db");

    public static string TargetPath => Path.Combine(Dir, "demo_target.db");

    public const int MaxRows = 10_000_000;

    private const string Schema = """
        CREATE TABLE Customers (
          CustomerId INTEGER PRIMARY KEY, Name TEXT NOT NULL, Email TEXT NOT NULL, Phone TEXT,
          City TEXT, Country TEXT, CreatedAt TEXT NOT NULL);
        CREATE TABLE Products (
          ItemId INTEGER PRIMARY KEY, Sku TEXT NOT NULL UNIQUE, Name TEXT NOT NULL, Category TEXT NOT NULL,
          UnitPrice NUMERIC(10,2) NOT NULL, Active INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE Orders (
          OrderId INTEGER PRIMARY KEY, CustomerId INTEGER NOT NULL REFERENCES Customers(CustomerId),
          OrderDate TEXT NOT NULL, Status TEXT NOT NULL, Total NUMERIC(12,2) NOT NULL);
        CREATE TABLE OrderItems (
          OrderItemId INTEGER PRIMARY KEY, OrderId INTEGER NOT NULL REFERENCES Orders(OrderId),
          ItemId INTEGER NOT NULL REFERENCES Products(ItemId), Quantity INTEGER NOT NULL,
          UnitPrice NUMERIC(10,2) NOT NULL, LineTotal NUMERIC(12,2) NOT NULL);
        CREATE INDEX IX_Orders_CustomerId ON Orders(CustomerId);
        CREATE INDEX IX_OrderItems_OrderId ON OrderItems(OrderId);
        CREATE INDEX IX_OrderItems_ItemId ON OrderItems(ItemId);
        """;

    private static readonly string[] First = { "Ana", "Bruno", "Carla", "Diego", "Elena", "Felipe", "Gabriela", "Hugo", "Isabela", "João",
        "Karina", "Lucas", "Mariana", "Nicolas", "Olivia", "Pedro", "Rafaela", "Sebastián", "Tatiana", "Vinícius" };

    private static readonly string[] Last = { "Silva", "Souza", "Costa", "Santos", "Oliveira", "Carvalho", "Gonçalves", "Ferreira", "Martins", "Ribeiro",
        "Lopes", "Almeida", "Borges", "Moraes", "Nunes", "Rocha", "Mendes", "Pereira", "Castro", "Duarte" };

    private static readonly (string City, string Country)[] Cities =
    {
        ("New York", "USA"), ("Los Angeles", "USA"), ("London", "UK"), ("Manchester", "UK"),
        ("Berlin", "Germany"), ("Munich", "Germany"), ("Madrid", "Spain"), ("Lisbon", "Portugal"),
        ("São Paulo", "Brazil"), ("Buenos Aires", "Argentina")
    };

    private static readonly (string Category, string[] Terms)[] Categories =
    {
        ("Electronics", new[] { "Wireless Headphones", "4K Monitor", "Mechanical Keyboard", "Smartphone", "Tablet" }),
        ("Office", new[] { "Desk Chair", "Notebook", "Stapler", "Printer Paper", "Whiteboard" }),
        ("Kitchen", new[] { "Coffee Maker", "Knife Set", "Blender", "Cutting Board", "Pour-Over Kettle" }),
        ("Outdoors", new[] { "Tent", "Hiking Boots", "Camping Stove", "Day Pack", "Sleeping Bag" })
    };

    private static readonly string[] Adjectives = { "Premium", "Classic", "Smart", "Compact", "Heavy-Duty", "Recycled", "Pro", "Essential", "Ergonomic", "Deluxe" };

    private static readonly string[] Statuses = { "Completed", "Completed", "Completed", "Pending", "Pending", "Pending", "Shipped" };

    private static readonly DateTime Epoch = new(2024, 1, 1);
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
    private const int Seed = 20261126;

    /// <summary>
    /// Whether to surface the "use demo databases?" prompt at all: only while demo connections are
    /// enabled and the question has not been answered yet (remembered in
    /// <see cref="AppSettings.DemoDatabaseAsked"/>).
    /// </summary>
    public static bool ShouldOfferDemo(AppSettings settings)
        => settings.DemoConnections && !settings.DemoDatabaseAsked;

    /// <summary>
    /// Whether any of the seeded demo source/target connections exist.
    /// </summary>
    public static async Task<bool> HasDemoProfilesAsync(IProfileService profiles)
    {
        var all = await profiles.GetAllAsync();
        return all.Any(IsDemo);
    }

    private static bool IsDemo(ConnectionProfile p)
        => p.Type == DatabaseType.Sqlite
           && p.Name is SourceName or TargetName
           && string.Equals(Path.GetDirectoryName(p.DatabaseName), Dir, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Records that the demo prompt was answered and, with <paramref name="create"/> true, creates the
    /// two demo SQLite files and their connection profiles.
    /// </summary>
    public static async Task PromptAndCreateDemoAsync(IAppSettings settings, IProfileService profiles, bool create)
    {
        settings.Current.DemoDatabaseAsked = true;
        settings.Save();

        if (create)
            await SeedDemoProfilesAsync(settings, profiles, DemoRowCounts.Default, false);
    }

    /// <summary>
    /// Regenerates the demo source file (with <paramref name="counts"/> rows of seeded data) and creates
    /// the empty target when it is missing or when <paramref name="clearTarget"/> is set. Connection
    /// profiles for both are added unless demo ones already exist, and the demo environment is added to
    /// the settings when it is not there yet.
    /// </summary>
    public static async Task SeedDemoProfilesAsync(IAppSettings settings, IProfileService profiles, DemoRowCounts? counts, bool clearTarget, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        await Task.Run(() =>
        {
            Directory.CreateDirectory(Dir);
            BuildDatabaseFile(SourcePath, counts, progress, ct);
            if (clearTarget || !File.Exists(TargetPath))
                BuildDatabaseFile(TargetPath, null, null, ct);
        }, ct);

        var all = await profiles.GetAllAsync(ct);
        foreach (var (name, path) in new[] { (SourceName, SourcePath), (TargetName, TargetPath) })
        {
            if (all.Any(p => p.Name == name && IsDemo(p)))
                continue;
            await profiles.SaveAsync(ConnectionProfile.Create(name, DatabaseType.Sqlite, "", 0, path, null,
                null, null, null, DemoFiles.PrimaryEnvironmentName, null, null), ct);
        }

        var settings2 = settings.Current;
        if (!settings2.EffectiveEnvironments.Any(e => e.Name == DemoFiles.PrimaryEnvironmentName))
        {
            settings2.Environments = new List<AppEnvironment>(settings2.EffectiveEnvironments) { new()
            {
                Name = DemoFiles.PrimaryEnvironmentName,
                ColorArgb = -9823334,
            } };
        }
        settings.Save();
    }

    /// <summary>
    /// Removes the demo source/target connections, provided they are still exactly the seeded ones — a
    /// user-renamed or repointed one is treated as real and kept — and deletes the demo <c>.db</c> files.
    /// </summary>
    public static async Task DeleteDemoProfilesAsync(IProfileService profiles)
    {
        foreach (var p in (await profiles.GetAllAsync()).Where(IsDemo))
            await profiles.DeleteAsync(p.Id);

        // Pools are cleared first so open handles don't keep the files locked; missing files are fine.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        foreach (var path in new[] { SourcePath, TargetPath })
            if (File.Exists(path))
                File.Delete(path);
    }

    /// <summary>
    /// Rebuilds the database file of every demo connection whose file is missing: the source with
    /// seeded data, the target empty. Does nothing unless demo connections are enabled.
    /// </summary>
    public static async Task RefreshDemoAsync(IAppSettings settings, IProfileService profiles)
    {
        if (!settings.Current.DemoConnections)
            return;
        var demo = (await profiles.GetAllAsync()).Where(IsDemo).ToList();
        await Task.Run(() =>
        {
            foreach (var p in demo.Where(d => !File.Exists(d.DatabaseName)))
            {
                Directory.CreateDirectory(Dir);
                BuildDatabaseFile(p.DatabaseName, p.Name == SourceName ? DemoRowCounts.Default : null, null, default);
            }
        });
    }

    /// <summary>Creates a file at <paramref name="path"/>, replacing any existing file with the schema (and, if <paramref name="counts"/> is set, the generated rows) — atomically: it builds a temporary file and renames it into place, so a cancel mid-generation can never leave a half-written database behind.</summary>
    public static void BuildDatabaseFile(string path, DemoRowCounts? counts, IProgress<long>? progress, CancellationToken ct)
    {
        var tmp = path + ".tmp";
        if (File.Exists(tmp))
            File.Delete(tmp);
        try
        {
            using (var con = new SqliteConnection($"Data Source={tmp};Pooling=False"))
            {
                con.Open();
                Exec(con, Schema);
                if (counts is not null)
                    Populate(con, counts, progress, ct);
            }

            // Pooled handles would keep tmp locked and make the move fail.
            SqliteConnection.ClearAllPools();
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Release pooled handles so the temporary file can be deleted.
            SqliteConnection.ClearAllPools();
            try
            {
                File.Delete(tmp);
            }
            catch (IOException)
            {
                // Best effort — the next run's BuildDatabaseFile deletes its own tmp first anyway.
            }
            throw;
        }
    }

    private static void Populate(SqliteConnection con, DemoRowCounts counts, IProgress<long>? progress, CancellationToken ct)
    {
        long done = 0;
        void Tick() { if (++done % 5000 == 0) { ct.ThrowIfCancellationRequested(); progress?.Report(done); } }
        // One transaction for all rows: committing each insert on its own would make generation far slower.
        using var tx = con.BeginTransaction();
        var random = new Random(Seed);

        using (var c = Insert(con, tx, "Customers", 7))
        for (int i = 1; i <= counts.Customers; i++)
        {
            var first = First[(i - 1) % First.Length];
            var last = Last[i * 7 % Last.Length];
            var (city, country) = Cities[i % Cities.Length];
            Exec(c, i, $"{first} {last}", $"{first.ToLowerInvariant()}.{last.ToLowerInvariant()}{i}@demo.test",
                $"+1-555-{random.Next(1000, 10000)}", city, country,
                Epoch.AddDays(random.Next(0, 366)).ToString(DateFormat));
            Tick();
        }

        var unitPrices = new double[counts.Items + 1];

        using (var c = Insert(con, tx, "Products", 6))
        for (int i = 1; i <= counts.Items; i++)
        {
            var (category, terms) = Categories[(i - 1) % Categories.Length];
            unitPrices[i] = Math.Round(2 + random.NextDouble() * 498, 2);
            Exec(c, i, $"-{i:D6}", $"{Adjectives[i % Adjectives.Length]} {terms[i / 4 % terms.Length]} {i}", category, unitPrices[i], i % 25 != 0 ? 1 : 0);
            Tick();
        }

        // Order totals come from the lines, so a first pass over the line draws sums them before the
        // orders are stored; the line pass below replays the same draws.
        var totals = new double[counts.Orders + 1];
        var again = new Random(Seed + 1);
        for (long l = 0; l < counts.OrderItems; l++)
        {
            var itemId = again.Next(1, counts.Items + 1);
            totals[OrderFor(l, counts)] += Math.Round(unitPrices[itemId] * again.Next(1, 11), 2);
        }

        using (var c = Insert(con, tx, "Orders", 5))
        for (int i = 1; i <= counts.Orders; i++)
        {
            var date = Epoch.AddDays(random.Next(0, 1061)).AddSeconds(random.Next(0, 86400));
            Exec(c, i, random.Next(1, counts.Customers + 1), date.ToString(DateFormat), Statuses[random.Next(Statuses.Length)], Math.Round(totals[i], 2));
            Tick();
        }

        // Reseeded identically, so the lines written here match the totals summed above.
        again = new Random(Seed + 1);
        using (var c = Insert(con, tx, "OrderItems", 6))
        for (long l = 0; l < counts.OrderItems; l++)
        {
            var itemId = again.Next(1, counts.Items + 1);
            var quantity = again.Next(1, 11);
            var line = unitPrices[itemId] * quantity;
            Exec(c, l + 1, OrderFor(l, counts), itemId, quantity, unitPrices[itemId], Math.Round(line, 2));
            Tick();
        }

        tx.Commit();
        progress?.Report(done);
    }

    // Lines are spread evenly over the orders in id order, so each order's lines are contiguous.
    private static long OrderFor(long line, DemoRowCounts counts)
        => line * counts.Orders / Math.Max(1, counts.OrderItems) + 1;

    private static SqliteCommand Insert(SqliteConnection con, SqliteTransaction tx, string table, int columns)
    {
        var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = $"INSERT INTO {table} VALUES ({string.Join(", ", Enumerable.Range(0, columns).Select(i => "$p" + i))})";
        for (int i = 0; i < columns; i++)
            c.Parameters.Add(new SqliteParameter("$p" + i, null));
        c.Prepare();
        return c;
    }

    private static void Exec(SqliteCommand c, params object[] values)
    {
        for (int i = 0; i < values.Length; i++)
            c.Parameters[i].Value = values[i];
        c.ExecuteNonQuery();
    }

    private static void Exec(SqliteConnection con, string sql)
    {
        using var c = con.CreateCommand();
        c.CommandText = sql;
        c.ExecuteNonQuery();
    }
}
