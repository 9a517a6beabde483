using System.Security.Cryptography;
using System.Text;
using Sql;

namespace DorvaRo.Infrastructure.Services;

/// <summary>
/// DPAPI wrapper for sensitive data (e.g. connection passwords).
/// Data is encrypted with CurrentUser scope: only the user who
/// encrypted it can decrypt it, and only on the same machine.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class SecretProtector
{
    /// <summary>
    /// Fixed secondary entropy for DPAPI. Blobs only unprotect with these exact bytes, so changing
    /// it makes every stored secret undecryptable.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes(StringTable.Text82());

    public static string Protect(string plainText)
    {
        // Null or empty input is not encrypted and maps straight to the value that Unprotect
        // returns for an empty blob.
        if (string.IsNullOrEmpty(plainText)) return StringTable.Text19();
        byte[] data = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plainText),
            Entropy,
            DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// This turns a decrypt failure into the empty value. Use TryUnprotect to tell the two apart.
    /// </summary>
    public static string Unprotect(string protectedBase64)
        => TryUnprotect(protectedBase64, out string result) ? result : StringTable.Text19();

    /// <summary>
    /// Non-throwing variant: distinguishes a secret that could not be
    /// decrypted (corrupt blob / wrong user on this machine) from a genuinely
    /// empty one, so callers can surface a credential problem instead of a
    /// misleading "password not set" error.
    /// </summary>
    public static bool TryUnprotect(string protectedBase64, out string plainText)
    {
        // Assigned before any return so the failure path leaves this known value.
        plainText = StringTable.Text19();
        if (string.IsNullOrEmpty(protectedBase64)) return true; // genuine empty
        try
        {
            byte[] data = ProtectedData.Unprotect(
                Convert.FromBase64String(protectedBase64),
                Entropy,
                DataProtectionScope.CurrentUser);
            plainText = Encoding.UTF8.GetString(data);
            return true;
        }
        catch
        {
            // Catches malformed Base64 as well as DPAPI failures, such as another user or machine.
            return false;
        }
    }
}
