/*
 * Finds the tables named in the FROM and JOIN clauses of SQL text, maps their aliases and short
 * names to full dotted names, and decides what kind of completion fits a cursor position.
 * ExtractTableReferences walks the significant tokens of a SqlSignature, and BuildAliasMap is
 * built from its results. GetCompletionContext uses that map only when the cursor follows a
 * qualifier and a dot. Otherwise it lexes the text before the word being typed and looks back for
 * a FROM or JOIN head.
 */
using DorvaRo.Application.Services.SqlAssist;

namespace ApiCompatibility;

/// <summary>
/// 表名与别名作用域扫描器，并据此解析补全上下文。
/// </summary>
internal static class SqlReferenceScanner
{
    /// <summary>
    /// 表引用项（完整名、末段名与别名）。
    /// </summary>
    internal sealed record TableReference(string Full, string Name, string? Alias);

    /// <summary>
    /// 从SQL语句的FROM与JOIN中提取可见表项。
    /// </summary>
    /// <param name="sql">SQL文本。</param>
    /// <returns>表项集合。</returns>
    public static List<TableReference> ExtractTableReferences(string sql)
    {
        var s = new SqlSignature(sql, false);
        int n = s.Significant.Count;
        var list = new List<TableReference>();
        // Each '(' pushes whether the token before it is a non-keyword word, as in a function
        // call. FROM or JOIN is skipped while the innermost open group is such a call. A stray ')'
        // with nothing open is ignored.
        var sub = new Stack<bool>();   // paren depth -> isSubquery
        for (int i = 0; i < n; i++)
        {
            if (s.IsPunctChar(i, '('))
            {
                sub.Push(i > 0 && s.Significant[i - 1].Kind == TokenKind.Word && !SqlIdentifiers.Keywords.Contains(s.TextAt(i - 1)));
                continue;
            }
            if (s.IsPunctChar(i, ')'))
            {
                if (sub.Count > 0)
                {
                    sub.Pop();
                }
                continue;
            }

            // A FROM right after EXTRACT does not start a table list. Only a FROM can take a
            // comma-separated list (top is true); a JOIN takes one table.
            bool top = s.IsKeywordAt(i, Sql.FROM) && !(i > 0 && s.IsKeywordAt(i - 1, Sql.EXTRACT));
            if (!top && !s.IsKeywordAt(i, Sql.JOIN))
            {
                continue;
            }
            if (sub.Count > 0 && sub.Peek())
            {
                continue;
            }

            int j = i + 1;
            while (j < n && Ident(s, j))
            {
                // A keyword in table position ends the list, so "FROM WHERE" adds nothing.
                if (s.Significant[j].Kind == TokenKind.Word && SqlIdentifiers.Keywords.Contains(s.TextAt(j)))
                {
                    break;
                }
                int t = j;
                // Steps over dotted parts, so for db.dbo.t, t moves from j to j+4, and Name is the
                // last part.
                while (t + 2 < n && s.IsPunctChar(t + 1, '.') && Ident(s, t + 2))
                {
                    t += 2;
                }
                int a = t + 1;
                // A name followed by '(' is a function call rather than a table, so the list stops
                // without adding it.
                if (a < n && s.IsPunctChar(a, '('))
                {
                    break;
                }
                int p = a;
                if (p < n && s.IsKeywordAt(p, Sql.AS))
                {
                    p++;
                }
                string? alias = null;
                if (p < n && Ident(s, p) && !(s.Significant[p].Kind == TokenKind.Word && SqlIdentifiers.NotAlias.Contains(s.TextAt(p))))
                {
                    alias = s.TextAt(p++);
                }
                // Full is the raw source slice from the first part to the last, so its quotes and
                // spacing are kept.
                list.Add(new TableReference(s.Src[s.Significant[j].Start..(s.Significant[t].End)], s.TextAt(t), alias));
                // Goes on only after FROM when a comma follows. "FROM a x, b y" gives two entries;
                // "JOIN b, c" gives only b.
                if (!top || p >= n || !s.IsPunctChar(p, ','))
                {
                    break;
                }
                j = p + 1;
            }
        }
        return list;
    }

    private static bool Ident(SqlSignature s, int k) => s.Significant[k].Kind is TokenKind.Word or TokenKind.Quoted;

