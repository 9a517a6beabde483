using System.Runtime.Versioning;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Infrastructure.Services
{
    [SupportedOSPlatform("windows")]
    public sealed class EncryptionService : IEncryptionService
    {
        public string Encrypt(string plainText) => SecretProtector.Protect(plainText);

        public string Decrypt(string protectedBase64) => SecretProtector.Unprotect(protectedBase64);

        public bool TryDecrypt(string protectedBase64, out string plainText)
        {
            plainText = null;
            try
            {
                plainText = Decrypt(protectedBase64);
                return !string.IsNullOrEmpty(plainText);
            }
            catch
            {
                return false;
            }
        }
    }
}
