/*
 * Converts bytes to and from URL-safe Base64 without padding: '+' and '/' map to '-' and '_', and
 * decoding restores the stripped '=' padding.
 */
namespace DorvaRo.Licensing.Crypto;

public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToBase64String(bytes.ToArray())
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static byte[] Decode(string value)
    {
        string normalized = value.Trim().Replace('-', '+').Replace('_', '/');

        // Unpadded Base64 never has a length remainder of 1, so that case throws; a 6-char input
        // gets '==' to make 8.
        string padded = (normalized.Length % 4) switch
        {
            2 => normalized + "==",
            3 => normalized + "=",
            0 => normalized,
            _ => throw new FormatException("Base64Url input has an invalid length.")
        };

        return Convert.FromBase64String(padded);
    }
}
