/*
 * Fills brace templates from a dictionary of named values. Placeholders lazily yields each trimmed
 * name, and HasPlaceholder asks for just the first. Resolve copies literal text and replaces each
 * slot. The two scans differ on malformed text: Placeholders stops silently, while Resolve throws
 * FormatException. Nothing is shared between calls.
 */
using System.Text;

namespace DorvaRo.Domain.Entities;

/// <summary>Named-value placeholders over text templates. <c>{name}</c> substitutes the named value; <c>{{</c> and
/// <c>}}</c> are literal braces. Escaping is applied as each value is emitted, never stored.</summary>
public static class IntegrationTemplate
{
    public static bool HasPlaceholder(string template) => template is not null && Placeholders(template).Any();

    public static IEnumerable<string> Placeholders(string template)
    {
        for (int index = 0; index < template.Length; index++)
        {
            if (template[index] != '{') continue;
            // A doubled brace is literal, so both characters are skipped; in "{{a}" nothing is
            // yielded.
            if (index + 1 < template.Length && template[index + 1] == '{') { index++; continue; }
            int close = template.IndexOf('}', index);
            // An opening brace with no closing one ends the scan quietly.
            if (close < 0) yield break;
            yield return template[(index + 1)..close].Trim();
            // Jump to the closing brace; the loop increment resumes just after it.
            index = close;
        }
    }

    /// <summary><paramref name="escape"/> transforms each substituted value; the literal template text is never
    /// escaped.</summary>
    public static string Resolve(string template, IReadOnlyDictionary<string, string> values, Func<string, string>? escape = null)
    {
        // Text without braces comes back unchanged, with no lookups.
        if (template.IndexOf('{') < 0 && template.IndexOf('}') < 0) return template;
        StringBuilder built = new(template.Length + 16);
        for (int i = 0; i < template.Length; i++)
        {
            char current = template[i];
            if (current == '{' && i + 1 < template.Length && template[i + 1] == '{') { built.Append('{'); i++; continue; }
            // A lone closing brace falls through to the next check and is copied as text.
            if (current == '}' && i + 1 < template.Length && template[i + 1] == '}') { built.Append('}'); i++; continue; }
            if (current != '{') { built.Append(current); continue; }

            int close = template.IndexOf('}', i);
            if (close < 0) throw new FormatException("Unclosed '{' in template [" + template + "]");
            string name = template[(i + 1)..close].Trim();
            // Name matching follows the dictionary's own comparer.
            if (!values.TryGetValue(name, out string? value)) throw new FormatException("Template names unknown field [" + name + "]");
            if (value is null) throw new FormatException("Template field [" + name + "] has no value for this record");
            built.Append(escape is null ? value : escape(value));
            i = close;
        }
        return built.ToString();
    }
}
