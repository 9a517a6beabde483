using ApiCompatibility;

namespace DorvaRo.Application.Services.SqlAssist;

/// <summary>
/// Where the caret is inside the SELECT the builder or editor holds — enough to decide whether a
/// completion popup should open and, if so, which candidate source it asks.
/// </summary>
/// <param name="Kind">What to ask for.</param>
/// <param name="Prefix">
/// What the caret has typed so far toward the item being picked.
/// </param>
/// <param name="PrefixStart">Where <paramref name="Prefix"/> begins — where the item will be spliced.</param>
/// <param name="Table">For <see cref="CompletionKind.Column"/>: the table whose columns are meant.</param>
public sealed record CompletionContext(CompletionKind Kind, string Prefix, int PrefixStart, string Table);

/// <summary>
/// Decides what a completion popup should offer at the caret.
/// </summary>
public static class SqlCompletion
{
    /// <summary>
    /// The completion context at the caret.
    /// </summary>
    /// <param name="sql">The text to look at.</param>
    /// <param name="caret">The caret position, as a C# string index.</param>
    public static CompletionContext At(string sql, int caret)
        => SqlReferenceScanner.GetCompletionContext(sql, caret);

    /// <summary>
    /// The aliases declared in <paramref name="sql"/>, mapped to the tables they stand for.
    /// </summary>
    /// <param name="sql">The text to look at.</param>
    public static IReadOnlyDictionary<string, string> Aliases(string sql)
        => SqlReferenceScanner.BuildAliasMap(sql);
}
