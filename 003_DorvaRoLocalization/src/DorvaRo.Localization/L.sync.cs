namespace DorvaRo.Localization;

public static partial class L
{
    /// <summary>Key of the message for key columns that hold NULL, which keyset paging cannot read past.</summary>
    public const string IdExportKeysetNullKey = "export.keyset.nullKey";
}
