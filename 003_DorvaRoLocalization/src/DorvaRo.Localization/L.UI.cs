// The members of the L facade that the program (DorvaRo) uses, restored from its call sites. A member passed to
// L.T is a resource key; a member shown as it is returns its translated text; values the program reads back
// (encodings, delimiters, patterns, element names) are the literals it expects.

namespace DorvaRo.Localization;

public static partial class L
{
    public const string JBT = nameof(JBT);
    public const string SYNC = nameof(SYNC);
    public const string JBM = nameof(JBM);
    public const string DATAGEN = nameof(DATAGEN);
    public const string JBS = nameof(JBS);
    public const string JBI = nameof(JBI);
    public const string JBR = nameof(JBR);
    public const string JB_TITLE = nameof(JB_TITLE);
    public const string JB_DESTINATION = nameof(JB_DESTINATION);
    public const string JB_EXPORT_GROUP = nameof(JB_EXPORT_GROUP);
    public const string JB_SEND = nameof(JB_SEND);
    public const string JB_SOURCE_GROUP = nameof(JB_SOURCE_GROUP);
    public const string JB_TEMP_STAGING = nameof(JB_TEMP_STAGING);
    public const string JB_ADVANCE_IDENTITY = nameof(JB_ADVANCE_IDENTITY);
    public const string JB_OBFUSCATE = nameof(JB_OBFUSCATE);
    public const string JB_OB_MAP = nameof(JB_OB_MAP);
    public const string JB_EMAIL_NOTIFY = nameof(JB_EMAIL_NOTIFY);
    public const string JB_WEBHOOK_NOTIFY = nameof(JB_WEBHOOK_NOTIFY);
    public const string JB_SYNC_MODE = nameof(JB_SYNC_MODE);
    public const string JB_BTN_OPEN = nameof(JB_BTN_OPEN);
    public const string JB_BTN_NEW = nameof(JB_BTN_NEW);
    public const string JB_BTN_SAVE = nameof(JB_BTN_SAVE);
    public const string JB_BTN_DELETE = nameof(JB_BTN_DELETE);
    public const string JB_BTN_RUN = nameof(JB_BTN_RUN);
    public const string JB_BTN_CANCEL = nameof(JB_BTN_CANCEL);
    public const string JB_BTN_CLI = nameof(JB_BTN_CLI);
    public const string JB_NAME_HINT = nameof(JB_NAME_HINT);
    public const string JB_EXPORT_DIRECTORY = "Export folder";
    public const string JB_EXPORT_FILE = "File name";
    public const string JB_EMAIL_HINT = nameof(JB_EMAIL_HINT);
    public const string JB_MAX_RECORDS_HINT = nameof(JB_MAX_RECORDS_HINT);
    public const string JB_WEBHOOK_URL = nameof(JB_WEBHOOK_URL);
    public const string JB_FIELDS = nameof(JB_FIELDS);
    public const string JB_FIELD_NAME = nameof(JB_FIELD_NAME);
    public const string JB_FIELD_TYPE = nameof(JB_FIELD_TYPE);
    public const string JB_POSTBACK_HINT = nameof(JB_POSTBACK_HINT);
    public const string JB_FIELD_CURRENT_FILE = nameof(JB_FIELD_CURRENT_FILE);
    public const string JB_INTEGRATION_FILE = nameof(JB_INTEGRATION_FILE);
    public const string JB_MAX_RECORDS = nameof(JB_MAX_RECORDS);
    public const string JB_EXPORT_FORMAT = nameof(JB_EXPORT_FORMAT);
    public const string JB_OPTIONS = nameof(JB_OPTIONS);
    public const string APP_ROWS = nameof(APP_ROWS);
    public const string JB_EMAIL = nameof(JB_EMAIL);
    public const string JB_WEBHOOK_OK = nameof(JB_WEBHOOK_OK);
    public const string JB_WEBHOOK_FAIL = nameof(JB_WEBHOOK_FAIL);
    public const string JB_BTN_OPEN_TIP = nameof(JB_BTN_OPEN_TIP);
    public const string JB_BTN_SAVE_TIP = nameof(JB_BTN_SAVE_TIP);
    public const string JB_BTN_RUN_TIP = nameof(JB_BTN_RUN_TIP);
    public const string JB_LICENSE_BTN = nameof(JB_LICENSE_BTN);
    public const string JB_LICENSE_TIP = nameof(JB_LICENSE_TIP);
    public const string APP_BTN_RESTART = nameof(APP_BTN_RESTART);
    public const string JB_RESTART_TIP = nameof(JB_RESTART_TIP);
    public const string ERROR = nameof(ERROR);
    public const string ERR_REQUIRED = nameof(ERR_REQUIRED);
    public const string JB_FIELDS_INVALID = nameof(JB_FIELDS_INVALID);
    public const string JB_SAVED = nameof(JB_SAVED);
    public const string JB_SAVE_ERROR = nameof(JB_SAVE_ERROR);
    public const string JB_CONFIRM_DELETE = nameof(JB_CONFIRM_DELETE);
    public const string JB_DELETE_ERROR = nameof(JB_DELETE_ERROR);
    public const string JB_SAVE_FIRST = nameof(JB_SAVE_FIRST);
    public const string JB_CLI_COPIED = nameof(JB_CLI_COPIED);
    public const string LIC_NEED_JOBS_ACTIVE = nameof(LIC_NEED_JOBS_ACTIVE);
    public const string LIC_NEED_JOBS = nameof(LIC_NEED_JOBS);
    public const string LIC_MAINTENANCE_EXPIRED_FULL = nameof(LIC_MAINTENANCE_EXPIRED_FULL);
    public const string LIC_MAINTENANCE_EXPIRED_JOBS = nameof(LIC_MAINTENANCE_EXPIRED_JOBS);
    public const string JB_CANCELLED = nameof(JB_CANCELLED);
    public const string JB_RUN_ERROR = nameof(JB_RUN_ERROR);
    public const string JB_CANCELLING = nameof(JB_CANCELLING);
    public const string JB_OB_MAP_EXCLUDED = nameof(JB_OB_MAP_EXCLUDED);
    public const string CON_TITLE_SOURCE = nameof(CON_TITLE_SOURCE);
    public const string CON_TITLE_DESTINATION = nameof(CON_TITLE_DESTINATION);
    public const string JB_OPEN_FILTER = nameof(JB_OPEN_FILTER);
    public const string JB_NOT_A_JOB = nameof(JB_NOT_A_JOB);
    public const string JB_LOAD_ERROR = nameof(JB_LOAD_ERROR);
    public const string JB_IMPORT_NO_LONGER = nameof(JB_IMPORT_NO_LONGER);
    public const string JB_WORKER_FILE = nameof(JB_WORKER_FILE);
    public const string JB_LOADED = nameof(JB_LOADED);
    public const string JB_LOADED_WARN = nameof(JB_LOADED_WARN);
    public const string JB_DEFAULT_NAME = nameof(JB_DEFAULT_NAME);
    public const string JB_DEST_FACTORY_MISSING = nameof(JB_DEST_FACTORY_MISSING);
    public const string ERROR_FIELDS = nameof(ERROR_FIELDS);
    public const string JB_OB_MAP_SUMMARY = nameof(JB_OB_MAP_SUMMARY);
    public const string JB_REPLICATOR_FILTER = nameof(JB_REPLICATOR_FILTER);
    public const string JB_NO_FILE = nameof(JB_NO_FILE);
    public const string JB_REPLICATOR = nameof(JB_REPLICATOR);
    public const string JB_REPLICATOR_LINE = nameof(JB_REPLICATOR_LINE);
    public const string TIP_PICK_DEFINITION = nameof(TIP_PICK_DEFINITION);
    public const string BROWSE = "...";
    public static string JB_INTEGRATION_HINT => Localizer.Translate(nameof(JB_INTEGRATION_HINT));
    public static string TIP_PICK_REPLICATOR => Localizer.Translate(nameof(TIP_PICK_REPLICATOR));
    public static string JB_LIST => Localizer.Translate(nameof(JB_LIST));
    public const string AI_LABEL = "";
    public const string JB_POSTBACK = "⚙";
    public const string JB_INTEGRATION_FILTER = "Integration definitions (*.json)|*.json|All files (*.*)|*.*";
    public const string JB_COPY_LOG = "jobs";
    public static string LBL_INTEGRATION => Localizer.Translate(nameof(LBL_INTEGRATION));
    public static string LBL_REPLICATOR => Localizer.Translate(nameof(LBL_REPLICATOR));
    public const string MonoFont = "Consolas";
    public static string LogFontFamily() => MonoFont;
    public const string integSourceDb = nameof(integSourceDb);
    public const string integSourceFile = nameof(integSourceFile);
    public const string integSourceJson = nameof(integSourceJson);
    public const string integSourceDataset = nameof(integSourceDataset);
    public const string hl7Inspect = nameof(hl7Inspect);
    public const string integReadStructureTip = nameof(integReadStructureTip);
    public const string hlFhirVersionAuto = nameof(hlFhirVersionAuto);
    public const string integFhirVersionTip = nameof(integFhirVersionTip);
    public const string hlFhirVersion = nameof(hlFhirVersion);
    public const string hlInPath = nameof(hlInPath);
    public const string hlInPattern = nameof(hlInPattern);
    public const string hlInDb = nameof(hlInDb);
    public const string hlMessageColumnTip = nameof(hlMessageColumnTip);
    public const string hlFormat = nameof(hlFormat);
    public const string hlInput = nameof(hlInput);
    public const string integRowPer = nameof(integRowPer);
    public const string srcKind = nameof(srcKind);
    public const string integSource = nameof(integSource);
    public const string hlColumn = nameof(hlColumn);
    public const string page = nameof(page);
    public const string srcEncoding = nameof(srcEncoding);
    public const string srcSheet = nameof(srcSheet);
    public const string integSheetTip = nameof(integSheetTip);
    public const string srcFile = nameof(srcFile);
    public const string hlInputPattern = nameof(hlInputPattern);
    public const string srcJsonPath = nameof(srcJsonPath);
    public const string srcDelimiter = nameof(srcDelimiter);
    public const string integQuoteChar = nameof(integQuoteChar);
    public const string integNullToken = nameof(integNullToken);
    public const string hlRowMessage = nameof(hlRowMessage);
    public const string tissRowMessage = nameof(tissRowMessage);
    public const string tissRowComponent = nameof(tissRowComponent);
    public const string integRowPerRow = nameof(integRowPerRow);
    public const string hlRowPerTip = nameof(hlRowPerTip);
    public const string tissRowPerTip = nameof(tissRowPerTip);
    public const string hlRowPerTipBase = nameof(hlRowPerTipBase);
    public const string hl7FileNotFound = nameof(hl7FileNotFound);
    public const string integColSource = nameof(integColSource);
    public const string integColTarget = nameof(integColTarget);
    public const string integColType = nameof(integColType);
    public const string integColKey = nameof(integColKey);
    public const string integColCheck = nameof(integColCheck);
    public const string integColCheckTip = nameof(integColCheckTip);
    public const string integExprCol = nameof(integExprCol);
    public const string integColSql = nameof(integColSql);
    public const string integAddRow = nameof(integAddRow);
    public const string integDelRow = nameof(integDelRow);
    public const string integMoveUp = nameof(integMoveUp);
    public const string integCheckRef = nameof(integCheckRef);
    public const string integCheckRefTip = nameof(integCheckRefTip);
    public const string hlMapFields = nameof(hlMapFields);
    public const string hlMapFieldsTip = nameof(hlMapFieldsTip);
    public const string integPreviewEmpty = nameof(integPreviewEmpty);
    public const string utf8 = "utf-8";
    public const string utf8Bom = "utf-16";
    public const string srcArabic = "iso-8859-1";
    public const string win1256 = "windows-1252";
    public const string comma = ",";
    public const string semicolon = ";";
    public const string tab = "\\t";
    public const string pipe = "|";
    public const string hlAuto = "HL7 v2";
    public const string hlFhir = "FHIR";
    public const string hlTiss = "TISS";
    public static string srcJson => Localizer.Translate(nameof(srcJson));
    public static string integSourceCsv => Localizer.Translate(nameof(integSourceCsv));
    public const string hlRowOrAppend = "Patient";
    public const string hlRowResource = "Encounter";
    public const string fhirRowSegment = "Observation";
    public const string hlRowAndAppend = "Condition";
    public const string fhirRowSegAppend = "Procedure";
    public const string hlRowBuilding = "MedicationRequest";
    public const string fhirRowComponent = "DiagnosticReport";
    public const string hlRowReference = "AllergyIntolerance";
    public const string hlRowRefAppend = "Immunization";
    public const string hlRowSegment = "OBX";
    public const string hlRowSegAppend = "OBR";
    public const string hlRowField = "NTE";
    public const string hlRowComponent = "DG1";
    public const string hlRowSubcomponent = "PR1";
    public const string hlRowRepetition = "AL1";
    public const string hlRowRepAppend = "IN1";
    public const string hlRowValue = "NK1";
    public const string patternDefaultFlat = "*.hl7";
    public const string iuSelection = "*.json";
    public const string tissPatternDefault = "*.xml";
    public const string loadCmp = "";
    public const string exprBtn = "ƒx";
    public const string integPreview = "▶";
    public const string integLoad = "↻";

