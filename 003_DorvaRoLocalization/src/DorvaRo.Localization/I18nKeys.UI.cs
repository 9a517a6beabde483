// Keys of I18nKeys that only the program (DorvaRo) uses, restored from its call sites.

namespace DorvaRo.Localization;

public static partial class I18nKeys
{
    public const string QueryTitleFormat = "query.title";
    public const string TableFilter = "query.tableFilter";
    public const string ParameterColumnName = "query.param.name";
    public const string ParameterColumnType = "query.param.type";
    public const string ParameterColumnValue = "query.param.value";
    public const string QueryParamHint = "query.param.hint";
    public const string QueryTest = "query.test";
    public const string Cancel = "Common.Cancel";
    public const string OpenFile = "query.open";
    public const string QueryOpenHint = "query.open.hint";
    public const string SaveFile = "query.save";
    public const string QuerySaveHint = "query.save.hint";
    public const string QueryFormat = "query.format";
    public const string QueryFormatHint = "query.format.hint";
    public const string QueryValidate = "query.validate";
    public const string QueryValidateHint = "query.validate.hint";
    public const string SectionTables = "query.section.tables";
    public const string SectionParameters = "query.section.parameters";
    public const string SectionQuery = "query.section.query";
    public const string SectionResult = "query.section.result";
    public static string OK => Localizer.Translate("Common.OK");
    public const string QueryLoadingTables = "query.loadingTables";
    public const string QueryTablesLoaded = "query.tablesLoaded";
    public const string QueryTablesFailed = "query.tablesFailed";
    public static string QueryLoading => Localizer.Translate("query.loading");
    public const string QueryColumnsFailed = "query.columnsFailed";
    public const string QueryRebuild = "query.rebuild";
    public const string QueryTableStar = "query.tableStar";
    public const string QueryColWhere = "query.colWhere";
    public const string QueryColOrderBy = "query.colOrderBy";
    public const string QueryReadOnlyOnly = "query.readOnlyOnly";
    public const string QueryValidated = "query.validated";
    public const string QueryFileFilter = "query.fileFilter";
    public const string QueryRunning = "query.running";
    public const string QueryTestResult = "query.testResult";
    public const string QueryTestCancelled = "query.testCancelled";
}
