/*
 * Holds the Win32 SendMessage import and the tokenizer regexes that the painting passes match
 * against; each regex is built once in a static field and returned by an accessor, and its named
 * groups decide the colour.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DorvaRo.UI.Controls;

public static partial class CodeHighlighter
{
  [DllImport("user32.dll", CharSet = CharSet.Auto)]
  private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

  /// <summary>
  /// Comments and strings come first in the alternation, so words inside them never match as
  /// keywords; `--` counts only at line start or after whitespace.
  /// </summary>
  private static readonly Regex TokensRegex = new("(?<comment>(?:^|(?<=\\s))--[^\\r\\n]*|//[^\\r\\n]*|/\\*.*?\\*/)"
    + "|(?<str>'(?:[^']|'')*'|\"(?:[^\"\\\\]|\\\\.)*\")"
    + "|(?<num>\\b\\d+(?:\\.\\d+)?\\b)"
    + "|(?<param>(?<![:\\w]):[A-Za-z_][A-Za-z0-9_]*)"
    + "|(?<word>[A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Multiline | RegexOptions.Singleline);
  private static Regex Tokens() => TokensRegex;
  private static readonly Regex ShellTokRegex = new("(?<str>'[^']*'|\"(?:[^\"\\\\]|\\\\.)*\")"
    + "|(?<opt>(?<=^|\\s)--?[A-Za-z][\\w-]*)"
    + "|(?<word>\\bcurl(?:\\.exe)?\\b)", RegexOptions.Multiline);
  private static Regex ShellTok() => ShellTokRegex;
  private static readonly Regex XmlTokensRegex = new("(?<comment><!--.*?-->|<\\?.*?\\?>)"
    + "|(?<tag></?[\\w:.-]+|/?>)"
    + "|(?<attr>[\\w:.-]+(?==))"
    + "|(?<str>\"[^\"]*\"|'[^']*')"
    + "|(?<lost>\uFFFD)", RegexOptions.Singleline);
  private static Regex XmlTokens() => XmlTokensRegex;
  /// <summary>
  /// Multiline anchors the three-character tag to each line start, so in `MSH|^~` MSH is a tag and
  /// each delimiter a sep.
  /// </summary>
  private static readonly Regex Hl7TokensRegex = new("(?<tag>^[A-Z][A-Z0-9]{2})"
    + "|(?<sep>[|^~\\\\&])"
    + "|(?<lost>\uFFFD)", RegexOptions.Multiline);
  private static Regex Hl7Tokens() => Hl7TokensRegex;
}
