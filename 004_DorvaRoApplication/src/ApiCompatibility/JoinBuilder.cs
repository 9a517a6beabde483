using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorvaRo.Application.Services.SqlAssist;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using Resources;

namespace ApiCompatibility;

/// <summary>
/// Static helpers backing the visual query builder: generating SQL from a column
/// selection and inserting items into the regions of an existing query.
/// </summary>
internal static class JoinBuilder
{
    private const string Nl = "\r\n";

    /// <summary>
    /// Generates a SELECT statement that projects the selected columns and joins the tables
    /// they belong to, in the order in which the tables first appear in the selection.
    /// Every table gets a short, distinct alias that qualifies each column reference.
    /// </summary>
    public static string BuildJoinSql(IReadOnlyList<BuilderColumn> columns, IReadOnlyDictionary<string, IReadOnlyList<ForeignKeyRef>> outgoingReferences, IReadOnlyDictionary<string, IReadOnlyList<string>> tableColumns, Func<string, string> quote)
    {
        var tables = new List<string>();
        foreach (var column in columns)
        {
            if (!tables.Contains(column.Table, StringComparer.OrdinalIgnoreCase))
                tables.Add(column.Table);
        }
        if (tables.Count == 0)
            return LocalizedStrings.h();

        // Each table gets a short, distinct alias that every column reference is rewritten to —
        // this keeps the query unambiguous even when two tables share a column name (e.g. id).
        var aliases = AssignTableAliases(tables);

        string QuoteQualifiedName(string name) => string.Join('.', name.Split('.').Select(quote));
        int FindTableIndex(string table) => tables.FindIndex(t => string.Equals(t, table, StringComparison.OrdinalIgnoreCase));
        string FormatColumnReference(BuilderColumn column) => aliases[FindTableIndex(column.Table)] + LocalizedStrings.EV() + (column.Column == LocalizedStrings.cZ() ? LocalizedStrings.cZ() : quote(column.Column));

        var sql = new StringBuilder(LocalizedStrings.EY());
        sql.AppendJoin(LocalizedStrings.j(), columns.Select(FormatColumnReference));
        sql.Append(LocalizedStrings.Ey()).Append(QuoteQualifiedName(tables[0])).Append(' ').Append(aliases[0]);

        // Each table joins the part assembled from the preceding ones. If no relationship can be
        // found, a comment is emitted in place of the join condition.
        for (var i = 1; i < tables.Count; i++)
        {
            sql.Append(LocalizedStrings.EZ()).Append(QuoteQualifiedName(tables[i])).Append(' ').Append(aliases[i]).Append(LocalizedStrings.Ez());
            var joinCondition = BuildJoinCondition(i, tables, aliases, outgoingReferences, tableColumns, quote);
            if (joinCondition is null)
                sql.Append(LocalizedStrings.eA()).Append(Localizer.T(LocalizedStrings.ea())).Append('\n');
            else
                sql.Append(joinCondition);
        }

        return SqlPrettyPrinter.FormatBody(sql.ToString());
    }

