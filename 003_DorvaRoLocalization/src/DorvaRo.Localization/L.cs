using System.Collections.Generic;
using System.Globalization;

namespace DorvaRo.Localization;

/// <summary>The short name most callers use for <see cref="Localizer"/>: the same facade, and the keys its callers name.</summary>
public static partial class L
{
    public static string T(string key) => Localizer.Translate(key);
    public static string T(string key, params object[] args) => Localizer.Translate(key, args);
    public static string T(Enum key, params object[] args) => Localizer.T(key, args);
    public static string UiFont => Localizer.UiFont;
    public static CultureInfo Culture => Localizer.Culture;
    public static IReadOnlyList<(string Code, string Name)> Supported => Localizer.Supported;
    public static void SetCulture(string code) => Localizer.SetCulture(code);
    public static string Field(string englishLabel) => Localizer.Field(englishLabel);
    public static string Hint(string englishHint) => Localizer.Hint(englishHint);

    // Keys of the Domain's validation messages.
    public const string Source_profile_Required = nameof(Source_profile_Required);
    public const string Target_profile_Required = nameof(Target_profile_Required);
    public const string Source_database_link_Required = nameof(Source_database_link_Required);
    public const string Source_table_Required = nameof(Source_table_Required);
    public const string Source_file_not_found_on_disk = nameof(Source_file_not_found_on_disk);
    public const string Destination_table_not_specified = nameof(Destination_table_not_specified);
    public const string Source_SQL_query_Required = nameof(Source_SQL_query_Required);
    public const string Destination_table_Required = nameof(Destination_table_Required);
    public const string Key_column_Required = nameof(Key_column_Required);
    public const string Page_size_must_be_positive = nameof(Page_size_must_be_positive);
    public const string Watermark_incremental_sync_only_applies_to_Append = nameof(Watermark_incremental_sync_only_applies_to_Append);
}