    /// <summary>Keys of the record viewer and editor.</summary>
    public static class Msg
    {
        public const string ViewRowTitle = "Msg.ViewRowTitle";
        public const string ViewColField = "Msg.ViewColField";
        public const string ViewColValue = "Msg.ViewColValue";
        public const string ViewNull = "Msg.ViewNull";
        public const string ZeroEmpty = "Msg.ZeroEmpty";
        public const string ButtonClose = "Msg.ButtonClose";
        public const string ViewBtnCopy = "Msg.ViewBtnCopy";
        public const string ViewBtnJson = "Msg.ViewBtnJson";
        public const string ViewBtnCard = "Msg.ViewBtnCard";
        public const string ViewBtnCSharp = "Msg.ViewBtnCSharp";
        public const string ViewBtnSql = "Msg.ViewBtnSql";
        public const string InsertRowTitle = "Msg.InsertRowTitle";
        public const string EditRowTitle = "Msg.EditRowTitle";
        public const string EditColType = "Msg.EditColType";
        public const string BtnOk = "Msg.BtnOk";
        public const string ButtonCancel = "Msg.ButtonCancel";
        public const string EditRowHintInsert = "Msg.EditRowHintInsert";
        public const string EditRowHint = "Msg.EditRowHint";
        public const string EditTypeMismatch = "Msg.EditTypeMismatch";
        public const string ViewValueTitle = "Msg.ViewValueTitle";
    }

    /// <summary>Keys and names of the main window, its menus and its tray icon.</summary>
    public static class Main
    {
        public static class Info
        {
            public const string Product = "DorvaRo";
        }

        public static class Api
        {
            public const string Autopaused = "Main.Api.Autopaused";
        }

        public static class Tray
        {
            public const string Open = "Main.Tray.Open";
            public const string RepeatsOffline = "Main.Tray.RepeatsOffline";
            public const string Api = "Main.Tray.Api";
            public const string SchedulesPause = "Main.Tray.SchedulesPause";
            public const string Exit = "Main.Tray.Exit";
            public const string SchedulesFailed = "Main.Tray.SchedulesFailed";
            public const string SchedulesPaused = "Main.Tray.SchedulesPaused";
            public const string SchedulesResumed = "Main.Tray.SchedulesResumed";
            public const string Summary = "Main.Tray.Summary";
            public const string FailureTitle = "Main.Tray.FailureTitle";
            public const string FailureBody = "Main.Tray.FailureBody";
        }

        public static class Menu
        {
            public const string Help = "Main.Menu.Help";
        }
    }
}
