
/*
 * Loads the small logo embedded resource on first access and caches a bitmap of it, or null if the
 * resource is missing.
 */
namespace App.ColumnMappingUi;

internal static class LazyBitmapImage
{
    public static Image? Value => Lazy.Value;
    private static readonly System.Lazy<Image?> Lazy = new System.Lazy<Image?>(() =>
    {
        using Stream? stream = typeof(LazyBitmapImage).Assembly.GetManifestResourceStream(AssemblyKey.LogoSmall);
        if (stream == null) return null;
        using Image img = Image.FromStream(stream);
        // The copy lets the stream and decoded image be disposed here; GDI+ images read from a
        // stream otherwise need the stream left open.
        return new Bitmap(img);
    });
}
