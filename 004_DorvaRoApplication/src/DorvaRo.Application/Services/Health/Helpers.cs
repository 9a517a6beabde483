using System.Text;

namespace DorvaRo.Application.Services.Health;

internal static class Helpers
{
    /// <summary>The text's bytes in the named encoding ("Latin-1", "UTF-8", "windows-1252", ...);
    /// a character the encoding lacks becomes '?'.</summary>
    public static byte[] Encode(string text, string encoding)
    {
        Encoding target;
        try { target = Encoding.GetEncoding(encoding); }
        catch (ArgumentException) { target = Encoding.GetEncoding(encoding.Replace("-", "")); }
        return target.GetBytes(text);
    }
}
