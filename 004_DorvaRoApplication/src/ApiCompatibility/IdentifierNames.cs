/*
 * Turns any name into a usable C# identifier by replacing every character other than a letter,
 * digit or underscore with an underscore, then adding a leading underscore if the result is still
 * rejected.
 */
using System.Text;

namespace ApiCompatibility;

/// <summary>
/// Rende un nome di colonna o di oggetto un identificatore C# valido.
/// </summary>
internal static class IdentifierNames
{
    private static readonly Microsoft.CSharp.CSharpCodeProvider CSharp = new();

    public static string Sanitize(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "_";
        }

        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
        {
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
        }

        var result = sb.ToString();
        // The prefix handles a leading digit ("1col" becomes "_1col") and reserved keywords
        // ("class" becomes "_class"), since IsValidIdentifier rejects keywords.
        if ((!char.IsLetter(result[0]) && result[0] != '_') || !CSharp.IsValidIdentifier(result))
        {
            return "_" + result;
        }
        return result;
    }
}
