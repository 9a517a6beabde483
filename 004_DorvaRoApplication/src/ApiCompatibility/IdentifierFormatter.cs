using System.Text;

namespace ApiCompatibility;

/// <summary>
/// Turns table and column names into identifiers for generated source code.
/// </summary>
internal static class IdentifierFormatter
{
    private static readonly HashSet<string> RustKeywords = new(StringComparer.Ordinal)
    {
        "as", "async", "await", "break", "const", "continue", "crate", "dyn", "else", "enum", "extern", "false", "fn",
        "for", "gen", "if", "impl", "in", "let", "loop", "match", "mod", "move", "mut", "pub", "ref", "return", "self",
        "Self", "static", "struct", "super", "trait", "true", "try", "type", "unsafe", "use", "where", "while",
        "abstract", "become", "box", "do", "final", "macro", "override", "priv", "typeof", "unsized", "virtual", "yield",
    };

    /// <summary>
    /// The name in PascalCase: the words between non-alphanumeric characters (spaces, underscores,
    /// punctuation) joined, each with its first letter upper-cased; <c>order_line</c> becomes <c>OrderLine</c>.
    /// A leading digit gets an underscore in front.
    /// </summary>
    public static string ToPascalCase(string name)
    {
        var sb = new StringBuilder(name?.Length ?? 0);
        var startOfWord = true;
        foreach (var ch in name ?? string.Empty)
        {
            if (!char.IsLetterOrDigit(ch))
            {
                startOfWord = true;
                continue;
            }

            sb.Append(startOfWord ? char.ToUpperInvariant(ch) : ch);
            startOfWord = false;
        }

        if (sb.Length == 0)
            return "_";
        return char.IsDigit(sb[0]) ? "_" + sb : sb.ToString();
    }

    /// <summary>
    /// The name as a Rust field identifier: characters other than letters, digits and underscores become
    /// underscores, a leading digit gets an underscore in front, and a keyword gets one at the end.
    /// </summary>
    public static string ToSafeIdentifier(string name)
    {
        var sb = new StringBuilder(name?.Length ?? 0);
        foreach (var ch in name ?? string.Empty)
        {
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
        }

        var result = sb.ToString();
        if (result.Length == 0 || result == "_")
            return "_column";
        if (char.IsDigit(result[0]))
            return "_" + result;
        return RustKeywords.Contains(result) ? result + "_" : result;
    }
}
