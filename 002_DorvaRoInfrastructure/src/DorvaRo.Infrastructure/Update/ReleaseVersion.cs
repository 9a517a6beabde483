using System.Globalization;
using Sql;

namespace DorvaRo.Infrastructure.Update;

/// <summary>
/// Version comparison for release strings ("2.0.0", "v2.0.1", "17.2.8.202507171234").
/// </summary>
public static class ReleaseVersion
{
    /// <summary>
    /// Normalizes a version string to the canonical &quot;major.minor.patch[.revision]&quot;
    /// form, or a fixed placeholder text when unparseable.
    /// </summary>
    public static string Normalize(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return StringTable.Text18();

        var trimmed = version.Trim().TrimStart('v', 'V');
        var dash = trimmed.IndexOfAny(['+', '-', ' ']);
        if (dash >= 0)
            trimmed = trimmed[..dash];

        return TryParse(trimmed, out var parsed)
            ? $"{parsed.Major}.{parsed.Minor}.{parsed.Patch}" + (parsed.Revision < 0 ? "" : "." + parsed.Revision)
            : StringTable.Text18();
    }

    public static bool IsNewer(string? candidate, string? current)
    {
        var c = Normalize(candidate);
        var cur = Normalize(current);
        if (!TryParse(c, out var cv) || !TryParse(cur, out var curv))
            return false;
        return cv.CompareTo(curv) > 0;
    }

    /// <summary>Total ordering over normalized versions, e.g.
    /// <c>OrderByDescending(x =&gt; x, Comparer&lt;string&gt;.Create(ReleaseVersion.Compare))</c>.</summary>
    public static int Compare(string? a, string? b)
    {
        TryParse(Normalize(a), out var av);
        TryParse(Normalize(b), out var bv);
        return av.CompareTo(bv);
    }

    /// <summary>
    /// Parses "major.minor.patch[.revision]" with digits-only components
    /// (no whitespace or signs). The revision is kept only when it is a
    /// plain number.
    /// </summary>
    private static bool TryParse(string? version, out (int Major, int Minor, int Patch, long Revision) parsed)
    {
        var parts = (version ?? string.Empty).Split('.');
        var major = ParseSegment(parts, 0);
        var minor = ParseSegment(parts, 1);
        var patch = ParseSegment(parts, 2);
        if (major < 0 || minor < 0 || patch < 0)
        {
            parsed = (0, 0, 0, -1);
            return false;
        }

        long revision = 0;
        var hasRevision = parts.Length > 3 &&
                          long.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out revision) &&
                          revision >= 0;
        parsed = hasRevision
            ? (major, minor, patch, revision)
            : (major, minor, patch, -1);
        return true;
    }

    /// <summary>
    /// Digits-only parse of one version component. A missing or non-digit
    /// major yields -1, which the caller reports as unparseable; any other
    /// missing or non-digit component yields 0 ("1.2" == "1.2.0").
    /// </summary>
    internal static int ParseSegment(string[] parts, int index)
    {
        if (index >= parts.Length ||
            !int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            return index == 0 ? -1 : 0;
        }
        return value;
    }
}
