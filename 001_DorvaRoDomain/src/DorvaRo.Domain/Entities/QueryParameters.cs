using System.Text;
using System.Text.RegularExpressions;
using DorvaRo.Localization;

namespace DorvaRo.Domain.Entities;

/// <summary>
/// Reads and writes the named-parameter header at the top of a <c>.sql</c> file, and rewrites
/// the SQL to the driver's placeholders.
/// </summary>
/// <remarks>
/// The header is <c>-- :name type = value</c> lines at the very top of the file. The binding
/// style, positional or named, is chosen by the caller; the header is the source of the values.
/// </remarks>
public static partial class QueryParameters
{
    /// <summary>
    /// The prefix every bound name wears.
    /// </summary>
    /// <remarks>
    /// Prefixed, the bound name cannot collide with anything the SQL names itself.
    /// </remarks>
    public const string BoundPrefix = "dbsq_";

    private static readonly Regex HeaderLineRegex = new(@"^\s*--\s*:(?<name>[A-Za-z_][A-Za-z0-9_]*)\s+(?<type>[A-Za-z]+)\s*=\s?(?<value>.*?)\s*$");
    private static Regex HeaderLine() => HeaderLineRegex;

    private static readonly Regex WordsRegex = new("[A-Za-z_][A-Za-z0-9_]*");
    private static Regex Words() => WordsRegex;

    /// <summary>
    /// The distinct parameter names the SQL references, in first-appearance order.
    /// </summary>
    /// <remarks>
    /// Names, not <see cref="QueryParameter"/>s: a reference carries no type — the header does.
    /// </remarks>
    public static IReadOnlyList<string> FindNames(string sql)
    {
        var names = new List<string>();
        foreach (var hit in Scan(Body(sql)))
        {
            var name = hit.name;
            if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                names.Add(name);
        }

        return names;
    }

    /// <summary>
    /// The parameters the header declares, in order, with their values.
    /// </summary>
    public static IReadOnlyList<QueryParameter> ReadHeader(string sql)
    {
        var parameters = new List<QueryParameter>();
        foreach (var line in Header(sql))
        {
            var match = HeaderLine().Match(line);
            var type = QueryParameter.ParseType(match.Groups["type"].Value).GetValueOrDefault();
            var value = match.Groups["value"].Value;
            parameters.Add(new QueryParameter(match.Groups["name"].Value, type, value.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : value));
        }

        return parameters;
    }

    /// <summary>The SQL without its header and the blank lines that follow it.</summary>
    public static string Body(string sql)
    {
        var lines = sql.Split('\n');
        var count = Header(sql).Count;
        int start = 0;
        for (int viable = 0; start < lines.Length && viable < count; start++)
        {
            if (lines[start].Trim().Length > 0)
                viable++;
        }

        return string.Join('\n', lines.Skip(start)).TrimStart('\r', '\n');
    }

