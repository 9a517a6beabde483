using System.Text;

namespace ApiCompatibility;

internal static class EncodingResolver
{
    public static Encoding ResolveEncoding(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return new UTF8Encoding(false);
        try
        {
            // .NET Framework and Mono know the code pages themselves; the provider is only a fallback, because
            // registering it on Mono breaks the HTTP stack's own encodings.
            try { return Encoding.GetEncoding(name.Trim()); }
            catch (ArgumentException) { }
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(name.Trim());
        }
        catch (ArgumentException)
        {
            throw new InvalidOperationException(DorvaRo.Localization.Localizer.T("Csv.Encoding.Unknown", name!));
        }
    }
}
