using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DorvaRo.UI.Controls;

public static partial class CodeHighlighter
{
  [DllImport("user32.dll", CharSet = CharSet.Auto)]
  private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

  [GeneratedRegex("(?<comment>(?:^|(?<=\\s))--[^\\r\\n]*|//[^\\r\\n]*|/\\*.*?\\*/)"
    + "|(?<str>'(?:[^']|'')*'|\"(?:[^\"\\\\]|\\\\.)*\")"
    + "|(?<num>\\b\\d+(?:\\.\\d+)?\\b)"
    + "|(?<param>(?<![:\\w]):[A-Za-z_][A-Za-z0-9_]*)"
    + "|(?<word>[A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Multiline | RegexOptions.Singleline)]
  private static partial Regex Tokens();
  [GeneratedRegex("(?<str>'[^']*'|\"(?:[^\"\\\\]|\\\\.)*\")"
    + "|(?<opt>(?<=^|\\s)--?[A-Za-z][\\w-]*)"
    + "|(?<word>\\bcurl(?:\\.exe)?\\b)", RegexOptions.Multiline)]
  private static partial Regex ShellTok();
  [GeneratedRegex("(?<comment><!--.*?-->|<\\?.*?\\?>)"
    + "|(?<tag></?[\\w:.-]+|/?>)"
    + "|(?<attr>[\\w:.-]+(?==))"
    + "|(?<str>\"[^\"]*\"|'[^']*')"
    + "|(?<lost>\uFFFD)", RegexOptions.Singleline)]
  private static partial Regex XmlTokens();
  [GeneratedRegex("(?<tag>^[A-Z][A-Z0-9]{2})"
    + "|(?<sep>[|^~\\\\&])"
    + "|(?<lost>\uFFFD)", RegexOptions.Multiline)]
  private static partial Regex Hl7Tokens();
}
