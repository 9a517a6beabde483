/*
 * Reads an embedded, space-separated element list once, on first use, into per-version snapshots
 * of four name sets, and answers path queries against the snapshot chosen for a caller's version
 * string. Load keeps the meaningful lines, builds the base snapshot from unmarked rows, then
 * copies it for each entry of Versions and replays that version's marked rows on the copy.
 * GetSnapshot trims and upper-cases the version, and null or unmatched versions read the base
 * snapshot.
 */
using System.IO;

namespace ApiCompatibility;

/// <summary>
/// Version-aware lookup of FHIR element paths loaded from an embedded element list. The base
/// table holds every row without a version marker; each entry of <see cref="Versions"/> copies
/// the base table and applies its own marked rows, either adding entries or removing them.
/// Unknown versions fall back to the base table.
/// </summary>
internal static class NameResolver
{
    /// <summary>
    /// Deferring Load matters because Load reads Versions, which is initialized after this field;
    /// Lazy also ensures the resource is parsed at most once.
    /// </summary>
    private static readonly Lazy<Dictionary<string, VersionSnapshot>> Table = new(Load);

    /// <summary>
    /// GetSnapshot upper-cases input before lookup, so an entry here is reachable only if it is
    /// already upper-case.
    /// </summary>
    public static readonly string[] Versions =
    [
        Resources.LocalizedStrings.nI(),
        Resources.LocalizedStrings.ni(),
        Resources.LocalizedStrings.nJ()
    ];

    private sealed class VersionSnapshot
    {
        public readonly HashSet<string> Lists = new(StringComparer.Ordinal);
        public readonly HashSet<string> Choices = new(StringComparer.Ordinal);

        // element path → the type it expands through.
        public readonly Dictionary<string, string> Bases = new(StringComparer.Ordinal);

        public readonly HashSet<string> Exists = new(StringComparer.Ordinal);
        /// <summary>
        /// Choices is not consulted, so a path recorded only as a choice does not count as a name.
        /// </summary>
        public bool HasName(string
            path) => Lists.Contains(path) || Bases.ContainsKey(path) || Exists.Contains(path);

    }

    private static VersionSnapshot GetSnapshot(string version)
    {
        // A null version maps straight to the base key, so it needs no special case.
        if (!Table.Value.TryGetValue(version?.Trim().ToUpperInvariant() ?? Resources.LocalizedStrings.h(), out var snapshot))
        {
            return Table.Value[Resources.LocalizedStrings.h()];
        }
        return snapshot;
    }

    public static bool IsListed(string path, string
        version = null)
    {
        return GetSnapshot(version).Lists.Contains(path);
    }

    public static bool IsKnownType(string name, string
        version = null)
    {
        var bases = GetSnapshot(version).Bases;
        // An undotted name counts as known unless it is primitive; a dotted name counts only if it
        // is a Bases key.
        return bases.ContainsKey(name) || (!name.Contains('.') && !PrimitiveTypes.Contains(name));
    }

    // Undotted paths score zero; a known path scores zero at depth one or when it is listed.
    public static int ScoreCandidate(string
        path, int depth, string version)
    {
        if (path.Contains('.') == false)
        {
            return 0;
        }
        var snapshot = GetSnapshot(version);
        if (snapshot.HasName(path))
        {
            // For a known, unlisted path, depth 1 gives 0 while depth 2 gives 1.
            return depth is <= 1 || snapshot.Lists.Contains(path) ? 0 : 1;
        }
        return 1;
    }

    public static string ResolveQualifiedName(string typeName, string member,
        string version = null)
    {
        var snapshot = GetSnapshot(version);

        // A type with a Bases entry is replaced by the type it expands through; any other type is
        // used as given.
        var baseType = snapshot.Bases.GetValueOrDefault(typeName, typeName);
        var candidate = baseType + Resources.LocalizedStrings.EV() + member;
        if (snapshot.Lists.Contains(candidate) || snapshot.Bases.ContainsKey(candidate))
        {
            return candidate;
        }
        // Scans for a choice element: for member "valueQuantity", index 5 ('Q') tests baseType,
        // separator, "value" and the suffix against Choices.
        for (var index = 1; index < member.Length; index++)
        {
            if (char.IsAsciiLetterUpper(member[index]) && snapshot.Choices.Contains(baseType + Resources.LocalizedStrings.EV() + member.Substring(0, index) + Resources.LocalizedStrings.nF()))
            {
                // The first matching capital wins, and only the type part after the prefix is
                // returned, not a dotted path.
                return member.Substring(index);
            }
        }
        // An unrecognized combination is still returned, so callers always get a string.
        return candidate;
    }

