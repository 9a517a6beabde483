using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App.Buttons;

namespace DorvaRo.UI.Controls;

/// <summary>
/// Regex-driven syntax coloring for <see cref="RichTextBox"/>-based code panes. There is no AST here —
/// the tokenizers are a deliberately mediocre approximation tuned for the handful of languages the UI
/// actually displays — but they cover the cases that matter: token boundaries, string/comment
/// awareness, XML/HL7 markup, and JSON structure marks. The dark colours are the VS Code dark+ defaults.
/// <para/>
/// <see cref="Apply"/> paints unconditionally — it SelectAlls and stamps every character's colour —
/// so callers that repaint on every UI update must gate their call site, not this method, behind a
/// content-changed guard; otherwise they pay an O(document) pass on every tick regardless of whether
/// anything actually changed.
/// </summary>
public static partial class CodeHighlighter
{
  private const int WmSetRedraw = 0x000B;

  public sealed record Palette(
    Color Fg,
    Color Comment,
    Color String,
    Color Number,
    Color Keyword,
    Color Type,
    Color? Param = null);

  // ── Palettes ─────────────────────────────────────────────────────────────────────────────────────
  public static readonly Palette Dark = new(
    Fg: Color.Gainsboro,
    Comment: Color.FromArgb(0x6a, 0x99, 0x55),
    String: Color.FromArgb(0xce, 0x91, 0x78),
    Number: Color.FromArgb(0xb5, 0xce, 0xa8),
    Keyword: Color.FromArgb(0x56, 0x9c, 0xd6),
    Type: Color.FromArgb(0x4e, 0xc9, 0xb0));
  public static readonly Palette Light = new(
    Fg: Color.FromArgb(0x1e, 0x1e, 0x1e),
    Comment: Color.FromArgb(0x5e, 0x7a, 0x5e),
    String: Color.FromArgb(0xa3, 0x3a, 0x28),
    Number: Color.FromArgb(0x18, 0x6e, 0x34),
    Keyword: Color.FromArgb(0x00, 0x33, 0x99),
    Type: Color.FromArgb(0x00, 0x70, 0x82),
    Param: Color.FromArgb(0xa0, 0x20, 0xa0));

  // Colour for U+FFFD replacement characters in markup panes.
  private static readonly Color Lost = Color.FromArgb(0xf4, 0x6c, 0x6c);

  // Mono takes longer for each colour change the longer its line is (seconds on a line of a few KB, minutes for a
  // pass over it): there the colours of a pass are gathered per character here, and the box takes them in one RTF.
  [ThreadStatic] private static Color[]? _monoColours;

