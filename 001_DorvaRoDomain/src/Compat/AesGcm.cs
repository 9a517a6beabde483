// .NET Framework 4.8 has no AesGcm, and Mono has no GCM mode. This gives the code's calls the same
// AES-GCM, done by BouncyCastle; a tag that does not verify throws CryptographicException, as AesGcm does.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
{
    private readonly byte[] _key = (byte[])key.Clone();

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag)
    {
        var output = Run(true, nonce, plaintext);
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, tagSizeInBytes);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
        try
        {
            var output = Run(false, nonce, input);
            Buffer.BlockCopy(output, 0, plaintext, 0, output.Length);
        }
        catch (InvalidCipherTextException ex)
        {
            throw new CryptographicException(ex.Message, ex);
        }
    }

    private byte[] Run(bool encrypt, byte[] nonce, byte[] input)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(_key), tagSizeInBytes * 8, nonce));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        var length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
