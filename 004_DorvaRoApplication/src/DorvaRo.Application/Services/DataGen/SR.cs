namespace DorvaRo.Application.Services.DataGen;

/// <summary>Resource keys of the data generator's messages.</summary>
internal static class SR
{
    public const string App_DataGenLicenseRequired = "App_DataGenLicenseRequired";
    public const string Gen_ModelEmpty = "Gen_ModelEmpty";
    public const string Gen_ModelFormatUnknown = "Gen_ModelFormatUnknown";
    public const string Gen_ModelJsonArrayNeeded = "Gen_ModelJsonArrayNeeded";
    public const string Gen_ModelJsonArrayElementsNeeded = "Gen_ModelJsonArrayElementsNeeded";
    public const string Gen_ModelJsonObjectNeeded = "Gen_ModelJsonObjectNeeded";
    public const string Gen_ModelCsvNeedsHeader = "Gen_ModelCsvNeedsHeader";
    public const string Gen_ModelXmlBad = "Gen_ModelXmlBad";
    public const string Gen_ModelXmlNeedsElements = "Gen_ModelXmlNeedsElements";
    public const string Gen_RowCountPositive = "Gen_RowCountPositive";
    public const string Gen_TypeUnsupported = "Gen_TypeUnsupported";
    public const string Gen_NotNullableWithNull = "Gen_NotNullableWithNull";
    public const string Gen_NotNullableWithDefault = "Gen_NotNullableWithDefault";
    public const string Gen_TextStrategyOnNonText = "Gen_TextStrategyOnNonText";
    public const string Gen_SequenceRequiresInteger = "Gen_SequenceRequiresInteger";
    public const string Gen_BadRange = "Gen_BadRange";
    public const string Gen_MaskNeedsDigit = "Gen_MaskNeedsDigit";
    public const string Gen_AlphaMaskNeedsSubstitution = "Gen_AlphaMaskNeedsSubstitution";
    public const string Gen_BadProbability = "Gen_BadProbability";
    public const string Gen_BadDateRange = "Gen_BadDateRange";
    public const string Gen_ChoiceNeedsList = "Gen_ChoiceNeedsList";
    public const string Gen_FixedValueNull = "Gen_FixedValueNull";
    public const string Gen_FkWithoutReference = "Gen_FkWithoutReference";
}