  public static void Apply(RichTextBox box, CodeLang lang, Palette? palette = null)
  {
    var pal = palette ?? Dark;
    var text = box.Text;
    if (text.Length == 0 || !box.IsHandleCreated)
      return;

    // Repainting re-stamps a colour on every match and every SelectAll — without this the box
    // visibly flashes on each reapply.
    SendMessage(box.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
    if (UiBuilders.IsMono) _monoColours = Enumerable.Repeat(pal.Fg, text.Length).ToArray();
    try
    {
      // Clear any prior colouring; RichTextBox colours persist across appends otherwise.
      if (_monoColours is null)
      {
        box.SelectAll();
        box.SelectionColor = pal.Fg;
      }

      if (lang is CodeLang.Json or CodeLang.Xml or CodeLang.Hl7)
      {
        switch (lang)
        {
          case CodeLang.Json:
            ApplyJsonStructural(box, text, 0, text.Length, pal);
            break;
          case CodeLang.Xml:
            Paint(box, XmlTokens(), text, pal);
            break;
          case CodeLang.Hl7:
            Paint(box, Hl7Tokens(), text, pal);
            break;
        }
        // Reset caret to top so post-paint scroll lands at the document start, not the last coloured token.
        box.Select(0, 0);
        return;
      }

      var regex = lang == CodeLang.Shell ? ShellTok() : Tokens();
      foreach (Match m in regex.Matches(text))
      {
        // Shell tokenizer lumps a quoted JSON object — `'{"Country":"USA"}'` — into a single `str` run, so
        // JSON tokens and string tokens have to be disentangled before painting. Recurse for object/array
        // strings so they get JSON-specific highlighting (nested keys, numbers, booleans, nulls); otherwise
        // the whole quoted span stays one plain-string colour.
        // Single-line strings/identifiers only — heredocs and multi-line literals would need a stateful pass.
        if (lang == CodeLang.Shell && m.Groups["str"].Success && m.Length > 2
          && (m.Value[1] == '{' || m.Value[1] == '['))
        {
          ApplyJsonStructural(box, text, m.Index + 1, m.Length - 2, pal);
          continue;
        }
        Color? color = null;
        if (m.Groups["comment"].Success) color = pal.Comment;
        else if (m.Groups["str"].Success) color = pal.String;
        else if (m.Groups["num"].Success) color = pal.Number;
        else if (m.Groups["ident"].Success) color = pal.Type;
        else if (m.Groups["param"].Success) color = lang == CodeLang.Sql ? pal.Param : null;
        else if (m.Groups["word"].Success) color = PickWordColor(m.Value, lang, pal);
        if (color is { } c)
        {
          Colour(box, m.Index, m.Length, c);
        }
      }
      box.Select(0, 0);
    }
    finally
    {
      if (_monoColours is { } colours)
      {
        _monoColours = null;
        box.Rtf = ToRtf(text, colours);
        box.Select(0, 0);
      }
      SendMessage(box.Handle, WmSetRedraw, (IntPtr)1, IntPtr.Zero);
      box.Invalidate();
    }
  }

  private static Color? PickWordColor(string word, CodeLang lang, Palette pal)
  {
    switch (lang)
    {
      case CodeLang.Sql: return SqlKeywords.Contains(word) ? pal.Keyword : null;
      case CodeLang.CSharp:
        if (CsKeywords.Contains(word)) return pal.Keyword;
        if (CsTypes.Contains(word)) return pal.Type;
        return null;
      case CodeLang.Rust: return RustKeywords.Contains(word) ? pal.Keyword : null;
      case CodeLang.Go: return GoKeywords.Contains(word) ? pal.Keyword : null;
      case CodeLang.Php: return PhpKeywords.Contains(word) ? pal.Keyword : null;
      case CodeLang.ObjectScript: return ObjectScriptKeywords.Contains(word) ? pal.Keyword : null;
      case CodeLang.JavaScript:
      case CodeLang.Html: return JsKeywords.Contains(word) ? pal.Keyword : null;
      // The shell tokenizer's only word is the `curl` command itself, which reads as a keyword.
      case CodeLang.Shell: return pal.Keyword;
      default: return null;
    }
  }

  private static void ApplyJsonStructural(RichTextBox box, string text, int start, int length, Palette pal)
  {
    var regex = Tokens();
    var end = start + length;
    foreach (Match m in regex.Matches(text[start..end]))
    {
      // Match.Index is relative to the slice, so shift it back onto the whole document.
      var absIdx = start + m.Index;
      Color? color;
      if (m.Groups["str"].Success)
      {
        var after = text.AsSpan(absIdx + m.Length).TrimStart();
        color = after.StartsWith(":") ? pal.Type : pal.String;
      }
      else if (m.Groups["num"].Success) color = pal.Number;
      else if (m.Groups["word"].Success && m.Value is "true" or "false" or "null") color = pal.Keyword;
      else color = null;
      if (color is { } c)
      {
        Colour(box, absIdx, m.Length, c);
      }
    }
  }

  private static void Paint(RichTextBox box, Regex regex, string text, Palette pal)
  {
    foreach (Match m in regex.Matches(text))
    {
      var c = m.Groups["comment"].Success ? pal.Comment
        : m.Groups["tag"].Success ? pal.Keyword
        : m.Groups["sep"].Success ? pal.Type
        : m.Groups["str"].Success ? pal.String
        : m.Groups["attr"].Success ? pal.Comment
        : m.Groups["lost"].Success ? Lost
        : pal.Fg;
      Colour(box, m.Index, m.Length, c);
    }
  }

  private static void Colour(RichTextBox box, int start, int length, Color color)
  {
    if (_monoColours is { } colours)
    {
      for (var i = start; i < start + length && i < colours.Length; i++) colours[i] = color;
      return;
    }
    box.Select(start, length);
    box.SelectionColor = color;
  }

  /// <summary>The text as RTF, each character in its colour.</summary>
  private static string ToRtf(string text, Color[] colours)
  {
    var table = colours.Distinct().ToList();
    var rtf = new StringBuilder(@"{\rtf1\ansi{\colortbl;");
    foreach (var c in table) rtf.Append(@"\red").Append(c.R).Append(@"\green").Append(c.G).Append(@"\blue").Append(c.B).Append(';');
    rtf.Append('}');
    for (var i = 0; i < text.Length; i++)
    {
      if (i == 0 || colours[i] != colours[i - 1]) rtf.Append(@"\cf").Append(table.IndexOf(colours[i]) + 1).Append(' ');
      var ch = text[i];
      if (ch is '\\' or '{' or '}') rtf.Append('\\').Append(ch);
      else if (ch == '\n') rtf.Append(@"\par ");
      else if (ch == '\t') rtf.Append(@"\tab ");
      else if (ch > 127) rtf.Append(@"\u").Append((short)ch).Append('?');
      else if (ch != '\r') rtf.Append(ch);
    }
    return rtf.Append('}').ToString();
  }

  // ── keyword + literal sets ──────────────────────────────────────────────────────

  private static readonly HashSet<string> SqlKeywords = new(StringComparer.OrdinalIgnoreCase)
  {
    "select", "from", "where", "join", "left", "right", "inner", "outer", "cross", "on",
    "group", "by", "order", "having", "limit", "offset", "union", "all", "as", "into", "values",
    "insert", "update", "delete", "set", "create", "alter", "drop", "table", "view", "index",
    "and", "or", "not", "is", "null", "in", "like", "between", "exists", "case", "when", "then",
    "else", "end", "distinct", "desc", "asc", "top", "with", "primary", "key", "foreign", "references",
    "integer", "int", "varchar", "char", "date", "time", "datetime", "decimal", "numeric",
    "count", "sum", "avg", "min", "max", "abs", "round", "floor", "ceiling", "coalesce", "nvl",
  };

  private static readonly HashSet<string> CsKeywords = new(StringComparer.Ordinal)
  {
    "using", "namespace", "class", "record", "struct", "interface", "enum", "delegate", "event", "var",
    "public", "private", "protected", "internal", "static", "readonly", "const", "new", "override",
    "virtual", "abstract", "sealed", "partial", "async", "await", "return", "if", "else", "for",
    "foreach", "while", "do", "switch", "case", "default", "break", "continue", "throw", "try",
    "catch", "finally", "true", "false", "null", "this", "base", "out", "ref", "in", "is", "as",
    "typeof", "nameof", "set", "get", "init", "with", "lock", "yield", "goto",
  };

  private static readonly HashSet<string> CsTypes = new(StringComparer.Ordinal)
  {
    "string", "int", "long", "short", "byte", "bool", "double", "float", "decimal", "char", "void",
    "object", "dynamic",
  };

  private static readonly HashSet<string> JsKeywords = new(StringComparer.Ordinal)
  {
    "function", "var", "let", "const", "async", "await", "return", "if", "else", "for", "while",
    "do", "switch", "case", "default", "break", "continue", "throw", "try", "catch", "finally",
    "import", "export", "from", "class", "extends", "new", "this", "true", "false", "null", "undefined",
    "of", "in", "yield", "static", "void", "typeof", "instanceof", "delete", "super",
  };

  private static readonly HashSet<string> GoKeywords = new(StringComparer.Ordinal)
  {
    "break", "case", "chan", "const", "continue", "default", "defer", "else", "fallthrough", "for",
    "func", "go", "goto", "if", "import", "interface", "map", "package", "range", "return", "select",
    "struct", "switch", "type", "var", "true", "false", "nil", "string", "int", "int64", "bool",
    "byte", "float64", "error", "rune", "any",
  };

  private static readonly HashSet<string> RustKeywords = new(StringComparer.Ordinal)
  {
    "as", "async", "await", "break", "const", "continue", "crate", "dyn", "else", "enum", "extern",
    "false", "fn", "for", "if", "impl", "in", "let", "loop", "match", "mod", "move", "mut", "pub",
    "ref", "return", "self", "Self", "static", "struct", "super", "trait", "true", "type", "unsafe",
    "use", "where", "while", "i32", "i64", "u8", "u32", "u64", "usize", "f64", "bool", "str",
    "String", "Vec", "Option", "Some", "None",
  };

  // ObjectScript — InterSystems' dialect has object-style declaration verbs (`Class pkg.Name Extends X ...`)
  // and `$$$`/`##class()` macro calls. Surface the declaration verbs as keywords so class definitions and
  // queries read like the SQL editor's structural colouring rather than a grey blob.
  private static readonly HashSet<string> ObjectScriptKeywords = new(StringComparer.OrdinalIgnoreCase)
  {
    "Class", "Method", "ClassMethod", "Property", "Parameter", "Query", "Storage", "Index", "Trigger",
    "Projection", "ClassType", "As", "Extends", "Include", "Import", "Name", "Inheritance", "DependsOn",
    "SQLTableName", "Format", "SystemDefault", "Unique", "Primary", "Super",
  };

  private static readonly HashSet<string> PhpKeywords = new(StringComparer.OrdinalIgnoreCase)
  {
    "abstract", "and", "array", "as", "break", "case", "catch", "class", "clone", "const", "continue",
    "declare", "default", "do", "echo", "else", "elseif", "empty", "extends", "final", "finally",
    "fn", "for", "foreach", "function", "global", "if", "implements", "include", "instanceof",
    "interface", "isset", "match", "namespace", "new", "null", "or", "private", "protected",
    "public", "readonly", "require", "return", "static", "switch", "throw", "trait", "true",
    "false", "try", "unset", "use", "while",
  };
}
