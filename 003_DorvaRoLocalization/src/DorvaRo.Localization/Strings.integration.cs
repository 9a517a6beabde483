namespace DorvaRo.Localization;

/// <summary>Keys of the file destination's fields and messages (labels and hints are read through
/// <see cref="Localizer.Field"/> / <see cref="Localizer.Hint"/>).</summary>
public static partial class Strings
{
    public const string FieldPath = nameof(FieldPath);
    public const string FieldPathHelp = nameof(FieldPathHelp);
    public const string FieldFormat = nameof(FieldFormat);
    public const string FieldFormatHelp = nameof(FieldFormatHelp);
    public const string FieldFileMode = nameof(FieldFileMode);
    public const string FieldFileModeHelp = nameof(FieldFileModeHelp);
    public const string FieldDelimiter = nameof(FieldDelimiter);
    public const string FieldDelimiterHelp = nameof(FieldDelimiterHelp);
    public const string FieldNeutralize = nameof(FieldNeutralize);
    public const string FieldNeutralizeHelp = nameof(FieldNeutralizeHelp);
    public const string DestinationFileDesc = nameof(DestinationFileDesc);
    public const string IntDestPathRequired = nameof(IntDestPathRequired);
    public const string IntDestPathNotAbsolute = nameof(IntDestPathNotAbsolute);
    public const string IntDestPathDirMissing = nameof(IntDestPathDirMissing);
    public const string IntDestFormatInvalid = nameof(IntDestFormatInvalid);
    public const string IntDestFileModeInvalid = nameof(IntDestFileModeInvalid);
    public const string IntDestDelimiterInvalid = nameof(IntDestDelimiterInvalid);
    public const string IntDestFileCsvColumnSet = nameof(IntDestFileCsvColumnSet);
    public const string IntDestWrittenToFile = nameof(IntDestWrittenToFile);
    public const string IntDestFileWriteFailed = nameof(IntDestFileWriteFailed);
}
