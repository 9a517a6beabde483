/*
 * Splits SQL text into a contiguous list of tokens: whitespace runs, line and block comments,
 * quoted strings and identifiers, bracketed identifiers, casts, named parameters, words and single
 * punctuation characters. SqlSignature consumes that list. It drops whitespace while remembering
 * whether any preceded each kept token, optionally drops comments, and records parenthesis depth
 * per token. Name helpers strip quoting from possibly dotted identifiers and compare them ignoring
 * case.
 */
using DorvaRo.Domain.Entities;
using Resources;

namespace ApiCompatibility;

internal static class SqlIdentifiers
{
    public static List<SqlToken> Tokenize(string text)
    {
        // Each branch sets end past the current token and the loop resumes there; every branch
        // advances at least one character, so the tokens abut and cover the whole text.
        int end;
        var tokens = new List<SqlToken>();
        for (int start = 0; start < text.Length; start = end)
        {
            char c = text[start];
            char next = start + 1 < text.Length ? text[start + 1] : '\0';
            char prev = start > 0 ? text[start - 1] : ' ';
            TokenKind kind;
            bool closed = true;
            if (char.IsWhiteSpace(c))
            {
                for (end = start + 1; end < text.Length && char.IsWhiteSpace(text[end]); end++)
                {
                }
                kind = TokenKind.Ws;
            }
            else if (c == '-' && next == '-')
            {
                // The comment stops before the newline, and before a preceding carriage return, so
                // for "-- x\r\n" the token is "-- x" and "\r\n" becomes the next whitespace token.
                if ((end = text.IndexOf('\n', start)) < 0)
                {
                    end = text.Length;
                }
                else if (end > start && text[end - 1] == '\r')
                {
                    end--;
                }
                kind = TokenKind.LineComment;
            }
            else if (c == '/' && next == '*')
            {
                // The search starts past the two-character opener; without a terminator the
                // comment runs to the end of text and is marked unclosed.
                end = text.IndexOf(LocalizedStrings.Fb(), start + 2, StringComparison.Ordinal);
                closed = end >= 0;
                end = (closed) ? (end + 2) : text.Length;
                kind = TokenKind.BlockComment;
            }
            else if (c is '"' or '\'' or '`')
            {
                end = FindQuoteEnd(text, start, c, out closed);
                kind = (c == '\'') ? TokenKind.Str : TokenKind.Quoted;
            }
            else if (c == '[' && !(char.IsLetterOrDigit(prev) || prev is ')' or ']' or '_') && (end = FindQuoteEnd(text, start, ']', out closed)) > 0 && closed && text.IndexOf('\n', start, end - start) < 0)
            {
                // Brackets form a quoted identifier only after a character that cannot end an
                // operand, so x[1] keeps '[' as punctuation, and only when closed on the same
                // line; otherwise the final branch makes '[' a one-character Punct and resets end.
                kind = TokenKind.Quoted;
            }
            else if (c == ':' && next == ':')
            {
                end = start + 2;
                kind = TokenKind.Punct;
            }
            else if (c == ':' && (char.IsLetter(next) || next == '_') && !(char.IsLetterOrDigit(prev) || prev is ':' or '_'))
            {
                // A colon starts a parameter only before a letter or underscore and not after an
                // identifier character or colon, so "a:b" stays three tokens while " :id" yields
                // ":id", colon included.
                for (end = start + 1; end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'); end++)
                {
                }
                kind = TokenKind.Param;
            }
            else if (char.IsLetterOrDigit(c) || c is '_' or '#' or '@' or '$')
            {
                // Digits count as word characters, so "12.5" lexes as "12", ".", "5".
                for (end = start + 1; end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] is '_' or '#' or '@' or '$'); end++)
                {
                }
                kind = TokenKind.Word;
            }
            else
            {
                end = start + 1;
                kind = TokenKind.Punct;
            }
            tokens.Add(new SqlToken(kind, start, end, closed));
        }
        return tokens;
    }

    private static int FindQuoteEnd(string text, int start, char quote, out bool closed)
    {
        // A doubled quote character is an escape: in 'a''b' the pair at positions 2 and 3 is
        // skipped and the quote at 5 gives end 6. Without a closer the result is text.Length and
        // closed is false.
        int pos = start + 1;
        while (pos < text.Length)
        {
            if (text[pos] == quote)
            {
                if (pos + 1 < text.Length && text[pos + 1] == quote)
                {
                    pos += 2;
                    continue;
                }
                closed = true;
                return pos + 1;
            }
            pos++;
        }
        closed = false;
        return text.Length;
    }

    public static string SplitQueryHeader(string sql, out string header)
    {
        if (QueryParameters.ReadHeader(sql).Count == 0)
        {
            header = LocalizedStrings.h();
            return sql;
        }
        string body = QueryParameters.Body(sql);
        // The header is everything before the last body.Length characters, which matches only when
        // Body returns a trailing part of sql.
        header = sql[..^body.Length];
        return body;
    }

    public static string Unquote(string name)
    {
        // Strips one matching pair of brackets, double quotes or backticks and replaces that
        // style's escape sequence; input shorter than two characters or unmatched, such as "[a",
        // is returned unchanged.
        if (name.Length >= 2)
        {
            if (name[0] == '[' && name[name.Length - 1] == ']')
            {
                return name[1..^1].Replace(LocalizedStrings.FC(), LocalizedStrings.Fc());
            }
            if (name[0] == '"' && name[name.Length - 1] == '"')
            {
                return name[1..^1].Replace(LocalizedStrings.Bt(), LocalizedStrings.BT());
            }
            if (name[0] == '`' && name[^1] == '`')
            {
                return name[1..^1].Replace(LocalizedStrings.FD(), LocalizedStrings.Fd());
            }
        }
        return name;
    }

    public static string NormalizeDottedName(string name)
    {
        // Every dot-separated part is unquoted on its own, so "[dbo].[T]" becomes "dbo.T".
        return string.Join('.', name.Split('.', StringSplitOptions.None).Select(Unquote));
    }

    public static string UnquoteLastPart(string name)
    {
        return Unquote(name[(name.LastIndexOf('.') + 1)..]);
    }

    public static bool SameName(string left, string right)
    {
        // Names match if the normalized full names agree ignoring case or if only their last parts
        // do, so "dbo.Orders" matches both "[Orders]" and "sales.Orders".
        return string.Equals(NormalizeDottedName(left), NormalizeDottedName(right), StringComparison.OrdinalIgnoreCase) || string.Equals(UnquoteLastPart(left), UnquoteLastPart(right), StringComparison.OrdinalIgnoreCase);
    }

    public static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { LocalizedStrings.ee(), LocalizedStrings.en(), LocalizedStrings.eH(), LocalizedStrings.eP(), LocalizedStrings.ev(), LocalizedStrings.eU(), LocalizedStrings.eW(), LocalizedStrings.eu(), LocalizedStrings.eV(), LocalizedStrings.ey(), LocalizedStrings.eZ(), LocalizedStrings.ER(), LocalizedStrings.eY(), LocalizedStrings.eo(), LocalizedStrings.FE(), LocalizedStrings.Fe(), LocalizedStrings.FF(), LocalizedStrings.Ff(), LocalizedStrings.ep(), LocalizedStrings.eh(), LocalizedStrings.em(), LocalizedStrings.eI(), LocalizedStrings.ej(), LocalizedStrings.ef(), LocalizedStrings.eq(), LocalizedStrings.eO(), LocalizedStrings.eR(), LocalizedStrings.ei(), LocalizedStrings.eK(), LocalizedStrings.eJ(), LocalizedStrings.FG(), LocalizedStrings.Fg(), LocalizedStrings.FH(), LocalizedStrings.ew(), LocalizedStrings.Fh(), LocalizedStrings.eX(), LocalizedStrings.FI(), LocalizedStrings.Fi(), LocalizedStrings.FJ(), LocalizedStrings.ex(), LocalizedStrings.et(), LocalizedStrings.eG(), LocalizedStrings.eg(), LocalizedStrings.Fj(), LocalizedStrings.es(), LocalizedStrings.er(), LocalizedStrings.eS() };

    /// <summary>
    /// Holds every keyword plus nine more entries, compared ignoring case.
    /// </summary>
    public static readonly HashSet<string> NotAlias = new HashSet<string>(Keywords, StringComparer.OrdinalIgnoreCase) { LocalizedStrings.FK(), LocalizedStrings.Fk(), LocalizedStrings.FL(), LocalizedStrings.Fl(), LocalizedStrings.ek(), LocalizedStrings.eQ(), LocalizedStrings.FM(), LocalizedStrings.Fm(), LocalizedStrings.FN() };
}

