// Restores a small holder of constants that the program uses but that was lost, from its call sites.

namespace DorvaRo.UI;

/// <summary>Column names of the integration panel's field mapping grid (also read by the tests). The grid's
/// rows are filled in this order: include, source, target, type, required, transforms, expression button, preview.</summary>
internal static class IntegrationPanelTestAccessor
{
    public const string ColMapped = "Include";
    public const string ColSource = "Source";
    public const string ColTarget = "Target";
    public const string ColType = "Type";
    public const string ColKey = "Required";
    public const string ColCheck = "Transforms";
    public const string ColExpr = "Expression";
    public const string ColSql = "Preview";
}