    /// <summary>
    /// Builds the ON condition joining <c>tables[i]</c> to the tables before it.
    /// Preference order: a foreign key from the new table to an earlier one, then a foreign key
    /// from an earlier table to the new one, then the "table id" column naming convention.
    /// Returns null when none of them connects the new table.
    /// </summary>
    private static string? BuildJoinCondition(int i, List<string> tables, List<string> aliases, IReadOnlyDictionary<string, IReadOnlyList<ForeignKeyRef>> outgoingReferences, IReadOnlyDictionary<string, IReadOnlyList<string>> tableColumns, Func<string, string> quote)
    {
        var newTable = tables[i];

        for (var j = 0; j < i; j++)
        {
            var outgoing = FindTableValue(outgoingReferences, newTable)?.Where(reference => SqlIdentifiers.SameName(reference.RefTable, tables[j])).ToList();
            if (outgoing is { Count: > 0 })
                return string.Join(LocalizedStrings.eB(), outgoing.Select(reference => aliases[i] + LocalizedStrings.EV() + quote(reference.ColumnName) + LocalizedStrings.CU() + aliases[j] + LocalizedStrings.EV() + quote(reference.RefColumn)));
        }

        for (var j = 0; j < i; j++)
        {
            var incoming = FindTableValue(outgoingReferences, tables[j])?.Where(reference => SqlIdentifiers.SameName(reference.RefTable, newTable)).ToList();
            if (incoming is { Count: > 0 })
                return string.Join(LocalizedStrings.eB(), incoming.Select(reference => aliases[j] + LocalizedStrings.EV() + quote(reference.ColumnName) + LocalizedStrings.CU() + aliases[i] + LocalizedStrings.EV() + quote(reference.RefColumn)));
        }

        // Schemas without declared foreign keys: pair a column named after the other table
        // with that table's id column.
        for (var j = 0; j < i; j++)
        {
            var fkColumn = FindConventionalIdColumn(FindTableValue(tableColumns, tables[j]), newTable);
            var idColumn = FindIdColumn(FindTableValue(tableColumns, newTable));
            if (fkColumn is not null && idColumn is not null)
                return aliases[j] + LocalizedStrings.EV() + quote(fkColumn) + LocalizedStrings.CU() + aliases[i] + LocalizedStrings.EV() + quote(idColumn);

            fkColumn = FindConventionalIdColumn(FindTableValue(tableColumns, newTable), tables[j]);
            idColumn = FindIdColumn(FindTableValue(tableColumns, tables[j]));
            if (fkColumn is not null && idColumn is not null)
                return aliases[i] + LocalizedStrings.EV() + quote(fkColumn) + LocalizedStrings.CU() + aliases[j] + LocalizedStrings.EV() + quote(idColumn);
        }

        return null;
    }

