using System.Text.RegularExpressions;

namespace DorvaRo.Application.Services.Health;

/// <summary>
/// How de-identification treats a FHIR path within an instance: identifying paths are either
/// replaced or nulled, everything else is left alone.
/// </summary>
public static partial class FhirFields
{
    private static readonly HashSet<string> IdentifyingRoots = new(StringComparer.Ordinal)
    {
        Resources.LocalizedStrings.nu(), Resources.LocalizedStrings.Nw(), Resources.LocalizedStrings.nW(), Resources.LocalizedStrings.IK(),
        Resources.LocalizedStrings.nw(), Resources.LocalizedStrings.nX(),
        Resources.LocalizedStrings.nx(), Resources.LocalizedStrings.nY(), Resources.LocalizedStrings.ny(), Resources.LocalizedStrings.nZ(), Resources.LocalizedStrings.nz(), Resources.LocalizedStrings.OA(),
        Resources.LocalizedStrings.Oa(), Resources.LocalizedStrings.OB()
    };

    /// <summary>
    /// Matched against the whole path, not its root, and case-sensitively.
    /// </summary>
    private static readonly HashSet<string> Metadata = new(StringComparer.Ordinal)
    {
        Resources.LocalizedStrings.Ob(), Resources.LocalizedStrings.OC(), Resources.LocalizedStrings.Oc(), Resources.LocalizedStrings.OD()
    };

    // A reference's display text can identify the person it points to.
    private static readonly Regex SubjectReferenceDisplayRegex = new(@"(^|\.)(subject|patient|beneficiary|individual|recorder|asserter|informationSource)\.display$");
    /// <summary>
    /// The leading (^|\.) stops "xsubject.display" from matching, because the name must be a whole
    /// segment.
    /// </summary>
    private static Regex SubjectReferenceDisplay() => SubjectReferenceDisplayRegex;

    /// <summary>Root key of a dotted path: everything before the first '.' or '(', or the whole
    /// path when it has neither.</summary>
    public static string Root(string
        path)
    {
        // For "a(b).c" and "a.b(c)" the root is "a" in both cases.
        var separator = path.IndexOfAny(['.', '(']);
        return separator >= 0 ? path[0..separator] : path;
    }

    /// <summary>Is this path identifying? Metadata paths are not; identifying roots, roots starting
    /// with '_' and reference display texts are.</summary>
    public static bool IsIdentifying(string
        path)
    {
        // Order matters: an empty path, an exact Metadata match or the excluded prefix wins even
        // when the root is identifying.
        return path.Length != 0 && !Metadata.Contains(path) && !path.StartsWith(Resources.LocalizedStrings.nU(), StringComparison.Ordinal) && (IdentifyingRoots.Contains(Root(path)) || path.StartsWith('_') || SubjectReferenceDisplay().IsMatch(path));
    }

    /// <summary>Transform for a path: <c>null</c> when <see cref="IsIdentifying"/> is false, a
    /// transform built around <paramref name="secret"/> for one specific root and suffix, and a
    /// fixed transform for every other identifying path.</summary>
    public static string DeidentifyTransform(string path, string
        secret)
    {
        // Identifying paths never get null; only that one root-and-suffix pair embeds the secret,
        // and every other identifying path gets the same fixed transform.
        return IsIdentifying(path) ? Root(path) == Resources.LocalizedStrings.nu() && path.EndsWith(Resources.LocalizedStrings.nV(), StringComparison.Ordinal) ? Resources.LocalizedStrings.nv() + secret + Resources.LocalizedStrings.bg() : Resources.LocalizedStrings.dE()
            : null;
    }
}
