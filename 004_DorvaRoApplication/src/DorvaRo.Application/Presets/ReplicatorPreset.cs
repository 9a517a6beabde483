using System.Text.Json;
using System.Text.RegularExpressions;
using DorvaRo.Application.Config;

namespace DorvaRo.Application.Presets;

/// <summary>A saved replicator job, on disk next to the .dorvaro presets. The same shape the
/// GUI's Mentés / Betölt uses, but a file you can also run from the command line —
/// <c>DorvaRo.CLI replicate --preset job.replicator.json</c>.</summary>
public sealed class ReplicatorPreset
{
    public SourceEndpointConfig Source { get; set; } = new();
    public TargetEndpointConfig Target { get; set; } = new();

    public bool     CreateTable     { get; set; }
    public bool     UseTempStaging  { get; set; }
    public bool     AdvanceIdentity { get; set; }
    public bool     KeepIdentity    { get; set; }
    /// <summary>
    /// Kept as a plain string and not validated here.
    /// </summary>
    public string   Mode            { get; set; } = "InsertNew";
    public int      PageSize        { get; set; } = 10_000;
    public int      ParallelTables  { get; set; } = 1;
    public bool     SkipRowCount    { get; set; }
    public List<ReplicatorTable> Tables { get; set; } = [];

    // The name mask across select-all / fill / suggest target (src_* → dst_*).
    public string SourceNameMask { get; set; }
    /// <summary>
    /// With SourceNameMask "src_*" and TargetNameMask "dst_*", MapName turns "src_orders" into
    /// "dst_orders".
    /// </summary>
    public string TargetNameMask { get; set; }
    public string TablePattern  { get; set; }   // only tables whose name matches (`;` = or, `*` = any), on both sides

    public static ReplicatorPreset Load(string path) =>
        JsonSerializer.Deserialize<ReplicatorPreset>(File.ReadAllText(path), SyncPreset.Options)
        ?? throw new InvalidOperationException("Preset ájt: " + path);

    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, SyncPreset.Options));
}

/// <summary>One row of the replicator's table grid: what to copy from, and where it lands —
/// the 'key' is the primary-key column, or on the target side the unique key the copy updates
/// by (a single column, or a comma-separated list).</summary>
public sealed class ReplicatorTable
{
    public string Table     { get; set; } = "";
    public string Key       { get; set; }    // the source table's primary key
    public string TargetTable { get; set; }    // target side — absent → same as Table
    public string TargetKey { get; set; }    // target side — the unique key to update by
    public bool Selected    { get; set; }
}

/// <summary>Source/target pairing for the replicator — pure, so the GUI grid and the
/// preset-driven run build the same job from the same table lists.</summary>
public static class ReplicatorPairing
{
    /// <summary>Merges freshly listed source and target tables into the grid rows without
    /// resetting anything: a target table a row already holds stays with it, one a row's source
    /// maps to (same name or the name masks) fills that row's empty target, any other gets its
    /// own row (target only). Target-only rows then get their source partner. When the target
    /// lists no tables at all, each source not yet in a row gets its own row (source only).</summary>
    public static List<ReplicatorTable> Merge(IEnumerable<ReplicatorTable> rows,
        IEnumerable<string> sourceTables, IEnumerable<string> targetTables,
        string sourceMask = null, string targetMask = null)
    {
        // Only the list is copied: the row objects are shared with the caller and are changed in
        // place below.
        List<ReplicatorTable> result = rows.ToList();
        var sources = (sourceTables ?? []).ToList();
        var targets = targetTables?.ToList();   // null = target side not listed yet: no target rows, no source-only rows
                                                // [] = the target DB really has no tables: add source-only rows
        foreach (string t in targets ?? [])
        {
            // Reassigning writes the listed spelling onto the row, so case and schema follow the
            // latest listing.
            ReplicatorTable claimed = result.FirstOrDefault(r => Same(r.TargetTable, t));       // already claimed (re-merge)
            if (claimed is not null)
                claimed.TargetTable = t;
            else if (result.FirstOrDefault(r => string.IsNullOrEmpty(r.TargetTable)
                                                && Maps(r.Table, t, sourceMask, targetMask)) is { } mapped) // its source maps to it
                mapped.TargetTable = t;
            else
                result.Add(new ReplicatorTable { TargetTable = t });
        }

        // Target-only rows get the source table that pairs with them, if any.
        foreach (ReplicatorTable r in result.Where(r => r.Table.Length == 0 && !string.IsNullOrEmpty(r.TargetTable)))
            r.Table = PartnerOf(r.TargetTable, sources, sourceMask, targetMask) ?? "";

        // Only an empty listing adds source-only rows, not a null one. A source already held by a
        // row (by Same) is not added twice.
        if (targets is { Count: 0 })
            result.AddRange(sources.Where(s => !result.Any(r => Same(r.Table, s)))
                                   .Select(s => new ReplicatorTable { Table = s }));
        return result;
    }

