using System.Text;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services;

/// <summary>
/// The divergent-key files a compare spills under its keys file base (one SQL literal per key,
/// a comma and a line break between keys, as <c>KeyLiteralWriter</c> writes them): read back as
/// literals, turned into the IN clause of a repro query, and deleted when no longer needed.
/// </summary>
public static class DivergentKeysFile
{
    /// <summary>The files the compare service writes next to the keys file base.</summary>
    private static readonly string[] Suffixes = [".dest.json", ".source.json", ".mismatch.json"];

    /// <summary>
    /// The key literals of a spilled file, streamed in file order. A comma ends a literal only
    /// outside quotes and right before a line break, so quoted text and row literals stay whole.
    /// </summary>
    public static IEnumerable<string> ReadLiterals(string path)
    {
        using var reader = new StreamReader(path, Encoding.UTF8);
        var literal = new StringBuilder();
        var quoted = false;
        int c;
        while ((c = reader.Read()) >= 0)
        {
            var ch = (char)c;
            if (ch == '\'')
                quoted = !quoted;
            if (!quoted)
            {
                var next = reader.Peek();
                if (ch == ',' && (next == '\r' || next == '\n'))
                {
                    yield return literal.ToString().Trim();
                    literal.Clear();
                    continue;
                }
                if (ch == '\r' || ch == '\n')
                    continue;
            }
            literal.Append(ch);
        }
        if (literal.ToString().Trim() is { Length: > 0 } last)
            yield return last;
    }

    /// <summary>
    /// <c>WHERE key IN (...)</c> over the given literals, <paramref name="perLine"/> keys to a line;
    /// past <paramref name="perList"/> keys another <c>OR key IN (...)</c> list starts (Oracle
    /// accepts at most 1000 items in one list). A composite key (comma-separated columns) is
    /// matched as a row value. Empty text and a count of 0 when there is no key.
    /// </summary>
    public static (string Clause, int Count) InClause(string keyColumn, IEnumerable<string> literals,
        int perList = 1000, int perLine = 10)
    {
        var nl = Environment.NewLine;
        var column = KeyList.IsComposite(keyColumn) ? "(" + KeyList.Join(KeyList.Split(keyColumn)) + ")" : keyColumn;
        var sb = new StringBuilder();
        var count = 0;
        foreach (var literal in literals)
        {
            if (count % perList == 0)
                sb.Append(count == 0 ? "WHERE " : nl + ") OR ").Append(column).Append(" IN (").Append(nl).Append("    ");
            else if (count % perLine == 0)
                sb.Append(',').Append(nl).Append("    ");
            else
                sb.Append(", ");
            sb.Append(literal);
            count++;
        }
        if (count == 0)
            return ("", 0);
        sb.Append(nl).Append(')');
        return (sb.ToString(), count);
    }

    /// <summary>The IN clause over the keys of a spilled file; empty when the file is missing.</summary>
    public static (string Clause, int Count) InClause(string keyColumn, string path, int perList = 1000, int perLine = 10)
        => File.Exists(path) ? InClause(keyColumn, ReadLiterals(path), perList, perLine) : ("", 0);

    /// <summary>Deletes the key files a compare wrote under <paramref name="keysBase"/>; a file still
    /// in use is left behind.</summary>
    public static void DeleteTemp(string? keysBase)
    {
        if (string.IsNullOrEmpty(keysBase))
            return;
        foreach (var suffix in Suffixes)
        {
            try
            {
                if (File.Exists(keysBase + suffix))
                    File.Delete(keysBase + suffix);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