    private static string? FindIdColumn(IReadOnlyList<string>? columns)
    {
        if (columns is null)
            return null;
        return columns.FirstOrDefault(column => column.Equals(LocalizedStrings.ed(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Finds the column that refers to <paramref name="otherTable"/> by naming convention,
    /// trying the table's name and its singular forms.</summary>
    private static string? FindConventionalIdColumn(IReadOnlyList<string>? columns, string otherTable)
    {
        if (columns is null)
            return null;

        var name = SqlIdentifiers.UnquoteLastPart(otherTable);
        var baseNames = new List<string> { name };
        if (name.EndsWith(LocalizedStrings.eb(), StringComparison.OrdinalIgnoreCase))
            baseNames.Add(name.Substring(0, name.Length - 3) + LocalizedStrings.eC());
        if (name.EndsWith(LocalizedStrings.ec(), StringComparison.OrdinalIgnoreCase))
            baseNames.Add(name.Substring(0, name.Length - 2));
        if (name.EndsWith('s') || name.EndsWith('S'))
            baseNames.Add(name.Substring(0, name.Length - 1));

        foreach (var baseName in baseNames)
        {
            var candidates = new[] { baseName + LocalizedStrings.eD(), baseName + LocalizedStrings.ed() };
            for (var k = 0; k < candidates.Length; k++)
            {
                var candidate = candidates[k];
                var matchingCol = columns.FirstOrDefault(c => c.Equals(candidate, StringComparison.OrdinalIgnoreCase));
                if (matchingCol is not null) return matchingCol;
            }
        }

        return null;
    }

    /// <summary>Looks up a table's list in a dictionary directly, falling back to a scan that compares SQL names.</summary>
    private static IReadOnlyList<T>? FindTableValue<T>(IReadOnlyDictionary<string, IReadOnlyList<T>> columns, string table)
    {
        if (columns.TryGetValue(table, out var direct))
            return direct;

        foreach (var (name, value) in columns)
        {
            if (SqlIdentifiers.SameName(name, table))
                return value;
        }

        return null;
    }

    /// <summary>Stable, valid and distinct SQL-friendly aliases for selected qualified tables.</summary>
    private static List<string> AssignTableAliases(List<string> tables)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        foreach (var table in tables)
        {
            var initials = new StringBuilder();
            var first = true;
            var previous = '_';

            foreach (var c in SqlIdentifiers.UnquoteLastPart(table))
            {
                if (!char.IsLetterOrDigit(c))
                {
                    first = true;
                    previous = c;
                }
                else
                {
                    if (first || (char.IsUpper(c) && char.IsLower(previous)))
                        initials.Append(char.ToLowerInvariant(c));
                    first = false;
                    previous = c;
                }
            }

            string alias;
            if (initials.Length != 0)
                alias = char.IsDigit(initials[0]) ? LocalizedStrings.eE() + initials : initials.ToString();
            else
                alias = LocalizedStrings.eE();

            var candidate = alias;
            var suffix = 2;

            while (used.Contains(candidate) || SqlIdentifiers.Keywords.Contains(candidate))
            {
                candidate = alias + suffix;
                suffix++;
            }

            used.Add(candidate);
            result.Add(candidate);
        }

        return result;
    }

    /// <summary>
    /// Appends a new item to the projection list, right before the top-level FROM clause.
    /// Returns null if the SELECT or FROM clause cannot be located or the projection list is empty.
    /// </summary>
    public static string? AddWhereCondition(string sql, string item)
    {
        var text = SqlIdentifiers.SplitQueryHeader(sql, out var header);
        var signature = new SqlSignature(text, false);

        var select = FindClause(signature, 0, signature.Significant.Count, LocalizedStrings.ee());
        if (select < 0)
            return null;

        var from = FindClauseFrom(signature, select + 1, signature.Significant.Count);
        if (from < 0 || from == select + 1)
            return null;

        return header + text.Insert(signature.Significant[from - 1].End, LocalizedStrings.eF() + item.Trim());
    }

    /// <summary>
    /// Adds <paramref name="item"/> as a filter condition: either opens a new filter clause or
    /// combines it with the existing one, wrapping either side in parentheses where needed.
    /// </summary>
    public static string AddJoinFilter(string sql, string item)
    {
        item = item.Trim();
        if (item.Length == 0)
            return sql;

        var text = SqlIdentifiers.SplitQueryHeader(sql, out var header);
        var signature = new SqlSignature(text, false);
        var count = signature.Significant.Count;
        if (count == 0)
            return header + LocalizedStrings.Bd() + item;

        var start = Math.Max(0, FindClause(signature, 0, count, LocalizedStrings.ee()));
        var statementEnd = count;
        for (var i = start; i < count; i++)
        {
            if (signature.Depth[i] != 0)
                continue;
            var word = signature.UpperWordAt(i);
            if (word == LocalizedStrings.ef() || word == LocalizedStrings.eG() || word == LocalizedStrings.eg())
            {
                statementEnd = i;
                break;
            }
        }

        var from = FindClauseFrom(signature, start, statementEnd);
        var where = FindClause(signature, Math.Max(from, start), statementEnd, LocalizedStrings.eH());

        var regionEnd = statementEnd;
        for (var i = (where >= 0 ? where : Math.Max(from, start)) + 1; i < statementEnd; i++)
        {
            if (signature.Depth[i] != 0)
                continue;
            var word = signature.UpperWordAt(i);
            var stop = word == LocalizedStrings.eh() || word == LocalizedStrings.eI() || word == LocalizedStrings.ei()
                || word == LocalizedStrings.eJ() || word == LocalizedStrings.ej() || word == LocalizedStrings.eK()
                || word == LocalizedStrings.ek();
            if (stop || signature.IsPunctChar(i, ';'))
            {
                regionEnd = i;
                break;
            }
        }

        if (regionEnd == 0)
            return header + LocalizedStrings.Bd() + item;

        var insertAt = signature.Significant[regionEnd - 1].End;
        if (where < 0)
            return header + text.Insert(insertAt, LocalizedStrings.eL() + item);

        var condition = NeedsParentheses(item) ? LocalizedStrings.bG() + item + LocalizedStrings.bg() : item;
        var wrapExisting = HasTopLevelOr(signature, where + 1, regionEnd);
        var result = text.Insert(insertAt, (wrapExisting ? LocalizedStrings.bg() : LocalizedStrings.h()) + LocalizedStrings.el() + condition);
        if (wrapExisting && where + 1 < regionEnd)
            result = result.Insert(signature.Significant[where + 1].Start, LocalizedStrings.bG());
        return header + result;
    }

    /// <summary>
    /// Adds <paramref name="item"/> to the sort list: appended to an existing list, or as a new
    /// clause before any trailing row-limit clause or statement terminator.
    /// </summary>
    public static string AddHavingFilter(string sql, string item)
    {
        item = item.Trim();
        if (item.Length == 0)
            return sql;

        var text = SqlIdentifiers.SplitQueryHeader(sql, out var header);
        var signature = new SqlSignature(text, false);
        var count = signature.Significant.Count;
        if (count == 0)
            return header + LocalizedStrings.eM() + item;

        var orderBy = -1;
        for (var i = 0; i + 1 < count; i++)
        {
            if (signature.Depth[i] == 0 && signature.IsKeywordAt(i, LocalizedStrings.eI()) && signature.IsKeywordAt(i + 1, LocalizedStrings.em()))
                orderBy = i;
        }

        var end = count;
        for (var i = orderBy >= 0 ? orderBy + 2 : 0; i < count; i++)
        {
            if (signature.Depth[i] != 0)
                continue;
            var word = signature.UpperWordAt(i);
            var stop = word == LocalizedStrings.ei() || word == LocalizedStrings.eK() || word == LocalizedStrings.eJ() || word == LocalizedStrings.ek();
            if (stop || signature.IsPunctChar(i, ';'))
            {
                end = i;
                break;
            }
        }

        if (end == 0)
            return header + LocalizedStrings.eM() + item;

        return header + text.Insert(signature.Significant[end - 1].End, orderBy >= 0 ? LocalizedStrings.j() + item : LocalizedStrings.eN() + item);
    }

    /// <summary>Returns the alias (or else the name) under which <paramref name="table"/> appears in the query.</summary>
    public static string? FindUsingAlias(string sql, string table)
    {
        foreach (var reference in SqlReferenceScanner.ExtractTableReferences(sql))
        {
            if (SqlIdentifiers.SameName(reference.Full, table))
                return reference.Alias ?? reference.Name;
        }

        return null;
    }

    private static int FindClause(SqlSignature signature, int start, int end, string keyword)
    {
        for (var i = start; i < end; i++)
        {
            if (signature.Depth[i] == 0 && signature.IsKeywordAt(i, keyword))
                return i;
        }

        return -1;
    }

    private static int FindClauseFrom(SqlSignature signature, int start, int end)
    {
        for (var i = Math.Max(start, 0); i < end; i++)
        {
            if (signature.Depth[i] == 0 && signature.IsKeywordAt(i, LocalizedStrings.en()))
            {
                if (i <= 0 || !signature.IsKeywordAt(i - 1, LocalizedStrings.eO()))
                    return i;
            }
        }

        return -1;
    }

    private static bool HasTopLevelOr(SqlSignature signature, int start, int end)
    {
        for (var i = start; i < end; i++)
        {
            if (signature.Depth[i] == 0 && signature.IsKeywordAt(i, LocalizedStrings.eo()))
                return true;
        }

        return false;
    }

    private static bool NeedsParentheses(string condition)
    {
        var signature = new SqlSignature(condition, false);
        return signature.Significant.Count > 0 && HasTopLevelOr(signature, 0, signature.Significant.Count);
    }
}