    /// <summary>Rebuilds a saved job's rows from table listings: one row per target table with
    /// its source partner (same name or the name masks), or one row per source when there is no
    /// target listing. A row keeps the key and selection of the <paramref name="current"/> row
    /// with the same pairing.</summary>
    public static List<ReplicatorTable> Rebuild(IReadOnlyList<ReplicatorTable> current,
        IEnumerable<string> sourceTables, IEnumerable<string> targetTables,
        string sourceMask, string targetMask)
    {
        // A target with no partner keeps an empty Table, so it still shows as a target-only row.
        var sources = sourceTables.ToList();
        List<ReplicatorTable> rows = targetTables.Select(t =>
            new ReplicatorTable { TargetTable = t, Table = PartnerOf(t, sources, sourceMask, targetMask) ?? "" }).ToList();
        if (rows.Count == 0)   // no target listing: anchor on the sources
            rows = sources.Select(s => new ReplicatorTable { Table = s }).ToList();
        foreach (ReplicatorTable r in rows)
        {
            // Key and selection carry over only when both names match. A row whose partner changed
            // starts with no keys and unselected.
            ReplicatorTable p = current.FirstOrDefault(c => SameOrBothEmpty(c.Table, r.Table)
                                                            && SameOrBothEmpty(c.TargetTable, r.TargetTable));
            if (p is not null) (r.Key, r.TargetKey, r.Selected) = (p.Key, p.TargetKey, p.Selected);
        }
        return rows;
    }

