// Restores a key holder that the program calls but that was lost, from its call sites: keys passed to
// L.T have their English text in the Localization resource; the other members are the literals the code uses.
using DorvaRo.Localization;

namespace DorvaRo.UI;

/// <summary>File name parts, default names and status texts of the code generation panel.</summary>
internal static class Hints
{
    public const string CodeGenPreview = "// ";
    public const string ExportUi_Query_Default = "QueryResult";
    public const string ExportUi_Table_Default = "query";
    public static string ExportUi_Status_Generating => L.T(nameof(ExportUi_Status_Generating));
    public const string ExportUi_Status_GeneratedLines = " lines generated.";
    public const string ExportUi_Err_UnknownKind = "Unknown code kind: ";
    public const string SuffixCsharpClass = "Mapper";
    public const string SuffixCsharp = "Dto";
    public const string SuffixRecord = "Record";
    public const string SuffixRepository = "Repository";
    public const string SuffixRepositoryInterface = "Dapper";
    public const string SuffixJavaScript = "Model";
    public const string SuffixHtmlTable = "_table";
    public const string SuffixHtmlForm = "_form";
    public const string SuffixSqlDdl = "_ddl";
    public const string SuffixSqlSelectAll = "_select";
    public const string SuffixSqlUpdate = "_upsert";
    public const string ExtCs = "cs";
    public const string ExtRs = "rs";
    public const string ExtGo = "go";
    public const string ExtObjectScript = "cls";
    public const string ExtPhp = "php";
    public const string ExtJs = "js";
    public const string ExtHtml = "html";
    public const string ExtSql = "sql";
    public const string ChooseDialogFilterSuffix = " files|*.";
    public const string ChooseDialogFilterEnd = "|All files (*.*)|*.*";
}
