
namespace App.ColumnMappingUi;

internal static class LazyEmbeddedImage
{
    public static Image? Value => Lazy.Value;
    private static readonly System.Lazy<Image?> Lazy = new System.Lazy<Image?>(() =>
    {
        using Stream? stream = typeof(LazyEmbeddedImage).Assembly.GetManifestResourceStream(AssemblyKey.Value);
        return stream == null ? null : Image.FromStream(stream);
    });
}