    /// <summary>A source table's partner name on the target side: the name masks (literal
    /// parts plus *) applied, null when either mask is empty or the name doesn't match the
    /// source mask.</summary>
    public static string MapName(string source, string sourceMask, string targetMask)
    {
        // Both masks must be non-blank. A whitespace-only mask counts as empty.
        if (string.IsNullOrEmpty(source) || string.IsNullOrWhiteSpace(sourceMask) || string.IsNullOrWhiteSpace(targetMask))
            return null;
        // Each * becomes a capturing group, so "src_*" gives ^src_(.*)$. Base strips the schema:
        // "dbo.src_x" matches, and the result carries no schema.
        var rx = "^" + string.Join("(.*)", sourceMask.Trim().Split('*').Select(Regex.Escape)) + "$";
        var m = Regex.Match(Base(source), rx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        var parts = targetMask.Trim().Split('*');
        var sb = new System.Text.StringBuilder(parts[0]);
        // A target * with no matching source group gets an empty string. With source "a_*" and
        // target "*_*", "a_x" maps to "x_".
        for (int i = 1; i < parts.Length; i++)
            sb.Append(i < m.Groups.Count ? m.Groups[i].Value : "").Append(parts[i]);
        return sb.ToString();
    }

    /// <summary>True when a table name (bare or schema-qualified) matches one of the ';'/','
    /// separated patterns (* = any character run) and none of the '!'-prefixed ones; a list of
    /// exclusions only matches everything else. False for an empty name or pattern.</summary>
    public static bool MatchesPattern(string table, string pattern)
    {
        if (string.IsNullOrEmpty(table) || string.IsNullOrWhiteSpace(pattern)) return false;
        // Both ';' and ',' separate patterns, and blank entries are dropped.
        string[] parts = pattern.Split([';', ','], StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        // With only exclusions, the include list is empty and every name not excluded matches. A
        // bare "!" excludes nothing.
        var include = parts.Where(p => !p.StartsWith('!')).ToList();   // '!' excludes, on top of the includes
        return (include.Count == 0 || include.Any(p => Wild(table, p)))
            && !parts.Where(p => p.StartsWith('!') && p.Length > 1).Any(p => Wild(table, p[1..]));
    }
    private static bool Wild(string table, string pattern)
    {
        var rx = "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$";
        // A pattern with a dot is matched against the full name, otherwise against the bare name.
        // So "dbo.*" matches dbo.Orders but not sales.Orders, while "Ord*" matches both.
        return Regex.IsMatch(pattern.Contains('.') ? table : Base(table), rx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>The source table a target table pairs with: the one the name masks map onto it,
    /// else one with the same name; null when there is none.</summary>
    private static string PartnerOf(string target, IReadOnlyList<string> sources, string sourceMask, string targetMask)
        => sources.FirstOrDefault(s => MapName(s, sourceMask, targetMask) is { } m && Same(target, m))
           ?? sources.FirstOrDefault(s => Same(s, target));

    /// <summary>True when a source table pairs with a target table: same name, or the name
    /// masks map it onto the target.</summary>
    private static bool Maps(string source, string target, string sourceMask, string targetMask)
        => Same(source, target) || (MapName(source, sourceMask, targetMask) is { } m && Same(target, m));

    /// <summary>
    /// Unlike Same, two empty or null names count as equal, so source-only rows can be matched.
    /// </summary>
    private static bool SameOrBothEmpty(string a, string b)
        => string.IsNullOrEmpty(a) ? string.IsNullOrEmpty(b) : Same(a, b);

    /// <summary>
    /// Orders rows so that each row's parents come first. Among ready rows the smallest count goes
    /// first. Rows are dictionary keys by reference, so the list must not hold the same instance
    /// twice. A parent naming the row itself is ignored.
    /// </summary>
    public static List<ReplicatorTable> SuggestOrder(IReadOnlyList<ReplicatorTable> rows,
        Func<ReplicatorTable, IEnumerable<string>> parentsOf, Func<ReplicatorTable, long> countOf)
    {
        // A parent matches either side's name.
        var parents = rows.ToDictionary(
            r => r,
            r => parentsOf(r).SelectMany(p => rows.Where(c => c != r && (Same(c.Table, p) || Same(c.TargetTable, p)))).ToHashSet());
        // countOf is called once per row and cached.
        var counts = rows.ToDictionary(r => r, r => countOf(r));
        var result = new List<ReplicatorTable>(rows.Count);
        var left = rows.ToList();
        while (left.Count > 0)   // a cycle (mutual FK) is broken by taking the lightest row
        {
            var ready = left.Where(r => parents[r].All(result.Contains)).ToList();
            // On equal counts MinBy keeps the earliest row in the input order.
            ReplicatorTable next = (ready.Count > 0 ? ready : left).MinBy(r => counts[r])!;
            result.Add(next);
            left.Remove(next);
        }
        return result;
    }

    /// <summary>Side-agnostic table-name identity: compares case-insensitively, either whole or
    /// with the schema stripped.</summary>
    public static bool Same(string a, string b)
        => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
           && (a.Equals(b, StringComparison.OrdinalIgnoreCase) || Base(a).Equals(Base(b), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Cuts at the last dot, so "db.dbo.T" gives "T". This is why Same treats dbo.Orders and
    /// sales.Orders as one table.
    /// </summary>
    private static string Base(string t) { int d = t.LastIndexOf('.'); return d < 0 ? t : t[(d + 1)..]; }
}
