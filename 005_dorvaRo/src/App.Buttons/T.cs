// Restores a key holder that the program calls but that was lost, from its call sites: keys passed to
// L.T have their English text in the Localization resource; the other members are the literals the code uses.
using DorvaRo.Localization;

namespace App.Buttons;

/// <summary>Keys of the code generation panel and of the telemetry settings dialog.</summary>
internal static class T
{
    public const string ExportUi_Kind_Group_Types = nameof(ExportUi_Kind_Group_Types);
    public const string ExportUi_Kind_CsharpType = nameof(ExportUi_Kind_CsharpType);
    public const string ExportUi_Kind_CsharpRecord = nameof(ExportUi_Kind_CsharpRecord);
    public const string ExportUi_Kind_CsharpClass = nameof(ExportUi_Kind_CsharpClass);
    public const string ExportUi_Kind_CsharpRepository = nameof(ExportUi_Kind_CsharpRepository);
    public const string ExportUi_Kind_CsharpRepositoryInterface = nameof(ExportUi_Kind_CsharpRepositoryInterface);
    public const string ExportUi_Kind_Group_Rust = nameof(ExportUi_Kind_Group_Rust);
    public const string ExportUi_Kind_RustStruct = nameof(ExportUi_Kind_RustStruct);
    public const string ExportUi_Kind_Group_Go = nameof(ExportUi_Kind_Group_Go);
    public const string ExportUi_Kind_GoStruct = nameof(ExportUi_Kind_GoStruct);
    public const string ExportUi_Kind_Group_ObjectScript = nameof(ExportUi_Kind_Group_ObjectScript);
    public const string ExportUi_Kind_ObjectScriptClass = nameof(ExportUi_Kind_ObjectScriptClass);
    public const string ExportUi_Kind_Group_Php = nameof(ExportUi_Kind_Group_Php);
    public const string ExportUi_Kind_PhpClass = nameof(ExportUi_Kind_PhpClass);
    public const string ExportUi_Kind_Group_Web = nameof(ExportUi_Kind_Group_Web);
    public const string ExportUi_Kind_JavaScriptClass = nameof(ExportUi_Kind_JavaScriptClass);
    public const string ExportUi_Kind_Group_Html = nameof(ExportUi_Kind_Group_Html);
    public const string ExportUi_Kind_HtmlTable = nameof(ExportUi_Kind_HtmlTable);
    public const string ExportUi_Kind_HtmlForm = nameof(ExportUi_Kind_HtmlForm);
    public const string ExportUi_Kind_Group_Sql = nameof(ExportUi_Kind_Group_Sql);
    public const string ExportUi_Kind_SqlDdl = nameof(ExportUi_Kind_SqlDdl);
    public const string ExportUi_Kind_SqlSelectAll = nameof(ExportUi_Kind_SqlSelectAll);
    public const string ExportUi_Kind_SqlUpdate = nameof(ExportUi_Kind_SqlUpdate);
    public const string ExportUi_Generate = nameof(ExportUi_Generate);
    public const string ExportUi_Save = nameof(ExportUi_Save);
    public const string ExportUi_Copy = nameof(ExportUi_Copy);
    public const string ExportUi_Group_Source = nameof(ExportUi_Group_Source);
    public const string ExportUi_TargetObject = nameof(ExportUi_TargetObject);
    public const string ExportUi_Kind = nameof(ExportUi_Kind);
    public const string ExportUi_Preview_Placeholder = nameof(ExportUi_Preview_Placeholder);
    public const string ExportUi_Err_Source = nameof(ExportUi_Err_Source);
    public const string ExportUi_Err_NoCode = nameof(ExportUi_Err_NoCode);
    public const string ExportUi_Status_Saved = nameof(ExportUi_Status_Saved);
    public const string ExportUi_Status_Copied = nameof(ExportUi_Status_Copied);
    public const string ExportUi_Err_Clipboard = nameof(ExportUi_Err_Clipboard);
    public const string TelemetryNamesLabel = nameof(TelemetryNamesLabel);
    public const string TelemetryTitle = nameof(TelemetryTitle);
    public const string TelemetryTest = nameof(TelemetryTest);
    public const string TelemetryBackend = nameof(TelemetryBackend);
    public const string TelemetryEndpoint = nameof(TelemetryEndpoint);
    public const string Auth = nameof(Auth);
    public const string AuthHeader = nameof(AuthHeader);
    public const string AuthScheme = nameof(AuthScheme);
    public const string AuthUser = nameof(AuthUser);
    public const string AuthSecret = nameof(AuthSecret);
    public const string TelemetryEnvironment = nameof(TelemetryEnvironment);
    public const string TelemetrySampling = nameof(TelemetrySampling);
    public const string TelemetryTemporality = nameof(TelemetryTemporality);
    public const string TelemetryHint = nameof(TelemetryHint);
    public static string Save => L.T(nameof(Save));
    public const string Close = nameof(Close);
    public const string TelemetryBackendNamePrefix = "Telemetry.Backend.";
    public const string AuthNone = nameof(AuthNone);
    public const string AuthBearer = nameof(AuthBearer);
    public const string AuthCustomHeader = nameof(AuthCustomHeader);
    public const string AuthBasic = nameof(AuthBasic);
    public const string TelemetryTemporalityCumulative = nameof(TelemetryTemporalityCumulative);
    public const string TelemetryTemporalityDelta = nameof(TelemetryTemporalityDelta);
    public const string AuthKeep = nameof(AuthKeep);
    public const string TelemetryBackendNote = "Telemetry.Note.";
    public const string TelemetryNeedsEndpoint = nameof(TelemetryNeedsEndpoint);
    public const string TelemetryNeedsHeader = nameof(TelemetryNeedsHeader);
    public const string TelemetryNeedsUser = nameof(TelemetryNeedsUser);
    public const string TelemetryTestOk = nameof(TelemetryTestOk);
    public const string TelemetryTestFailed = nameof(TelemetryTestFailed);
}