    /// <summary>
    /// 从SQL语句的FROM与JOIN中提取别名映射。
    /// </summary>
    /// <param name="sql">SQL文本。</param>
    /// <returns>别名映射。</returns>
    public static IReadOnlyDictionary<string, string> BuildAliasMap(string sql)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        List<TableReference> entries = ExtractTableReferences(sql);
        foreach (TableReference e in entries)
        {
            // Aliases are written first with overwrite, so a later duplicate alias wins. The
            // second pass uses TryAdd, so full and short names never replace an alias. In "FROM
            // orders o JOIN customers orders", the key "orders" stays mapped to customers.
            if (e.Alias != null)
            {
                map[SqlIdentifiers.Unquote(e.Alias)] = SqlIdentifiers.NormalizeDottedName(e.Full);
            }
        }
        foreach (TableReference e in entries)
        {
            string full = SqlIdentifiers.NormalizeDottedName(e.Full);
            map.TryAdd(full, full);
            map.TryAdd(SqlIdentifiers.Unquote(e.Name), full);
        }
        return map;
    }

    /// <summary>
    /// 根据文本与光标位置确定补全上下文。
    /// </summary>
    /// <param name="sql">SQL文本。</param>
    /// <param name="offset">光标偏移。</param>
    /// <returns>补全上下文。</returns>
    public static CompletionContext GetCompletionContext(string sql, int offset)
    {
        // Out-of-range offsets are clamped, so every slice below stays inside the text.
        offset = Math.Clamp(offset, 0, sql.Length);
        List<SqlToken> toks = SqlIdentifiers.Tokenize(sql);
        foreach (SqlToken t in toks)
        {
            switch (t.Kind)
            {
                case TokenKind.Str:
                case TokenKind.Quoted:
                case TokenKind.BlockComment:
                    // No completion when the cursor is strictly inside a string, quoted name or
                    // block comment. An unclosed one also covers its end position, so typing at
                    // the end of an open literal is suppressed.
                    if (t.Start < offset && (offset < t.End || (!t.Closed && offset <= t.End)))
                    {
                        return new CompletionContext(CompletionKind.None, Sql.EmptyString, offset, null);
                    }
                    break;
                case TokenKind.LineComment:
                    if (t.Start < offset && offset <= t.End)
                    {
                        return new CompletionContext(CompletionKind.None, Sql.EmptyString, offset, null);
                    }
                    break;
            }
        }

        int i = offset;
        // Walks back over letters, digits and underscores to the start of the partial word, which
        // becomes the prefix.
        while (i > 0 && (char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_'))
        {
            i--;
        }
        string prefix = sql[i..offset];
        // After a dot, the token ending exactly at the dot is the qualifier. It is resolved
        // through the alias map, or used as written if unmapped. With no such token, the result is
        // Any.
        if (i > 0 && sql[i - 1] == '.')
        {
            int dot = i - 1;
            foreach (SqlToken t in toks)
            {
                if (t.End == dot && t.Kind is TokenKind.Word or TokenKind.Quoted)
                {
                    string qual = SqlIdentifiers.Unquote(sql[t.Start..t.End]);
                    return new CompletionContext(CompletionKind.Column, prefix, i, BuildAliasMap(sql).TryGetValue(qual, out string? mapped) ? mapped : qual);
                }
            }
            return new CompletionContext(CompletionKind.Any, prefix, i, null);
        }

        // Only the text before the partial word is lexed, so its last significant token decides
        // the context.
        var lex = new SqlSignature(sql[..i], false);
        int n = lex.Significant.Count - 1;
        if (n < 0)
        {
            return new CompletionContext(CompletionKind.Any, prefix, i, null);
        }
        if (IsFromHead(lex, n))
        {
            return new CompletionContext(CompletionKind.Table, prefix, i, null);
        }
        // After a comma, scans back at the same depth, skipping deeper tokens and stopping at a
        // shallower one. In "FROM a, b, |" it reaches FROM and gives Table. A clause word such as
        // SELECT ends the search.
        if (lex.IsPunctChar(n, ','))
        {
            int depth = lex.Depth[n];
            for (int k = n - 1; k >= 0; k--)
            {
                if (lex.Depth[k] > depth)
                {
                    continue;
                }
                if (lex.Depth[k] < depth)
                {
                    break;
                }
                if (IsFromHead(lex, k) && lex.IsKeywordAt(k, Sql.FROM))
                {
                    return new CompletionContext(CompletionKind.Table, prefix, i, null);
                }
                if (lex.UpperWordAt(k) is Sql.SELECT or Sql.HAVING or Sql.WHERE or Sql.GROUP or Sql.ORDER or Sql.BY or Sql.JOIN or Sql.SET)
                {
                    break;
                }
            }
        }
        return new CompletionContext(CompletionKind.Any, prefix, i, null);
    }

    private static bool IsFromHead(SqlSignature s, int k) => (s.IsKeywordAt(k, Sql.FROM) && !(k > 0 && s.IsKeywordAt(k - 1, Sql.EXTRACT))) || s.IsKeywordAt(k, Sql.JOIN);
}
