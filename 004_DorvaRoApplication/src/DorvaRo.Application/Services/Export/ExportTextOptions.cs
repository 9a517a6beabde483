using Strings = Resources.LocalizedStrings;

namespace DorvaRo.Application.Services.Export;

/// <summary>
/// Canonical option tokens for the text/structured export formats.
/// </summary>
public static class ExportTextOptions
{
    // Encodings
    public const string Utf8     = "utf-8";
    public const string Utf8Bom  = "utf-8-bom";
    public const string Utf16    = "utf-16";
    public const string Latin1   = "latin1";

    public static readonly string[] EncodingNames = [Strings.Pb(), Strings.Ut(), Strings.UU(), Strings.Uu()];

    /// <summary>
    /// Null or blank counts as known because ResolveEncoding falls back for it.
    /// </summary>
    public static bool IsKnownEncoding(string? name)
        => string.IsNullOrWhiteSpace(name)
           || EncodingNames.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase);

    public static bool IsKnownSqlTerminator(string? name)
        => string.IsNullOrWhiteSpace(name)
           || SqlTerminatorNames.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolve a user-supplied encoding name to a concrete <see cref="System.Text.Encoding"/>,
    /// or <paramref name="fallback"/> when the name is not recognised.
    /// </summary>
    public static System.Text.Encoding ResolveEncoding(string? name, System.Text.Encoding fallback)
    {
        // Matching ignores case and surrounding whitespace; an unrecognised name returns fallback
        // instead of throwing.
        var key = (name ?? Strings.h()).Trim().ToLowerInvariant();
        if (key == Strings.Pb()) return new System.Text.UTF8Encoding(false);
        if (key == Strings.Ut()) return new System.Text.UTF8Encoding(true);
        // UTF-16 little-endian with a byte order mark.
        if (key == Strings.UU()) return new System.Text.UnicodeEncoding(false, true);
        // Latin1 cannot encode characters above U+00FF; they are replaced rather than raising an
        // error.
        if (key == Strings.Uu()) return System.Text.Encoding.Latin1;
        return fallback;
    }

    /// <summary>
    /// Resolve a user-supplied delimiter to the separator character. The tab tokens map to a tab;
    /// a single character is used as is; anything else falls back to a comma.
    /// </summary>
    public static char ResolveDelimiter(string? value)
    {
        var s = value ?? Strings.h();
        // Unlike the encoding names, the delimiter is compared without trimming.
        if (s == Strings.UV() || s.Equals(Strings.hW(), StringComparison.OrdinalIgnoreCase) || s == Strings.UV()) return '\t';
        // Any other multi-character string silently becomes a comma, e.g. ";;" gives ',';
        // IsValidDelimiter lets callers reject it first.
        return s.Length == 1 ? s[0] : ',';
    }

    /// <summary>True when a delimiter string can be resolved unambiguously (empty = default, one char, or tab).</summary>
    public static bool IsValidDelimiter(string? value)
        => string.IsNullOrEmpty(value)
           || value == Strings.UV() || value.Equals(Strings.hW(), StringComparison.OrdinalIgnoreCase) || value.Length == 1;

    // SQL statement terminators
    public static readonly string[] SqlTerminatorNames = [Strings.BF(), Strings.UX(), Strings.Kj(), Strings.gA()];

    /// <summary>Map the option token to the actual separator string.</summary>
    public static string ResolveSqlTerminator(string? name)
    {
        // Null and unrecognised tokens reach the default case.
        switch ((name ?? Strings.h()).Trim().ToLowerInvariant())
        {
            case var s when s == Strings.Uv(): return Strings.UW();
            case var s when s == Strings.Kj(): return Strings.Uw();
            case var s when s == Strings.gA(): return Strings.h();
            default:                           return Strings.BF();
        }
    }
}
