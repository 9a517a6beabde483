using System.Text;

namespace ApiCompatibility;

/// <summary>
/// Lays a statement out in the query builder's canonical layout, the one <see cref="JoinBuilder"/> inserts into:
/// each top-level clause (SELECT, FROM, each JOIN, WHERE, GROUP BY, HAVING, ORDER BY, LIMIT/OFFSET/FETCH, set
/// operators) starts a line; the SELECT list has one item per line, continued under the first item; top-level
/// AND/OR of WHERE and HAVING start indented lines. Keywords are upper-cased; names, literals, comments and
/// everything inside parentheses keep their text, with runs of white space made single spaces.
/// </summary>
internal static class SqlPrettyPrinter
{
    private const string Nl = "\r\n";
    private const string SelectIndent = "       ";
    private const string ClauseIndent = "  ";

    private static readonly HashSet<string> JoinWords = new(StringComparer.Ordinal) { "NATURAL", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER" };
    private static readonly HashSet<string> ClauseWords = new(StringComparer.Ordinal)
    {
        "SELECT", "FROM", "WHERE", "HAVING", "LIMIT", "OFFSET", "FETCH", "WINDOW", "QUALIFY", "RETURNING", "FOR",
        "UNION", "INTERSECT", "EXCEPT", "VALUES", "SET", "INSERT", "UPDATE", "DELETE",
    };
    private static readonly HashSet<string> ExtraKeywords = new(StringComparer.Ordinal) { "ASC", "DESC", "WITH" };

    /// <summary>Formats the statement, keeping a parameter header (<c>-- :name type = value</c> lines) as it is.</summary>
    public static string Format(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return sql;
        var body = SqlIdentifiers.SplitQueryHeader(sql, out var header);
        return header + FormatBody(body);
    }

    /// <summary>Formats a statement that has no parameter header.</summary>
    public static string FormatBody(string sql)
    {
        var s = new SqlSignature(sql ?? string.Empty, true);
        var n = s.Significant.Count;
        if (n == 0)
            return (sql ?? string.Empty).Trim();

        var sb = new StringBuilder(sql!.Length + 64);
        string? clause = null;
        var caseDepth = 0;
        var betweenPending = false;
        // After a line comment the next token must start a line; after a comma of the SELECT list or a
        // statement's semicolon the next token other than a comment starts a line with this indent.
        var mustBreak = false;
        string? softBreak = null;
        var blankLine = false;

        for (var i = 0; i < n; i++)
        {
            var token = s.Significant[i];
            var text = s.TextAt(i);
            var word = s.UpperWordAt(i);
            var top = s.Depth[i] == 0;
            var isComment = token.Kind is TokenKind.LineComment or TokenKind.BlockComment;
            string? lineStart = null;

            if (top && word is not null)
            {
                if (word == "CASE") caseDepth++;
                else if (word == "END" && caseDepth > 0) caseDepth--;

                if (StartsClause(s, i, word))
                {
                    lineStart = string.Empty;
                    clause = JoinWords.Contains(word) ? "JOIN" : word;
                    betweenPending = false;
                    caseDepth = 0;
                }
                else if (word == "BETWEEN")
                {
                    betweenPending = true;
                }
                else if (word is "AND" or "OR" && clause is "WHERE" or "HAVING" && caseDepth == 0)
                {
                    if (word == "AND" && betweenPending)
                        betweenPending = false;
                    else
                        lineStart = word == "AND" ? ClauseIndent : " " + ClauseIndent;
                }
            }

            if (lineStart is null && softBreak is not null && !isComment)
                lineStart = softBreak;
            if (lineStart is null && mustBreak)
                lineStart = clause == "SELECT" ? SelectIndent : clause is null ? string.Empty : ClauseIndent;

            if (lineStart is not null && sb.Length > 0)
            {
                NewLine(sb, blankLine && !isComment);
                sb.Append(lineStart);
            }
            else if (sb.Length > 0)
            {
                if (token.Kind == TokenKind.Punct && text is "," or ";")
                { }
                else if (s.IsPunctChar(i - 1, ',') || isComment || s.WsBefore[i])
                    sb.Append(' ');
            }

            mustBreak = false;
            if (!isComment)
            {
                softBreak = null;
                blankLine = false;
            }

            sb.Append(word is not null && (SqlIdentifiers.Keywords.Contains(word) || ExtraKeywords.Contains(word)) ? word : text);

            if (token.Kind == TokenKind.LineComment)
            {
                mustBreak = true;
            }
            else if (top && s.IsPunctChar(i, ',') && clause == "SELECT")
            {
                softBreak = SelectIndent;
            }
            else if (top && s.IsPunctChar(i, ';'))
            {
                clause = null;
                caseDepth = 0;
                betweenPending = false;
                softBreak = string.Empty;
                blankLine = true;
            }
        }

        return TrimEnd(sb);
    }

    /// <summary>True when the word at <paramref name="i"/> (a top-level keyword) begins a clause of its own line.</summary>
    private static bool StartsClause(SqlSignature s, int i, string word)
    {
        if (word == "ORDER" || word == "GROUP")
            return i + 1 < s.Significant.Count && s.IsKeywordAt(i + 1, "BY");
        if (word == "JOIN" || JoinWords.Contains(word))
        {
            // The first word of a join phrase: [NATURAL] [INNER | LEFT | RIGHT | FULL | CROSS] [OUTER] JOIN, or CROSS/OUTER APPLY.
            if (i > 0 && s.UpperWordAt(i - 1) is { } previous && JoinWords.Contains(previous))
                return false;
            var k = i;
            while (k < s.Significant.Count && s.UpperWordAt(k) is { } w && JoinWords.Contains(w))
                k++;
            return k < s.Significant.Count && (s.IsKeywordAt(k, "JOIN") || (k > i && s.IsKeywordAt(k, "APPLY")));
        }
        if (!ClauseWords.Contains(word))
            return false;
        if (i == 0)
            return true;
        // IS [NOT] DISTINCT FROM is a comparison; DELETE FROM and FOR UPDATE stay on one line.
        var before = s.UpperWordAt(i - 1);
        if (word == "FROM" && before is "DISTINCT" or "DELETE")
            return false;
        if (word == "UPDATE" && before == "FOR")
            return false;
        return true;
    }

    private static bool AtLineStart(StringBuilder sb) => sb.Length == 0 || sb[sb.Length - 1] == '\n';

    private static void NewLine(StringBuilder sb, bool blankLine)
    {
        while (sb.Length > 0 && sb[sb.Length - 1] == ' ')
            sb.Length--;
        if (!AtLineStart(sb))
            sb.Append(Nl);
        if (blankLine)
            sb.Append(Nl);
    }

    private static string TrimEnd(StringBuilder sb)
    {
        while (sb.Length > 0 && char.IsWhiteSpace(sb[sb.Length - 1]))
            sb.Length--;
        return sb.ToString();
    }
}
