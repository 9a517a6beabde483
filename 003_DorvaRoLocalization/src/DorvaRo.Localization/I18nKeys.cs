namespace DorvaRo.Localization;

/// <summary>Resource keys of messages shared by the Domain, the Application and the program.</summary>
public static partial class I18nKeys
{
    public const string ValidationSourceProfile = "validation.sourceProfile";
    public const string ValidationSourceQuery = "validation.sourceQuery";
    public const string ValidationSourceTable = "validation.sourceTable";
    public const string ValidationKeyColumn = "validation.keyColumn";
    public const string ValidationDestTarget = "validation.destTarget";
    public const string ValidationDestObject = "validation.destObject";
    public const string ValidationPageSize = "validation.pageSize";
}
