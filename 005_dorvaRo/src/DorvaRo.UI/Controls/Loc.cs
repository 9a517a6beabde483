// Restores a key holder that the program calls but that was lost, from its call sites: keys passed to
// L.T have their English text in the Localization resource; the other members are the literals the code uses.
using DorvaRo.Localization;

namespace DorvaRo.UI.Controls;

/// <summary>Keys and glyphs of the source picker.</summary>
internal static class Loc
{
    public const string SourcePickerControl_Kinds_Table = nameof(SourcePickerControl_Kinds_Table);
    public const string SourcePickerControl_Kinds_View = nameof(SourcePickerControl_Kinds_View);
    public const string SourcePickerControl_Kinds_Query = nameof(SourcePickerControl_Kinds_Query);
    public const string SourcePickerControl_chkWhere_Text = nameof(SourcePickerControl_chkWhere_Text);
    public const string Shared_FetchTables = nameof(Shared_FetchTables);
    public const string Shared_FetchOptions = "↻";
    public const string Sql_Navigator_StatusClear = nameof(Sql_Navigator_StatusClear);
    public const string SourcePickerControl_InputMissingQuery = nameof(SourcePickerControl_InputMissingQuery);
    public const string SourcePickerControl_InputMissingObject = nameof(SourcePickerControl_InputMissingObject);
    public const string SourcePickerControl_InputError_ConnectionRequired = nameof(SourcePickerControl_InputError_ConnectionRequired);
    public const string SourcePickerControl_InputError_KeyRequired = nameof(SourcePickerControl_InputError_KeyRequired);
    public const string SourcePickerControl_BtnLoadCols_Tooltip = nameof(SourcePickerControl_BtnLoadCols_Tooltip);
    public const string SourcePickerControl_BtnEditQuery_Help = nameof(SourcePickerControl_BtnEditQuery_Help);
    public const string SourcePickerControl_ButtonLoadObjects_Tooltip = nameof(SourcePickerControl_ButtonLoadObjects_Tooltip);
    public const string SourcePickerControl_QueryRow_Label = nameof(SourcePickerControl_QueryRow_Label);
    public const string SourcePickerControl_KeyRow_Label = nameof(SourcePickerControl_KeyRow_Label);
    public const string SourcePickerControl_ConnectionRow_Label = nameof(SourcePickerControl_ConnectionRow_Label);
    public const string SourcePickerControl_SourceRow_Label = nameof(SourcePickerControl_SourceRow_Label);
    public const string SourcePickerControl_BtnLoadTables_TextFilled = "● ";
    public const string SourcePickerControl_BtnLoadTables_TextEmpty = "○ ";
    public const string SourcePickerControl_BtnLoadTables_Tooltip = nameof(SourcePickerControl_BtnLoadTables_Tooltip);
    public const string SourcePickerControl_Notify_CollectionsLoaded = nameof(SourcePickerControl_Notify_CollectionsLoaded);
    public const string SourcePickerControl_Notify_TablesLoaded = nameof(SourcePickerControl_Notify_TablesLoaded);
    public const string SourcePickerControl_FetchError_TablesProgress = nameof(SourcePickerControl_FetchError_TablesProgress);
    public const string SourcePickerControl_FetchingColumns_Label = nameof(SourcePickerControl_FetchingColumns_Label);
}
