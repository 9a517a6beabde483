namespace DorvaRo.Domain.Entities;

/// <summary>
/// Identifies where a data-browser session reads its rows from — a plain table /
/// view name, or an arbitrary SELECT statement.
/// </summary>
public readonly record struct DataOrigin(
    string Text,      // table / view name OR a SELECT statement
    bool IsQuery)     // false = table / view name; true = Text is a raw SELECT
{
    /// <summary>Implicit conversion from a plain string yields a <c>Table</c> origin.</summary>
    /// <summary>The name every placeholder of a positional (<c>?</c>) query carries.</summary>
    public const string QueryParameterName = "?";

    /// <summary>
    /// Only a table or view name converts implicitly; a SELECT must go through Query so that
    /// IsQuery is set.
    /// </summary>
    public static implicit operator DataOrigin(string tableOrView) => new(tableOrView, IsQuery: false);

    /// <summary>Factory for a plain table/view origin.</summary>
    public static DataOrigin Table(string name) => new(name, IsQuery: false);

    /// <summary>Factory for a raw <c>SELECT</c> origin.</summary>
    public static DataOrigin Query(string selectCommand) => new(selectCommand, IsQuery: true);

    /// <summary>
    /// A query origin formats as fy.gk.cI() instead of Text, so the raw SELECT never appears where
    /// the origin is printed.
    /// </summary>
    public override string ToString() => IsQuery ? fy.gk.cI() : Text;
}
