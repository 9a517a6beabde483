/*
 * Derives a device fingerprint by hashing the hardware identifiers and the normalized email
 * separately with SHA-256, then hashing both digests together under the V1 namespace prefix.
 * Create checks the snapshot and calls DeviceHash, which routes to the V2 layout that adds the
 * machine GUID. It also calls EmailHash, then turns the combined uppercase hex digest into a
 * short, grouped request code. DeviceHashV1 omits the machine GUID and is not called from Create.
 */
using System.Security.Cryptography;
using System.Text;
using DorvaRo.Licensing.Models;

namespace DorvaRo.Licensing.Crypto;

public static class FingerprintGenerator
{
    public const string ProductNamespace = "PELTAZO-DORVARO-LICENSE-V1";

    public const string ProductNamespaceV2 = "PELTAZO-DORVARO-LICENSE-V2";

    public const string ProductId = "dorvaro";

    public static string NormalizeEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new ArgumentException("Email is required.", nameof(email));
        }

        return email.Trim().ToLowerInvariant();
    }

    public static DeviceFingerprint Create(
        HardwareSnapshot hardware,
        string email)
    {
        if (hardware is null) throw new ArgumentNullException(nameof(hardware));

        if (!hardware.IsSufficient)
        {
            throw new InvalidOperationException(
                "At least one stable hardware identifier is required to generate a device fingerprint.");
        }

        string deviceHash = DeviceHash(hardware);
        string emailHash = EmailHash(email);

        // Changing this prefix or the ':' separators changes every ActivationHash and RequestCode
        // derived from it.
        string combinedHash = Sha256Hex(
            $"{ProductNamespace}:{emailHash}:{deviceHash}");

        return new DeviceFingerprint(
            DeviceHash: deviceHash,
            EmailHash: emailHash,
            ActivationHash: combinedHash,
            RequestCode: FormatRequestCode(combinedHash));
    }

    public static string EmailHash(string email)
    {
        return Sha256Hex(ProductNamespace + ":" + NormalizeEmail(email));
    }

    public static string DeviceHash(HardwareSnapshot hardware)
    {
        // Prefer the Machine GUID-aware hash for new licenses.
        return DeviceHashV2(hardware);
    }

    public static string DeviceHashV1(HardwareSnapshot hardware)
    {
        if (hardware is null) throw new ArgumentNullException(nameof(hardware));

        return Sha256Hex(
            $"{ProductNamespace}|{hardware.MotherboardSerial}|{hardware.SystemUuid}|{hardware.SystemDiskSerial}");
    }

    public static string DeviceHashV2(HardwareSnapshot hardware)
    {
        if (hardware is null) throw new ArgumentNullException(nameof(hardware));

        return Sha256Hex(
            $"{HardwareIdentityConstants.MachineGuidNamespace}|{hardware.MotherboardSerial}|{hardware.SystemUuid}|{hardware.SystemDiskSerial}|{hardware.MachineGuid}");
    }

    public static string Sha256Hex(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        byte[] hash = SHA256.HashData(bytes);

        // Convert.ToHexString yields uppercase hex, which is 64 characters for a SHA-256 digest.
        return Convert.ToHexString(hash);
    }

    public static string FormatRequestCode(string fullHashHex)
    {
        // Takes the first 32 hex characters and splits them into eight groups of four, so
        // 'ABCD1234…' becomes 'ABCD-1234-…'; input shorter than 32 characters throws.
        string shortHash = fullHashHex[..32];

        return string.Join(
            '-',
            Enumerable.Range(0, 8)
                .Select(index => shortHash.Substring(index * 4, 4)));
    }
}
