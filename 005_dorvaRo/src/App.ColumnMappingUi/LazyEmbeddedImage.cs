
/*
 * Loads the embedded image named by AssemblyKey.Value on first access and caches a bitmap of it,
 * or null when that resource is missing.
 */
namespace App.ColumnMappingUi;

internal static class LazyEmbeddedImage
{
    public static Image? Value => Lazy.Value;
    private static readonly System.Lazy<Image?> Lazy = new System.Lazy<Image?>(() =>
    {
        using Stream? stream = typeof(LazyEmbeddedImage).Assembly.GetManifestResourceStream(AssemblyKey.Value);
        if (stream == null) return null;
        using Image img = Image.FromStream(stream);
        // Copying into a new Bitmap detaches it from the stream, so both usings can dispose
        // safely.
        return new Bitmap(img);
    });
}
