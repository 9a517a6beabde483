namespace DorvaRo.Domain.Entities;

/// <summary>
/// Canonical form of a DBA's environment label and the inheritance chain it implies.
///
/// Environment paths model environment *inheritance*: a path like
/// <c>dev/emptylab/user1</c> inherits from <c>dev/emptylab</c> which inherits from
/// <c>dev</c>. Configuration attached at any level (per-profile options, cleanup
/// rules, …) can therefore be resolved by walking from the leaf back up to the
/// root, choosing the most specific value configured anywhere along the way.
///
/// The helpers here are intentionally pure string utilities — they do not touch
/// any UI, profile or engine state, so they can be reused from profile editors,
/// cleanup rules, the deploy plan, etc.
/// </summary>
public static class EnvironmentPath
{
    /// <summary>Separator between environment levels (POSIX-style).</summary>
    public const char Separator = '/';

    /// <summary>
    /// Normalizes <paramref name="environment"/> into the canonical path string:
    /// segments separated by <see cref="Separator"/>, without leading/trailing
    /// separators and without empty segments. Returns an empty string for null
    /// or whitespace-only input.
    /// </summary>
    public static string Normalize(string? environment)
        => string.Join(Separator, Split(environment));

    /// <summary>
    /// Splits a path into its constituent segments, ignoring empty ones.
    /// Whitespace is trimmed from each segment.
    /// </summary>
    public static string[] Split(string? environment)
        => (environment ?? string.Empty)
            .Split(Separator).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();

    /// <summary>
    /// Enumerates ancestors from the most specific (the path itself) to the
    /// root (the first segment), in that order. For <c>dev/emptylab/user1</c>
    /// the sequence is: <c>dev/emptylab/user1</c> → <c>dev/emptylab</c> → <c>dev</c>.
    /// An empty / null path yields nothing. Useful for ancestor lookups when a
    /// concrete environment is missing or unknown.
    /// </summary>
    public static IEnumerable<string> SelfAndAncestors(string? environment)
    {
        // Split trims segments and drops empty ones, so "dev//emptylab/ " walks the same chain as
        // "dev/emptylab". Null or whitespace-only input gives zero segments, so the loop below
        // yields nothing.
        var segments = Split(environment);
        // From self to the root, dropping one segment per iteration.
        for (var count = segments.Length; count > 0; count--)
            yield return string.Join(Separator, segments, 0, count);
    }

    /// <summary>
    /// Resolves a configuration value through environment inheritance, walking
    /// from the supplied path's self-level back to its root.
    /// Returns the most-specific configured value found, or the (nullable)
    /// default of <typeparamref name="T"/> when the whole chain is missing.
    ///
    /// Example: resolving <c>dev/emptylab/user1</c> against a dictionary that
    /// only contains <c>dev</c> returns the value at <c>dev</c>. Adding
    /// <c>dev/emptylab/user1</c> to the dictionary would override the parent's
    /// value when the path matches exactly.
    /// </summary>
    public static T? Resolve<T>(string? environment, IReadOnlyDictionary<string, T?> configured)
    {
        // Self comes first, so the most specific configured key wins. Keys only match in the
        // normalized form (trimmed segments joined by '/'), and case handling is whatever comparer
        // the supplied dictionary uses.
        foreach (var candidate in SelfAndAncestors(environment))
        {
            // A key that is present with a null value ends the walk and returns null. It does not
            // fall through to the parent level.
            if (configured.TryGetValue(candidate, out var value))
                return value;
        }
        // This is also the result for a null or empty environment, because no candidates are
        // produced and the dictionary is never consulted.
        return default;
    }
}
