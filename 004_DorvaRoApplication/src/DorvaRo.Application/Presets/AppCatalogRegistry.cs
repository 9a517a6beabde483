namespace DorvaRo.Application.Presets;

/// <summary>Fixed markers of the automation catalogue, by number.</summary>
internal static class AppCatalogRegistry
{
    /// <summary>The marker text numbered <paramref name="id"/>: 301 is the result of a table that was
    /// planned but not run.</summary>
    public static string s_AppCatalog_t(int id) => id switch
    {
        301 => "—",
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };
}
