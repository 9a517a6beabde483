using System.Text;

namespace ApiCompatibility;

internal static class EncodingResolver
{
    public static Encoding ResolveEncoding(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return new UTF8Encoding(false);
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(name.Trim());
        }
        catch (ArgumentException)
        {
            throw new InvalidOperationException(DorvaRo.Localization.Localizer.T("Csv.Encoding.Unknown", name!));
        }
    }
}
