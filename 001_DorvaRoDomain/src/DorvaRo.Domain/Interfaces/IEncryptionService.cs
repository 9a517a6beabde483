namespace DorvaRo.Domain.Interfaces;

/// <summary>Protects local data at rest (connection passwords, GitHub token, and the document exports carry
/// when they are encrypted). Normal output stays readable, only the password-protected variants are sealed.</summary>
public interface IEncryptionService
{
    string Encrypt(string plainText);

    string Decrypt(string protectedBase64);

    /// <summary>
    /// Unlike Decrypt, failure comes back through the return value; plainText is assigned even
    /// then.
    /// </summary>
    bool TryDecrypt(string protectedBase64, out string plainText);
}
