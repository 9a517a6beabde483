// Restores a small holder of constants that the program uses but that was lost, from its call sites.

namespace DorvaRo.UI;

/// <summary>Column names of the data generation plan grid.</summary>
internal static class ConventionMap
{
    public const string ColumnName = "colName";
    public const string Category = "colCategory";
    public const string Nullable = "colNullable";
    public const string Strategy = "colStrategy";
    public const string Options = "colOptions";
    public const string NullPercent = "colNullPercent";
    public const string Result = "colResult";
}
