using System.Diagnostics;
using DorvaRo.Domain;
using DorvaRo.Localization;
using Microsoft.Data.Sqlite;

namespace App.ColumnMappingUi;

/// <summary>
/// <c>-benchmark</c>: measures this computer on the demo data, with no window: writing the demo source
/// database, reading every row back, and copying all of it into an empty target. The files live in a
/// temporary folder that is removed afterwards. <c>-expand-demo-data</c> measures on ten times the
/// default demo rows, for a steadier figure.
/// </summary>
internal static class SmokeTestRunner
{
    /// <summary>0 when every step ran; 1 when one failed (the reason is printed).</summary>
    public static int Run(bool expandDemoData)
    {
        var counts = expandDemoData
            ? new DemoRowCounts(DemoRowCounts.Default.Customers * 10, DemoRowCounts.Default.Items * 10, DemoRowCounts.Default.Orders * 10, DemoRowCounts.Default.OrderItems * 10)
            : DemoRowCounts.Default;
        var dir = Path.Combine(Path.GetTempPath(), "dorvaro-benchmark-" + Process.GetCurrentProcess().Id);
        var source = Path.Combine(dir, DemoFiles.Source);
        var target = Path.Combine(dir, DemoFiles.Target);
        Console.WriteLine(L.T("Benchmark.Title", Environment.MachineName, Environment.ProcessorCount, counts.Total));
        try
        {
            Directory.CreateDirectory(dir);

            var watch = Stopwatch.StartNew();
            DemoDatabase.BuildDatabaseFile(source, counts, null, default);
            Report("Benchmark.Write", counts.Total, watch.Elapsed);

            DemoDatabase.BuildDatabaseFile(target, null, null, default);
            long read = 0;
            watch.Restart();
            using (var con = Open(source))
            {
                foreach (var table in DemoFiles.Tables)
                {
                    using var command = con.CreateCommand();
                    command.CommandText = "SELECT * FROM " + table;
                    using var reader = command.ExecuteReader();
                    var values = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(values);
                        read++;
                    }
                }
            }
            Report("Benchmark.Read", read, watch.Elapsed);

            long copied = 0;
            watch.Restart();
            using (var con = Open(target))
            {
                Execute(con, "ATTACH DATABASE '" + source.Replace("'", "''") + "' AS src");
                using var tx = con.BeginTransaction();
                foreach (var table in DemoFiles.Tables)
                {
                    copied += Execute(con, "INSERT INTO main." + table + " SELECT * FROM src." + table, tx);
                }
                tx.Commit();
            }
            Report("Benchmark.Copy", copied, watch.Elapsed);
            return 0;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(L.T("Benchmark.Failed", ex.Message));
            return 1;
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(dir, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void Report(string key, long rows, TimeSpan elapsed)
    {
        var seconds = Math.Max(elapsed.TotalSeconds, 0.001);
        Console.WriteLine(L.T(key, rows, seconds, rows / seconds));
    }

    private static SqliteConnection Open(string path)
    {
        var con = new SqliteConnection($"Data Source={path};Pooling=False");
        con.Open();
        return con;
    }

    private static int Execute(SqliteConnection con, string sql, SqliteTransaction? tx = null)
    {
        using var command = con.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        return command.ExecuteNonQuery();
    }
}
