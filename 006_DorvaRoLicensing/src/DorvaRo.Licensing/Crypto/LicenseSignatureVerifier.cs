using System.Security.Cryptography;
using System.Text.Json;
using DorvaRo.Licensing.Models;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace DorvaRo.Licensing.Crypto;

/// <summary>
/// Verifies the ECDSA P-256 signature on a PeltaZo DorvaRo license key. The public keys
/// embedded here correspond to the private key held by the PeltaZo licensing service, which
/// is the sole party able to mint valid licenses.
/// </summary>
public sealed class LicenseSignatureVerifier
{
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _publicKeys;

    /// <summary>
    /// The licensing service public keys, as Base64-encoded DER SubjectPublicKeyInfo,
    /// grouped by key id.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> EmbeddedPublicKeys = new Dictionary<string, IReadOnlyList<string>>
    {
        ["dorvaro-2026-05"] = new[]
        {
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAESEyFnZPe1Wh6ZBvC2KoTm+0V1DdwjOXf5SEOQaRWN4LzQWSPoOx2yFdFG4ikYzIpBwn2txGEgKEufmsJ5DLCYQ==",
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhh2NCuPBGkJ4rdpLn78x29z4Az8TCQbBJEgrCTEGnULB7GGA98MgsucWCQxpFMvfx9UUtjiL/chGImN9xmdgTg=="
        },
        ["dorvaro-2026-05-oldest"] = new[]
        {
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhh2NCuPBGkJ4rdpLn78x29z4Az8TCQbBJEgrCTEGnULB7GGA98MgsucWCQxpFMvfx9UUtjiL/chGImN9xmdgTg=="
        }
    };

    private static readonly JsonSerializerOptions PayloadJson = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <param name="publicKeys">
    /// Key id → list of Base64 SubjectPublicKeyInfo keys sharing that id. Safe to register
    /// multiple candidates per `kid` because claim binding still gates the final license
    /// decision. Defaults to <see cref="EmbeddedPublicKeys"/>; tests inject their own.
    /// </param>
    public LicenseSignatureVerifier(IReadOnlyDictionary<string, IReadOnlyList<string>>? publicKeys = null)
    {
        _publicKeys = publicKeys ?? EmbeddedPublicKeys;
    }

    /// <summary>True when at least one key candidate is configured, so verification is possible at all.</summary>
    public bool IsConfigured => _publicKeys.Count > 0;

    /// <summary>
    /// Verifies the license envelope signature and, on success, returns the decoded payload.
    /// Does not evaluate expiry, device binding or application scope — that is the service's job.
    /// </summary>
    public LicenseValidationResult VerifySignature(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return LicenseValidationResult.Fail(LicenseValidationStatus.Missing);
        }

        LicenseEnvelope? envelope;
        byte[] payloadBytes;

        try
        {
            byte[] envelopeBytes = Base64Url.Decode(licenseKey.Trim());
            envelope = JsonSerializer.Deserialize<LicenseEnvelope>(envelopeBytes, PayloadJson);

            if (envelope is null || string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature))
            {
                return LicenseValidationResult.Fail(LicenseValidationStatus.Malformed);
            }

            payloadBytes = Base64Url.Decode(envelope.Payload);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return LicenseValidationResult.Fail(LicenseValidationStatus.Malformed);
        }

        if (envelope.KeyId is null || !_publicKeys.TryGetValue(envelope.KeyId, out var publicKeyCandidates) || publicKeyCandidates.Count == 0)
        {
            // A license minted with a retired key id ends here.
            return LicenseValidationResult.Fail(LicenseValidationStatus.UnknownKey);
        }

        bool signatureValid;
        try
        {
            byte[] signatureBytes = Base64Url.Decode(envelope.Signature);
            signatureValid = VerifyInCandidates(publicKeyCandidates, payloadBytes, signatureBytes);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return LicenseValidationResult.Fail(LicenseValidationStatus.InvalidSignature);
        }

        if (!signatureValid)
        {
            return LicenseValidationResult.Fail(LicenseValidationStatus.InvalidSignature);
        }

        LicensePayload? payload;

        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, PayloadJson);
        }
        catch (JsonException)
        {
            return LicenseValidationResult.Fail(LicenseValidationStatus.Malformed);
        }

        return payload is null
            ? LicenseValidationResult.Fail(LicenseValidationStatus.Malformed)
            : new LicenseValidationResult(LicenseValidationStatus.Valid, payload);
    }

    /// <summary>
    /// Returns true when any candidate public key verifies the signature. Candidates that fail
    /// to import or verify are skipped so a stray invalid entry never blocks a valid signature.
    /// </summary>
    private static bool VerifyInCandidates(
        IReadOnlyList<string> publicKeyCandidates,
        byte[] payloadBytes,
        byte[] signatureBytes)
    {
        foreach (string candidate in publicKeyCandidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            try
            {
                // net48 has no ImportSubjectPublicKeyInfo and Mono no ECDSA: BouncyCastle verifies
                // the IEEE P1363 (r||s) signature that ES256 and ECDsa.VerifyData use.
                if (PublicKeyFactory.CreateKey(Convert.FromBase64String(candidate)) is not ECPublicKeyParameters key ||
                    key.Parameters.Curve.FieldSize != 256)
                {
                    continue;
                }

                ISigner signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
                signer.Init(false, key);
                signer.BlockUpdate(payloadBytes, 0, payloadBytes.Length);

                if (signer.VerifySignature(signatureBytes))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Malformed candidate or signature — try the next one.
            }
        }

        return false;
    }
}
