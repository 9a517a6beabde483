using System.Globalization;
using System.Text;
using DorvaRo.Domain;

namespace DorvaRo.Application.Services;

/// <summary>
/// Durable benchmark artifacts: human-readable reports (timestamped, one file
/// per report) and tab-delimited series that are appended oldest→newest, so
/// "is it better than before?" can be read from the files. The write location
/// is settable: by default it is under <see cref="AppDataDir.Root"/>.
/// </summary>
public static class BenchmarkLog
{
    /// <summary>Output root for benchmark artifacts; defaults to the
    /// application data location and may be redirected for the process.</summary>
    public static string Dir { get; set; } = Path.Combine(AppDataDir.Root, "benchmarks");

    /// <summary>Write one human-readable timestamped report; returns its path.</summary>
    public static string WriteReport(string kind, string reportText)
    {
        // Created on every call because Dir can be redirected at any time.
        Directory.CreateDirectory(Dir);
        // Uses local time to the second, giving "kind-yyyyMMdd-HHmmss.txt". WriteAllText replaces
        // an existing file of the same name.
        string path = Path.Combine(Dir, $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        // Written as UTF-8 with a byte order mark.
        File.WriteAllText(path, reportText, new UTF8Encoding(true));
        return path;
    }

    /// <summary>
    /// Append rows to the kind's TSV file (header written once, when the file
    /// is first created). Values within a row must be tab-free.
    /// </summary>
    public static void AppendTsv(string kind, string header, IEnumerable<string> rows)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, kind + ".tsv");
            // Checked before opening the writer, because append mode creates the file and would
            // hide that it is new.
            bool fresh = !File.Exists(path);
            using var sw = new StreamWriter(path, append: true);
            if (fresh) sw.WriteLine(header);
            foreach (string r in rows) sw.WriteLine(r);
        }
        catch { /* benchmark logging is best-effort */ }
    }

    /// <summary>Rows of one rolling series, keyed by its header line; rows
    /// with a different column count are skipped.</summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, string>> ReadRows(string kind)
    {
        try
        {
            string path = Path.Combine(Dir, kind + ".tsv");
            if (!File.Exists(path)) return Array.Empty<IReadOnlyDictionary<string, string>>();
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 2) return Array.Empty<IReadOnlyDictionary<string, string>>();
            // The first line supplies the keys. Repeated header names make ToDictionary throw, and
            // the catch turns that into an empty result.
            string[] cols = lines[0].Split('\t');
            return lines.Skip(1).Select(l => l.Split('\t'))
                .Where(p => p.Length == cols.Length)
                .Select(p => (IReadOnlyDictionary<string, string>)cols.Zip(p).ToDictionary(x => x.First, x => x.Second))
                .ToList();
        }
        catch { return Array.Empty<IReadOnlyDictionary<string, string>>(); }
    }

    /// <summary>
    /// The rows of the run BEFORE the latest one, keyed by a UTC column —
    /// the "compare to the previous run" half of a benchmark report, from
    /// the records ReadRows returns. When the series holds a single run, that
    /// run's rows are returned; empty when there are no rows.
    /// </summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, string>> PreviousRun(
        string kind, string utcColumn = "utc")
    {
        try
        {
            var all = ReadRows(kind);
            if (all.Count == 0) return Array.Empty<IReadOnlyDictionary<string, string>>();
            // Rows lacking the column group under "". Values are ordered as strings, so they must
            // sort as text in time order.
            List<string> utcs = all.Select(r => r.GetValueOrDefault(utcColumn, ""))
                .Distinct().OrderByDescending(u => u).ToList();
            // With runs A < B < C, B is chosen. A lone run serves as its own baseline.
            string target = utcs.Count >= 2 ? utcs[1] : utcs[0];
            return all.Where(r => r.GetValueOrDefault(utcColumn, "") == target).ToList();
        }
        catch { return Array.Empty<IReadOnlyDictionary<string, string>>(); }
    }

    /// <summary>Relative change as a signed percentage, for report lines;
    /// a dash when there is no earlier value (a first measurement).</summary>
    public static string Pct(double now, double before)
        => before <= 0.0001 ? "—"
            : ((now - before) / before * 100).ToString("+0;-0;0", CultureInfo.InvariantCulture) + "%";
}