    /// <summary>Writes <paramref name="parameters"/> as the header, above <paramref name="sql"/>.</summary>
    public static string WriteHeader(string sql, IEnumerable<QueryParameter> parameters)
    {
        var builder = new StringBuilder();
        foreach (var parameter in parameters)
        {
            if (parameter.Value?.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new FormatException(L.T("query.param.invalid", parameter.Name, QueryParameter.TypeName(parameter.Type), parameter.Value));
            _ = builder.Append("-- :").Append(parameter.Name).Append(' ').Append(QueryParameter.TypeName(parameter.Type)).Append(" = ").Append(parameter.Value ?? "NULL").Append(Environment.NewLine);
        }

        _ = builder.Append(Body(sql));
        return builder.ToString();
    }

    /// <summary>
    /// The SQL with header lines added or replaced by name, in declaration order.
    /// </summary>
    /// <remarks>
    /// Names come from <see cref="FindNames"/>. A supplied name the header already declares keeps its
    /// position and takes the supplied value; a new one is appended as text.
    /// </remarks>
    public static string WithValues(string sql, IReadOnlyDictionary<string, string> values)
    {
        if (values is null || values.Count <= 0)
            return sql;
        var list = ReadHeader(sql).ToList();
        foreach (var (name, value) in values)
        {
            int index = list.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                list[index] = list[index] with { Value = value };
            else
                list.Add(new QueryParameter(name, QueryParamType.Text, value));
        }

        return WriteHeader(sql, list);
    }

    /// <summary>
    /// Rewrites <c>:name</c> to the driver's placeholder and returns the bound values.
    /// </summary>
    /// <remarks>
    /// Strings, comments, and the cast <c>::</c> are left alone. A reference the header does not
    /// declare is left as written.
    /// </remarks>
    public static (string Sql, IReadOnlyList<(string Name, object? Value)> Bind) Prepare(string sql, string prefix, bool positional)
    {
        var body = Body(sql);
        var hits = Scan(body);
        if (hits.Count == 0)
            return (Sql: body, Bind: Array.Empty<(string, object?)>());
        var declared = ReadHeader(sql);
        var builder = new StringBuilder(body.Length + hits.Count * 8);
        var bind = new List<(string Name, object? Value)>();
        int copied = 0;
        foreach (var (offset, length, name) in hits)
        {
            var parameter = declared.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (parameter is not null)
            {
                var bound = positional ? prefix : prefix + "_" + parameter.Name;
                _ = builder.Append(body, copied, offset - copied).Append(bound);
                copied = offset + length;
                if (positional || !bind.Exists(b => b.Name == bound))
                    bind.Add((bound, parameter.ToValue()));
            }
        }

        _ = builder.Append(body, copied, body.Length - copied);
        return (Sql: builder.ToString(), Bind: bind);
    }

    /// <summary>True when the body is a single <c>SELECT</c> (or CTE) with no data-modifying keyword.</summary>
    public static bool IsReadOnlySelect(string sql)
    {
        string text = Mask(Body(sql)).Trim().TrimEnd(';').Trim();
        if (text.Contains(';'))
            return false;
        var words = Words().Matches(text).Cast<Match>().Select(m => m.Value.ToUpperInvariant()).ToList();
        if (words.Count == 0 || (words[0] != "SELECT" && words[0] != "WITH"))
            return false;
        return !words.Any(w => w is "INSERT" or "UPDATE" or "DELETE" or "MERGE" or "CREATE" or "DROP" or "TRUNCATE" or "ALTER" or "GRANT" or "REVOKE" or "CALL" or "EXEC" or "INTO" or "EXECUTE");
    }

    /// <summary>The header the file opens with, or empty when it has none.</summary>
    private static List<string> Header(string body)
    {
        var list = new List<string>();
        foreach (var line in body.Split('\n'))
        {
            if (line.Trim().Length == 0)
            {
                if (list.Count != 0)
                    break;
                continue;
            }

            if (!HeaderLine().IsMatch(line))
                break;
            list.Add(line);
        }

        return list;
    }

    private static string Mask(string s)
    {
        char[] chars = s.ToCharArray();
        Walk(s, (start, end) =>
        {
            for (int i = start; i < end; i++)
            {
                if (chars[i] is not '\n')
                    chars[i] = ' ';
            }
        }, null);
        return new string(chars);
    }

    private static List<(int offset, int length, string name)> Scan(string sql)
    {
        var found = new List<(int offset, int length, string name)>();
        Walk(sql, null, (o, l) =>
        {
            found.Add((o, l, sql.Substring(o + 1, l - 1)));
        });
        return found;
    }

    private static void Walk(string s, Action<int, int>? mask, Action<int, int>? hit)
    {
        var i = 0;
        while (i < s.Length)
        {
            var c = s[i];
            var next = (i + 1 < s.Length) ? s[i + 1] : '\0';
            int end;
            if (c is '\'' or '"' or '`')
            {
                end = i + 1;
                while (end < s.Length && (s[end] != c || (end + 1 < s.Length && s[end + 1] == c)))
                {
                    end += s[end] == c ? 2 : 1;
                }
                end = Math.Min(end + 1, s.Length);
            }
            else if (c == '-' && next == '-')
            {
                end = s.IndexOf('\n', i);
                if (end < 0)
                    end = s.Length;
            }
            else if (c == '/' && next == '*')
            {
                end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                end = (end < 0) ? s.Length : (end + 2);
            }
            else
            {
                if (c == ':' && next == ':')
                {
                    i += 2;
                    continue;
                }

                var isReference = c == ':' && (char.IsLetter(next) || next == '_')
                    && (i == 0 || !(char.IsLetterOrDigit(s[i - 1]) || s[i - 1] is ':' or '_'));
                if (isReference)
                {
                    end = i + 1;
                    while (end < s.Length && (char.IsLetterOrDigit(s[end]) || s[end] == '_'))
                        end++;
                    hit?.Invoke(i, end - i);
                    i = end;
                    continue;
                }

                i++;
                continue;
            }

            mask?.Invoke(i, end);
            i = end;
        }
    }
}
