/*
 * Serializes connection profiles to UTF-8 JSON, encrypts them with AES-GCM under a key derived
 * from the passphrase by PBKDF2-SHA256, and writes a header followed by the ciphertext. Import
 * reads the same layout back. Both sides build the key from the shared constants and the salt
 * stored in the file, so changing Iterations, any length or the magic prefix stops older files
 * from opening. Key and plaintext buffers are zeroed once they are no longer needed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrokerDestinations;
using DorvaRo.Domain.Entities;
using Sql;

namespace DorvaRo.Infrastructure.Services;

/// <summary>
/// Export/Import of connection profiles as an encrypted JSON file
/// (AES-256-GCM with a PBKDF2-derived key).
///
/// File format (in order):
///   magic bytes
///   16 bytes salt
///   12 bytes nonce
///   16 bytes tag
///   N  bytes ciphertext (JSON UTF-8 of List&lt;ConnectionProfile&gt;)
/// </summary>
public static class ConfigPortability
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes(StringTable.Text81());
    /// <summary>
    /// PBKDF2 iteration count; a file exported under one value only decrypts under the same value.
    /// </summary>
    private const int Iterations = 210_000;
    private const int SaltLen = 16;
    private const int NonceLen = 12;
    private const int TagLen = 16;
    /// <summary>
    /// A 32-byte key selects AES-256.
    /// </summary>
    private const int KeyLen = 32;

    public static void Export(
        IEnumerable<ConnectionProfile> profiles,
        string filePath,
        string passphrase)
    {
        // A blank passphrase or one shorter than six characters is rejected before anything is
        // serialized or written.
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < 6)
            throw new ArgumentException(StringTable.Text78());

        string json = JsonSerializer.Serialize(profiles, JsonOptions.Compact);
        byte[] plain = Encoding.UTF8.GetBytes(json);

        byte[] salt = RandomNumberGenerator.GetBytes(SaltLen);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceLen);
        byte[] key = new Rfc2898DeriveBytes(
            passphrase, salt, Iterations, HashAlgorithmName.SHA256).GetBytes(KeyLen);

        // GCM adds no padding, so the ciphertext is exactly as long as the plaintext, and the tag
        // is produced separately.
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[TagLen];
        // The second argument fixes the tag size at 16 bytes, matching TagLen and the header slot
        // it is written to.
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, plain, cipher, tag);
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(plain);

        // File.Create truncates an existing file, so exporting to the same path replaces the
        // earlier export.
        using var fs = File.Create(filePath);
        fs.Write(Magic);
        fs.Write(salt);
        fs.Write(nonce);
        fs.Write(tag);
        fs.Write(cipher);
    }

    public static List<ConnectionProfile> Import(string filePath, string passphrase)
    {
        byte[] all = File.ReadAllBytes(filePath);
        // A file with a valid header and zero ciphertext bytes still passes this size check.
        int minSize = Magic.Length + SaltLen + NonceLen + TagLen;
        if (all.Length < minSize
            || !all.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException(StringTable.Text79());
        }

        // o walks the header: after the magic it advances 16, then 12, then 16 bytes, so the
        // ciphertext starts 44 bytes past the magic and runs to the end of the file.
        int o = Magic.Length;
        byte[] salt  = all.AsSpan(o, SaltLen).ToArray(); o += SaltLen;
        byte[] nonce = all.AsSpan(o, NonceLen).ToArray(); o += NonceLen;
        byte[] tag   = all.AsSpan(o, TagLen).ToArray(); o += TagLen;
        byte[] cipher = all.AsSpan(o).ToArray();

        byte[] key = new Rfc2898DeriveBytes(
            passphrase, salt, Iterations, HashAlgorithmName.SHA256).GetBytes(KeyLen);
        byte[] plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(key, 16);
            // A wrong passphrase, a changed byte or a truncated file all fail tag verification
            // here, and all of them become the same InvalidOperationException.
            aes.Decrypt(nonce, cipher, tag, plain);
        }
        catch (CryptographicException)
        {
            throw new InvalidOperationException(StringTable.Text80());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        string json = Encoding.UTF8.GetString(plain);
        CryptographicOperations.ZeroMemory(plain);
        // A JSON literal null deserializes to null, which is replaced by an empty list.
        return JsonSerializer.Deserialize<List<ConnectionProfile>>(json, JsonOptions.Compact)
               ?? [];
    }
}