internal sealed class SqlSignature
{
    public string Src { get; }
    public List<SqlToken> Significant { get; } = new List<SqlToken>();
    public List<bool> WsBefore { get; } = new List<bool>();
    public int[] Depth { get; }

    public SqlSignature(string src, bool keepComments)
    {
        Src = src;
        bool sawWhitespace = false;
        int depth;
        foreach (var token in SqlIdentifiers.Tokenize(src))
        {
            if (token.Kind == TokenKind.Ws) { sawWhitespace = true; continue; }
            if (!keepComments && token.Kind is TokenKind.LineComment or TokenKind.BlockComment) { continue; }
            Significant.Add(token); WsBefore.Add(sawWhitespace); sawWhitespace = false;
        }
        Depth = new int[Significant.Count];
        depth = 0;
        for (int index = 0; index < Significant.Count; index++)
        {
            // An opening parenthesis takes the depth outside it and a closing one the depth after
            // leaving, so a pair shares a value: "f(a(b))" gives 0,0,1,1,2,1,0. An unmatched ')'
            // is clamped at 0.
            if (this.IsPunctChar(index, '(')) { Depth[index] = depth; depth++; }
            else if (this.IsPunctChar(index, ')')) { depth = Math.Max(0, depth - 1); Depth[index] = depth; }
            else { Depth[index] = depth; }
        }
    }

    public string TextAt(int index)
    {
        return Src.Substring(Significant[index].Start, Significant[index].End - Significant[index].Start);
    }

    public bool IsPunctChar(int index, char value)
    {
        return Significant[index].Kind == TokenKind.Punct && Significant[index].End - Significant[index].Start == 1 && Src[Significant[index].Start] == value;
    }

    public string? UpperWordAt(int index)
    {
        if (Significant[index].Kind != TokenKind.Word) { return null; }
        // A word touching a '.' on either side with no whitespace is part of a qualified name, so
        // in "t.select" the second word gives null.
        if (index > 0 && !WsBefore[index] && this.IsPunctChar(index - 1, '.')) { return null; }
        if (index + 1 < Significant.Count && !WsBefore[index + 1] && this.IsPunctChar(index + 1, '.')) { return null; }
        return this.TextAt(index).ToUpperInvariant();
    }

    public bool IsKeywordAt(int index, string keyword)
    {
        // The comparison is ordinal against the uppercased word, so keyword must be passed in
        // uppercase.
        return UpperWordAt(index) == keyword;
    }

}
