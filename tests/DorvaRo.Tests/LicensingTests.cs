using System.Text;
using System.Text.Json;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Licensing.Api;
using DorvaRo.Licensing.Crypto;
using DorvaRo.Licensing.Hardware;
using DorvaRo.Licensing.Models;
using DorvaRo.Licensing.Services;
using DorvaRo.Licensing.Storage;
using DorvaRo.Stubs.LicenseServer;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace DorvaRo.Tests;

/// <summary>
/// The licence service as Program joins it. Signed licences come from a key pair made for one
/// test and handed to that test's verifier only; the program's embedded keys never verify them.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    private const string Email = "Buyer@Example.com";
    private static readonly HardwareSnapshot Machine = new("MB-4711", "6F1C2D3E-0000-4000-8000-123456789ABC", "DISK-99", "guid-1");
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dorvaro-lic-" + Guid.NewGuid().ToString("N"));
    private readonly AsymmetricCipherKeyPair _testKey = NewKeyPair();

    private string StoragePath => Path.Combine(_dir, "license.dat");

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task No_licence_is_the_Free_tier_with_the_row_cap_and_editions_map_to_tiers()
    {
        var service = NewService(new LicenseSignatureVerifier());
        await service.RefreshAsync();
        ILicenseGate gate = service;
        Assert.False(gate.IsActivated);
        Assert.Equal(TrialLimits.MaxRowsPerRun, gate.MaxRowsPerRun);
        Assert.Equal(100, gate.MaxRowsPerRun);
        Assert.Equal(LicenseTier.Free, service.Current.Tier);
        Assert.False(gate.Allows(Capability.UnlimitedRows));
        Assert.False((await service.UseMaintenanceGraceAsync()).Allowed);

        Assert.Equal(LicenseTier.Desktop, EditionCapabilities.TierFor("Standard"));
        Assert.Equal(LicenseTier.Server, EditionCapabilities.TierFor("server"));
        Assert.Equal(LicenseTier.Pro, EditionCapabilities.TierFor("pro"));

        var desktop = NewService(TestVerifier());
        Assert.True((await desktop.ActivateAsync(Email, Sign(Payload("standard")))).Ok);
        Assert.Null(desktop.MaxRowsPerRun);
        Assert.True(desktop.Allows(Capability.Replicator));
        Assert.False(desktop.Allows(Capability.Jobs));
        Assert.Equal(LicenseTier.Desktop, desktop.Current.Tier);
    }

    [Fact]
    public async Task Maintenance_grace_runs_for_the_edition_days_after_updates_end()
    {
        var desktop = NewService(TestVerifier());
        var payload = Payload("standard");
        payload.UpdatesUntil = DateTimeOffset.UtcNow.AddDays(-2);
        Assert.True((await desktop.ActivateAsync(Email, Sign(payload))).Ok);
        Assert.False(desktop.Current.UpdatesActive);
        Assert.Equal(new MaintenanceGrace(true, 3, MaintenanceGrace.DesktopDays), await desktop.UseMaintenanceGraceAsync());

        var server = NewService(TestVerifier(), Path.Combine(_dir, "server.dat"));
        payload = Payload("server");
        payload.UpdatesUntil = DateTimeOffset.UtcNow.AddDays(-20);
        Assert.True((await server.ActivateAsync(Email, Sign(payload))).Ok);
        Assert.Equal(new MaintenanceGrace(false, 0, MaintenanceGrace.ServerDays), await server.UseMaintenanceGraceAsync());
    }

    [Fact]
    public async Task Envelopes_not_signed_by_the_embedded_keys_or_changed_after_signing_are_rejected()
    {
        var key = Sign(Payload("server"));
        Assert.Equal(LicenseValidationStatus.Valid, TestVerifier().VerifySignature(key).Status);
        Assert.Equal(LicenseValidationStatus.InvalidSignature, new LicenseSignatureVerifier().VerifySignature(key).Status);

        var envelope = JsonSerializer.Deserialize<LicenseEnvelope>(Base64Url.Decode(key))!;
        var changed = Encoding.UTF8.GetString(Base64Url.Decode(envelope.Payload)).Replace("\"server\"", "\"pro\"");
        envelope.Payload = Base64Url.Encode(Encoding.UTF8.GetBytes(changed));
        var tampered = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(envelope));
        Assert.Equal(LicenseValidationStatus.InvalidSignature, TestVerifier().VerifySignature(tampered).Status);

        var service = NewService(new LicenseSignatureVerifier());
        var result = await service.ActivateAsync(Email, key);
        Assert.False(result.Ok);
        Assert.Equal(LicenseErrorCodes.LicenseInvalid, result.ErrorCode);
        Assert.False(service.IsActivated);
        Assert.Equal(100, service.MaxRowsPerRun);
        Assert.Null(new LocalLicenseStorage(StoragePath).Read());
    }

    [Fact]
    public async Task Activation_refused_by_the_licence_server_leaves_the_Free_tier()
    {
        var server = new RefusingLicenseServer();
        var service = NewService(new LicenseSignatureVerifier(), api: new HttpsLicenseApiClient(new HttpClient(server), null, "1.0.0"));
        var result = await service.ActivateOnlineAsync(Email, "CODE-1234");
        Assert.False(result.Ok);
        Assert.Equal(LicenseErrorCodes.ActivationInvalidCredentials, result.ErrorCode);
        Assert.EndsWith("/activate", Assert.Single(server.Requests));
        Assert.False(service.IsActivated);
        Assert.Equal(LicenseTier.Free, service.Current.Tier);
        Assert.Equal(100, service.MaxRowsPerRun);
        Assert.Null(new LocalLicenseStorage(StoragePath).Read());
    }

    [Fact]
    public async Task A_stored_licence_is_read_back_protected_and_verified_again_at_start()
    {
        var key = Sign(Payload("pro"));
        Assert.True((await NewService(TestVerifier()).ActivateAsync(Email, key)).Ok);
        Assert.DoesNotContain("Example", Encoding.UTF8.GetString(File.ReadAllBytes(StoragePath)));

        var stored = new LocalLicenseStorage(StoragePath).Read()!;
        Assert.Equal(key, stored.Key);
        Assert.Equal(Email, stored.Email);

        var restarted = NewService(TestVerifier());
        await restarted.RefreshAsync();
        Assert.Equal(LicenseTier.Pro, restarted.Current.Tier);
        Assert.Equal("L-1", restarted.Current.LicenseId);

        var otherMachine = NewService(TestVerifier(), hardware: Machine with { SystemUuid = "11111111-2222-4333-8444-555555555555", MachineGuid = "guid-2" });
        await otherMachine.RefreshAsync();
        Assert.False(otherMachine.IsActivated);

        var noWmi = NewService(TestVerifier(), hardware: HardwareSnapshot.Empty);
        await noWmi.RefreshAsync();
        Assert.False(noWmi.IsActivated);

        await restarted.DeactivateAsync();
        Assert.Null(new LocalLicenseStorage(StoragePath).Read());
    }

    private LicenseService NewService(LicenseSignatureVerifier verifier, string? path = null, ILicenseApiClient? api = null, HardwareSnapshot? hardware = null) =>
        new(new FixedHardware(hardware ?? Machine), new LocalLicenseStorage(path ?? StoragePath), verifier,
            api ?? new OfflineLicenseApiClient(), "1.0.0", null, "Test OS", "Professional");

    private static LicensePayload Payload(string edition) => new()
    {
        LicenseId = "L-1",
        ProductId = FingerprintGenerator.ProductId,
        EmailHash = FingerprintGenerator.EmailHash(Email),
        DeviceHash = FingerprintGenerator.DeviceHash(Machine),
        Edition = edition,
        IssuedUtc = DateTimeOffset.UtcNow.AddDays(-30),
        UpdatesUntil = DateTimeOffset.UtcNow.AddDays(300),
    };

    private LicenseSignatureVerifier TestVerifier() => new(new Dictionary<string, IReadOnlyList<string>>
    {
        ["dorvaro-2026-05"] = new[] { Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_testKey.Public).GetDerEncoded()) },
    });

    private string Sign(LicensePayload payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, _testKey.Private);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        var envelope = new LicenseEnvelope { KeyId = "dorvaro-2026-05", Payload = Base64Url.Encode(bytes), Signature = Base64Url.Encode(signer.GenerateSignature()) };
        return Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(envelope));
    }

    /// <summary>A licence service activated for one caller's test, with a key only that service's verifier trusts.</summary>
    internal static async Task<LicenseService> ActivatedAsync(string edition, string storagePath)
    {
        var tests = new LicensingTests();
        var service = new LicenseService(new FixedHardware(Machine), new LocalLicenseStorage(storagePath), tests.TestVerifier(),
            new OfflineLicenseApiClient(), "1.0.0", null, "Test OS", "Professional");
        Assert.True((await service.ActivateAsync(Email, tests.Sign(Payload(edition)))).Ok);
        return service;
    }

    private static AsymmetricCipherKeyPair NewKeyPair()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    private sealed class FixedHardware(HardwareSnapshot snapshot) : IHardwareIdentityProvider
    {
        public Task<HardwareSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) => Task.FromResult(snapshot);
    }
}
