namespace ApiCompatibility;

/// <summary>
/// The SQL keywords the reference scanner looks for, as <see cref="SqlSignature.UpperWordAt"/> spells them.
/// </summary>
internal static class Sql
{
    public const string EmptyString = "";
    public const string SELECT = "SELECT";
    public const string FROM = "FROM";
    public const string JOIN = "JOIN";
    public const string AS = "AS";
    public const string WHERE = "WHERE";
    public const string GROUP = "GROUP";
    public const string ORDER = "ORDER";
    public const string BY = "BY";
    public const string HAVING = "HAVING";
    public const string SET = "SET";
    public const string EXTRACT = "EXTRACT";
}
