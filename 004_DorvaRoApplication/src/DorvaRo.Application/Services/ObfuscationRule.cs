namespace DorvaRo.Application.Services;

/// <summary>
/// The rule codes of the obfuscation map (<c>action:parameter</c>), as stored in
/// <c>SyncJob.Options["Obfuscation"]</c> and read by <see cref="ObfuscationMask"/>.
/// </summary>
internal static class ObfuscationRule
{
    public const string KeepOriginalRule = ObfuscationField.KeepOriginalValue;
    public const string MaskRule = ObfuscationField.ByTypeValue;

    public const string FirstCharsKey = "first";
    public const string FixedKey = "fixed";
    public const string TemplateKey = "template";
    public const string HashKey = "hash";
    public const string DigitsKey = "digits";
    public const string EmailKey = "email";
    public const string NullKey = "null";

    public const string FirstChars = FirstCharsKey + ":";
    public const string FixedParameterPrefix = FixedKey + ":";
    public const string TemplateParameterPrefix = TemplateKey + ":";
    public const string HashRule = HashKey + ":";
    public const string DigitsRule = DigitsKey + ":";
    public const string EmailRule = EmailKey + ":";
    public const string NullRule = NullKey + ":";

    /// <summary>Characters kept visible when no count is given.</summary>
    public const string KeepFirstDefaultParameter = "2";

    /// <summary>Replaced by the row's key value in fixed texts and templates.</summary>
    public const string OriginalPlaceholder = "@original";

    /// <summary>A short text that is no e-mail address, covered whole.</summary>
    public const string MaskedTextMask = "***";

    /// <summary>What follows the two characters kept of a longer text that is no e-mail address.</summary>
    public const string MaskedTextSuffix = "****";
}