    // Rows starting with '@' belong to a single version; all other rows form the base table.
    private static Dictionary<string, VersionSnapshot> Load()
    {
        var rows = new List<string[]>();
        using (var manifestResourceStream = typeof(NameResolver).Assembly.GetManifestResourceStream(Resources.LocalizedStrings.nf()) ?? throw new InvalidOperationException(Resources.LocalizedStrings.nG()))
        using (var reader = new StreamReader(manifestResourceStream))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Lines of two characters or fewer and '#' comment lines are skipped.
                if (line.Length <= 2 || line[0] == '#')
                {
                    continue;
                }
                // Splitting on single spaces means repeated spaces yield empty words.
                rows.Add(line.Split(' '));
            }
        }
        var baseSnapshot = new VersionSnapshot();

        foreach (var row in rows.Where(static row => row[0][0] != '@'))
        {
            ApplyRow(baseSnapshot, row);
        }

        // The base snapshot is stored under the same key GetSnapshot falls back to.
        var snapshots = new Dictionary<string, VersionSnapshot>(StringComparer.Ordinal) { [Resources.LocalizedStrings.h()] = baseSnapshot };
        foreach (var version in Versions)
        {
            var snapshot = new VersionSnapshot();
            // Copies into fresh sets so a version's edits never reach the base snapshot.
            snapshot.Lists.UnionWith(baseSnapshot.Lists);
            snapshot.Choices.UnionWith(baseSnapshot.Choices);
            snapshot.Exists.UnionWith(baseSnapshot.Exists);
            foreach (var (key, value) in baseSnapshot.Bases)
            {
                snapshot.Bases[key] = value;
            }
            // Marked rows apply in file order, so a later add can undo an earlier removal; rows
            // for versions missing from Versions are ignored.
            foreach (var row in rows.Where(row => row[0] == Resources.LocalizedStrings.zn() + version))
            {
                // A removal row drops its path from all four sets.
                if (row[1] == Resources.LocalizedStrings.ff())
                {
                    snapshot.Lists.Remove(row[2]);
                    snapshot.Choices.Remove(row[2]);
                    snapshot.Bases.Remove(row[2]);
                    snapshot.Exists.Remove(row[2]);
                }
                else
                {
                    // Dropping the marker word gives the row the layout ApplyRow expects.
                    ApplyRow(snapshot, row.AsSpan(1).ToArray());
                }
            }
            snapshots[version] = snapshot;
        }
        return snapshots;
    }

    private static void ApplyRow(VersionSnapshot snapshot, string[] row)
    {
        // Unmatched three-word rows become Bases entries, with later rows overwriting earlier
        // ones; other rows are ignored.
        if (row[0] == Resources.LocalizedStrings.ng())
        {
            snapshot.Lists.Add(row[1]);
        }
        else if (row[0] == Resources.LocalizedStrings.nH())
        {
            snapshot.Choices.Add(row[1]);
        }
        else if (row[0] == Resources.LocalizedStrings.nh())
        {
            snapshot.Exists.Add(row[1]);
        }
        else if (row.Length == 3)
        {
            snapshot.Bases[row[1]] = row[2];
        }
    }

    /// <summary>
    /// Consulted only by IsKnownType, to keep undotted primitive names from counting as known.
    /// </summary>
    private static readonly HashSet<string> PrimitiveTypes = new(StringComparer.Ordinal)
    {
        Resources.LocalizedStrings.nj(), Resources.LocalizedStrings.nK(),
        Resources.LocalizedStrings.nk(), Resources.LocalizedStrings.nL(), Resources.LocalizedStrings.nl(), Resources.LocalizedStrings.nM(), Resources.LocalizedStrings.nm(), Resources.LocalizedStrings.nN(),
        Resources.LocalizedStrings.nn(), Resources.LocalizedStrings.nO(), Resources.LocalizedStrings.no(), Resources.LocalizedStrings.nP(), Resources.LocalizedStrings.np(), Resources.LocalizedStrings.nQ(), Resources.LocalizedStrings.nq(),
        Resources.LocalizedStrings.nR(), Resources.LocalizedStrings.nr(), Resources.LocalizedStrings.nS(), Resources.LocalizedStrings.ns(), Resources.LocalizedStrings.nT(), Resources.LocalizedStrings.nt()
    };
}
