using ApiCompatibility;

using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services.SqlAssist;

/// <summary>
/// A table-plus-column reference for the builder.
/// </summary>
public sealed record BuilderColumn(string Table, string Column);

/// <summary>
/// Composes a SELECT from a visually picked set of columns — the query builder's text.
/// </summary>
public static class SelectBuilder
{
    /// <summary>The column entry that stands for all of a table's columns.</summary>
    public const string Star = "*";

    /// <summary>Composes the query from the selected columns.</summary>
    /// <param name="columns">The columns to select, in grid order.</param>
    /// <param name="foreignKeys">
    /// The foreign keys each selected table has, keyed by table name as <paramref name="columns"/>
    /// spells it.
    /// </param>
    /// <param name="tableColumns">
    /// What each selected table has, keyed by table name as <paramref name="columns"/> spells it.
    /// </param>
    /// <param name="quote">Quotes one identifier in the connection's dialect.</param>
    public static string Build(IReadOnlyList<BuilderColumn> columns,
        IReadOnlyDictionary<string, IReadOnlyList<ForeignKeyRef>> foreignKeys,
        IReadOnlyDictionary<string, IReadOnlyList<string>> tableColumns, Func<string, string> quote)
        => JoinBuilder.BuildJoinSql(columns, foreignKeys, tableColumns, quote);

    /// <summary>
    /// Appends one more column to the SELECT list of SQL the builder (or the user) produced.
    /// </summary>
    /// <param name="sql">The current text of the builder's editor.</param>
    /// <param name="expression">The column reference to add, already qualified the way the caller wants it spelled.</param>
    public static string AppendColumn(string sql, string expression)
        => JoinBuilder.AddWhereCondition(sql, expression);

    /// <summary>
    /// Appends a condition to the WHERE clause of SQL the caller produced.
    /// </summary>
    /// <param name="sql">The current text of the editor.</param>
    /// <param name="condition">The condition to add, as the caller spells it.</param>
    public static string AppendWhere(string sql, string condition)
        => JoinBuilder.AddJoinFilter(sql, condition);

    /// <summary>
    /// Appends one column or expression to the ORDER BY clause of SQL the caller produced.
    /// </summary>
    /// <param name="sql">The current text of the editor.</param>
    /// <param name="expression">The column or expression to sort by, as the caller spells it.</param>
    public static string AppendOrderBy(string sql, string expression)
        => JoinBuilder.AddHavingFilter(sql, expression);

    /// <summary>
    /// The alias under which <paramref name="table"/> appears in <paramref name="sql"/>.
    /// </summary>
    public static string AliasOf(string sql, string table)
        => JoinBuilder.FindUsingAlias(sql, table);
}
