using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace DorvaRo.Localization;

/// <summary>Localization facade over .resx resources. Missing keys fall back to a bracketed key or the English text.</summary>
public static class Localizer
{
    /// <summary>Looks keys up as the text resource format (Strings.restext) files them: one text per key in any case
    /// (its compiler drops a second spelling), and no key that starts with a space (it reads such a line as a comment).</summary>
    private static readonly ResourceManager Rm = new("DorvaRo.Localization.Strings", typeof(Localizer).Assembly) { IgnoreCase = true };

    /// <summary>Supported UI languages (code, native display name).</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Supported =
    [
        ("en", "English"), ("pt-BR", "Português (Brasil)"), ("es", "Español"), ("de", "Deutsch"),
        ("fr", "Français"), ("it", "Italiano"), ("pl", "Polski"), ("ja", "日本語"),
        ("ko", "한국어"), ("zh-CN", "简体中文")
    ];

    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en");

    /// <summary>Applies a supported culture (English if the code is unknown) as the current and default thread culture. A narrow no-break space (U+202F) used as a group separator is replaced by a plain no-break space, since the UI fonts have no glyph for it.</summary>
    public static void SetCulture(string code)
    {
        // A name not in Supported gives the default tuple, whose null Code falls back to "en".
        // GetCultureInfo returns a shared read-only instance, so it is cloned before the
        // separators are edited.
        var ci = (CultureInfo)CultureInfo.GetCultureInfo(Supported.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase)).Code ?? "en").Clone();
        var nf = ci.NumberFormat;
        if (nf.NumberGroupSeparator == "\u202F") nf.NumberGroupSeparator = "\u00A0";
        if (nf.CurrencyGroupSeparator == "\u202F") nf.CurrencyGroupSeparator = "\u00A0";
        if (nf.PercentGroupSeparator == "\u202F") nf.PercentGroupSeparator = "\u00A0";
        // Made read-only so callers cannot change the shared Culture's formats.
        Culture = CultureInfo.ReadOnly(ci);
        CultureInfo.CurrentUICulture = Culture; CultureInfo.CurrentCulture = Culture;
        // The default thread cultures let threads started later, such as thread-pool work, use the
        // chosen culture too.
        CultureInfo.DefaultThreadCurrentCulture = Culture; CultureInfo.DefaultThreadCurrentUICulture = Culture;
    }

    /// <summary>Primary UI font for the active language: Microsoft YaHei UI for Simplified Chinese, which has the CJK glyphs Segoe UI lacks; Segoe UI otherwise.</summary>
    public static string UiFont => Culture.Name == "zh-CN" ? "Microsoft YaHei UI" : "Segoe UI";

    /// <summary>
    /// The key is trimmed because a resource key cannot start with a space. A missing key shows as
    /// "[key]".
    /// </summary>
    public static string Translate(string key) => Rm.GetString(key.TrimStart(), CultureInfo.CurrentUICulture) ?? $"[{key}]";

    /// <summary>Translated display label for a DataField by its English display name; falls back to the English name.</summary>
    public static string Field(string englishLabel) => Rm.GetString("DF_" + new string(englishLabel.Where(char.IsAsciiLetterOrDigit).ToArray()), CultureInfo.CurrentUICulture) ?? englishLabel;
    /// <summary>Translated UI hint/description by its (unique, English) stable key string; falls back to the English literal.</summary>
    public static string Hint(string englishHint) => englishHint.Length == 0 ? englishHint : Rm.GetString("DH_" + new string(englishHint.Where(char.IsAsciiLetterOrDigit).ToArray()), CultureInfo.CurrentUICulture) ?? englishHint;
    /// <summary>
    /// Uses the culture set by SetCulture. A text with more placeholders than args throws
    /// FormatException, and extra args are ignored.
    /// </summary>
    public static string Translate(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, Translate(key), args);

    /// <summary>The callers' short name for <see cref="Translate(string)"/>.</summary>
    public static string T(string key) => Translate(key);
    public static string T(string key, params object[] args) => Translate(key, args);
    /// <summary>A key held by an enum (such as the UI's text keys) is looked up by its member name.</summary>
    public static string T(Enum key, params object[] args) => Translate(key.ToString(), args);
}
