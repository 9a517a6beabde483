using System.Text.Json;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Licensing.Api;
using DorvaRo.Licensing.Crypto;
using DorvaRo.Licensing.Hardware;
using DorvaRo.Licensing.Models;
using DorvaRo.Licensing.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorvaRo.Licensing.Services;

/// <summary>
/// The licence as the whole app sees it, and the gate the services ask. A licence counts only
/// when its envelope verifies against the embedded keys and its payload is bound to this
/// product, the stored email and this computer's hardware, and has not expired. Anything else,
/// including no licence, unreadable hardware and an unreachable server, is the Free tier
/// (<see cref="LicenseSnapshot.Trial"/>): no capability, <see cref="TrialLimits.MaxRowsPerRun"/>
/// rows per run, no time limit.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>How long an online activation goes before it asks the server to confirm it.</summary>
    public static readonly TimeSpan OnlineConfirmationInterval = TimeSpan.FromDays(30);

    /// <summary>A manual online check may run once a day.</summary>
    public static readonly TimeSpan ManualCheckInterval = TimeSpan.FromDays(1);

    private readonly IHardwareIdentityProvider _hardware;
    private readonly ILicenseStorage _storage;
    private readonly LicenseSignatureVerifier _verifier;
    private readonly ILicenseApiClient _api;
    private readonly string _appVersion;
    private readonly ILogger _log;
    private readonly string _osDescription;
    private readonly string _windowsEdition;
    private HardwareSnapshot? _hardwareSnapshot;
    private volatile StoredLicense? _stored;
    private volatile LicenseSnapshot _current = LicenseSnapshot.Trial();

    /// <param name="windowsEdition">The Windows edition (Program passes <c>WindowsEdition.Detect()</c>); sent with activation requests.</param>
    public LicenseService(
        IHardwareIdentityProvider hardware,
        ILicenseStorage storage,
        LicenseSignatureVerifier verifier,
        ILicenseApiClient api,
        string appVersion,
        ILogger? logger = null,
        string? osDescription = null,
        string? windowsEdition = null)
    {
        _hardware = hardware;
        _storage = storage;
        _verifier = verifier;
        _api = api;
        _appVersion = appVersion ?? "";
        _log = logger ?? NullLogger.Instance;
        _osDescription = osDescription ?? "";
        _windowsEdition = windowsEdition ?? "";
    }

    public event Action? Changed;

    public LicenseSnapshot Current => _current;

    public bool IsActivated => _current.IsActivated;

    public int? MaxRowsPerRun => _current.MaxRowsPerRun;

    public bool Allows(Capability capability) => _current.Allows(capability);

    public DateTimeOffset? OnlineConfirmationDueUtc =>
        _current.IsActivated && _stored is { } s && HasActivation(s)
            ? (s.LastValidatedUtc ?? s.ActivatedUtc) + OnlineConfirmationInterval
            : null;

    public bool NeedsOnlineConfirmation => OnlineConfirmationDueUtc is { } due && due <= _current.Now;

    public bool CanRecheckOnline =>
        _current.IsActivated && _stored is { } s && HasActivation(s) &&
        !(s.LastOnlineCheckUtc is { } last && _current.Now - last < ManualCheckInterval);

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        StoredLicense? stored;
        try
        {
            stored = _storage.Read();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("The stored licence could not be read ({Reason}); running as Free.", ex.Message);
            stored = null;
        }

        if (stored is null || string.IsNullOrWhiteSpace(stored.Key))
        {
            SetState(null, LicenseSnapshot.Trial(nameof(LicenseValidationStatus.Missing)));
            return;
        }

        var check = await ValidateKeyAsync(stored.Key, stored.Email, stored.ClockFloorUtc, cancellationToken).ConfigureAwait(false);
        if (!check.IsValid)
            _log.LogWarning("The stored licence did not pass the check: {Status}; running as Free.", check.Status);
        SetState(check.IsValid ? stored : null, SnapshotOf(stored, check));
    }

    public async Task<LicenseActivationResult> ActivateAsync(string email, string licenseKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
            return new LicenseActivationResult(false, "Enter the email the licence was issued to.", ErrorCode: LicenseErrorCodes.NoEmail);
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LicenseActivationResult(false, "Paste the licence key.", ErrorCode: LicenseErrorCodes.LicenseInvalid);

        var stored = new StoredLicense
        {
            Key = licenseKey.Trim(),
            Email = email.Trim(),
            InstallationId = _stored?.InstallationId ?? NewInstallationId(),
            ActivatedUtc = DateTimeOffset.UtcNow,
        };
        return await InstallAsync(stored, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseActivationResult> ActivateOnlineAsync(string email, string activationCode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
            return new LicenseActivationResult(false, "Enter the email of the purchase.", ErrorCode: LicenseErrorCodes.NoEmail);
        if (string.IsNullOrWhiteSpace(activationCode))
            return new LicenseActivationResult(false, "Enter the activation code.", ErrorCode: LicenseErrorCodes.ActivationInvalidCredentials);

        var hardware = await ReadHardwareAsync(cancellationToken).ConfigureAwait(false);
        if (!hardware.IsSufficient)
            return HardwareUnavailable();

        var fingerprint = FingerprintGenerator.Create(hardware, email);
        var installationId = _stored?.InstallationId ?? NewInstallationId();
        var request = new OnlineActivationRequest(
            FingerprintGenerator.ProductId, _windowsEdition, email.Trim(), activationCode.Trim(),
            installationId, fingerprint.DeviceHash, _appVersion);

        ActivationApiResult answer;
        try
        {
            answer = await _api.ActivateAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Licence activation failed before the server answered.");
            answer = ActivationApiResult.Offline();
        }

        if (!answer.Reachable)
            return new LicenseActivationResult(false, "The licensing server could not be reached.", OfferManual: true, ErrorCode: LicenseErrorCodes.ActivationUnavailable);

        if (!answer.Ok)
        {
            var code = ActivationErrorCode(answer.ErrorCode);
            _log.LogWarning("Licence activation refused by the server: {Error}", answer.ErrorCode ?? answer.Status);
            return new LicenseActivationResult(false, answer.Message ?? "The licensing server refused the activation.",
                OfferManual: code == LicenseErrorCodes.ActivationLimitReached, ErrorCode: code);
        }

        var stored = new StoredLicense
        {
            Key = answer.LicenseEnvelope!,
            Email = email.Trim(),
            ActivationId = answer.ActivationId,
            DeviceToken = answer.DeviceToken,
            InstallationId = installationId,
            ActivatedUtc = DateTimeOffset.UtcNow,
            LastValidatedUtc = DateTimeOffset.UtcNow,
        };
        return await InstallAsync(stored, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The request as indented JSON. Throws when the hardware identity cannot be read.</summary>
    public async Task<string> BuildActivationRequestAsync(string email, CancellationToken cancellationToken = default)
    {
        var hardware = await ReadHardwareAsync(cancellationToken).ConfigureAwait(false);
        if (!hardware.IsSufficient) throw new InvalidOperationException(HardwareUnavailable().UserMessage);
        var fingerprint = FingerprintGenerator.Create(hardware, email);
        var blob = new ActivationRequestBlob
        {
            ProductId = FingerprintGenerator.ProductId,
            ActivationCode = "",
            Email = email.Trim(),
            EmailHash = fingerprint.EmailHash,
            DeviceHash = fingerprint.DeviceHash,
            InstallationId = _stored?.InstallationId ?? NewInstallationId(),
            Os = _osDescription,
            DeviceFingerprint = fingerprint.DeviceHash,
            Edition = _windowsEdition,
            RequestCode = fingerprint.RequestCode,
            AppVersion = _appVersion,
        };
        return JsonSerializer.Serialize(blob, new JsonSerializerOptions { WriteIndented = true });
    }

    public async Task<LicenseOnlineCheck> CheckOnlineAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        var stored = _stored;
        if (!_current.IsActivated || stored is null || !HasActivation(stored))
            return new LicenseOnlineCheck(LicenseOnlineCheckStatus.Skipped, stored?.LastValidatedUtc);

        if (force ? !CanRecheckOnline : !NeedsOnlineConfirmation)
            return new LicenseOnlineCheck(LicenseOnlineCheckStatus.Skipped, stored.LastValidatedUtc,
                force ? LicenseErrorCodes.OnlineRateLimited : null);

        var hardware = await ReadHardwareAsync(cancellationToken).ConfigureAwait(false);
        ValidationApiResult answer;
        try
        {
            answer = await _api.ValidateAsync(stored.ActivationId!, stored.DeviceToken!,
                hardware.IsSufficient ? FingerprintGenerator.DeviceHash(hardware) : "", _appVersion, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Licence validation failed before the server answered.");
            answer = ValidationApiResult.Offline();
        }

        stored.LastOnlineCheckUtc = DateTimeOffset.UtcNow;

        if (answer.Rejected)
        {
            _log.LogWarning("The licensing server no longer holds this activation ({Error}); the licence is removed.", answer.ErrorCode);
            TryStorage(_storage.Clear);
            SetState(null, LicenseSnapshot.Trial(LicenseErrorCodes.Revoked));
            Changed?.Invoke();
            return new LicenseOnlineCheck(LicenseOnlineCheckStatus.Revoked, stored.LastValidatedUtc, LicenseErrorCodes.Revoked);
        }

        if (answer.Active)
        {
            var renewed = Copy(stored);
            renewed.Key = answer.LicenseEnvelope!;
            var check = await ValidateKeyAsync(renewed.Key, renewed.Email, renewed.ClockFloorUtc, cancellationToken).ConfigureAwait(false);
            if (check.IsValid)
            {
                renewed.LastValidatedUtc = DateTimeOffset.UtcNow;
                renewed.ClockFloorUtc = Latest(renewed.ClockFloorUtc, check.Payload!.IssuedUtc);
                TryStorage(() => _storage.Write(renewed));
                SetState(renewed, SnapshotOf(renewed, check));
                Changed?.Invoke();
                return new LicenseOnlineCheck(LicenseOnlineCheckStatus.Valid, renewed.LastValidatedUtc);
            }

            _log.LogWarning("The server's licence envelope did not pass the check: {Status}; the stored licence is kept.", check.Status);
        }

        TryStorage(() => _storage.Write(stored));
        return new LicenseOnlineCheck(LicenseOnlineCheckStatus.Unreachable, stored.LastValidatedUtc,
            answer.Active ? LicenseErrorCodes.LicenseInvalid : answer.ErrorCode);
    }

    /// <summary>
    /// After the updates period ends, an activated licence keeps running for
    /// <see cref="MaintenanceGrace.DaysFor"/> days. Spending it writes today as the clock floor,
    /// so setting the clock back afterwards does not reopen the period.
    /// </summary>
    public Task<MaintenanceGrace> UseMaintenanceGraceAsync(CancellationToken cancellationToken = default)
    {
        var state = _current;
        var maxDays = MaintenanceGrace.DaysFor(state.EditionCode);
        if (!state.IsActivated)
            return Task.FromResult(new MaintenanceGrace(false, 0, maxDays));
        if (state.UpdatesActive)
            return Task.FromResult(new MaintenanceGrace(true, maxDays, maxDays));

        var now = state.Now;
        if (_stored is { } stored && (stored.ClockFloorUtc is not { } floor || floor < now))
        {
            var floored = Copy(stored);
            floored.ClockFloorUtc = now;
            TryStorage(() => _storage.Write(floored));
            SetState(floored, state with { ClockFloorUtc = now });
        }

        var left = state.UpdatesUntilUtc!.Value.AddDays(maxDays) - now;
        var daysLeft = left > TimeSpan.Zero ? Math.Min(maxDays, (int)Math.Ceiling(left.TotalDays)) : 0;
        return Task.FromResult(new MaintenanceGrace(daysLeft > 0, daysLeft, maxDays));
    }

    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        var stored = _stored;
        if (stored is not null && HasActivation(stored))
        {
            try
            {
                var answer = await _api.DeactivateAsync(stored.ActivationId!, stored.DeviceToken!, cancellationToken).ConfigureAwait(false);
                if (!answer.Deactivated)
                    _log.LogWarning("The licensing server did not release the activation ({Error}).", answer.ErrorCode ?? "offline");
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _log.LogWarning(ex, "Licence deactivation failed before the server answered.");
            }
        }

        TryStorage(_storage.Clear);
        SetState(null, LicenseSnapshot.Trial(nameof(LicenseValidationStatus.Missing)));
        Changed?.Invoke();
    }

    private async Task<LicenseActivationResult> InstallAsync(StoredLicense stored, CancellationToken cancellationToken)
    {
        var check = await ValidateKeyAsync(stored.Key, stored.Email, null, cancellationToken).ConfigureAwait(false);
        if (!check.IsValid)
        {
            _log.LogWarning("Licence not activated: {Status}", check.Status);
            return check.Status == LicenseValidationStatus.HardwareUnavailable
                ? HardwareUnavailable()
                : new LicenseActivationResult(false, Describe(check.Status), ErrorCode: LicenseErrorCodes.LicenseInvalid);
        }

        stored.ClockFloorUtc = Latest(stored.ClockFloorUtc, check.Payload!.IssuedUtc);
        try
        {
            _storage.Write(stored);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            _log.LogError(ex, "The licence could not be saved.");
            return new LicenseActivationResult(false, "The licence is valid but could not be saved on this computer: " + ex.Message);
        }

        SetState(stored, SnapshotOf(stored, check));
        Changed?.Invoke();
        return new LicenseActivationResult(true, "Licence activated.");
    }

    /// <summary>Signature, then product, email, device and expiry. Every failure is explicit.</summary>
    private async Task<LicenseValidationResult> ValidateKeyAsync(string key, string email, DateTimeOffset? clockFloor, CancellationToken cancellationToken)
    {
        var signed = _verifier.VerifySignature(key);
        if (!signed.IsValid) return signed;

        var payload = signed.Payload!;
        if (!string.Equals(payload.ProductId, FingerprintGenerator.ProductId, StringComparison.OrdinalIgnoreCase))
            return LicenseValidationResult.Fail(LicenseValidationStatus.WrongProduct);
        if (string.IsNullOrWhiteSpace(email) ||
            !string.Equals(payload.EmailHash, FingerprintGenerator.EmailHash(email), StringComparison.OrdinalIgnoreCase))
            return LicenseValidationResult.Fail(LicenseValidationStatus.WrongEmail);

        var hardware = await ReadHardwareAsync(cancellationToken).ConfigureAwait(false);
        if (!hardware.IsSufficient)
            return LicenseValidationResult.Fail(LicenseValidationStatus.HardwareUnavailable);
        if (!string.Equals(payload.DeviceHash, FingerprintGenerator.DeviceHashV2(hardware), StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(payload.DeviceHash, FingerprintGenerator.DeviceHashV1(hardware), StringComparison.OrdinalIgnoreCase))
            return LicenseValidationResult.Fail(LicenseValidationStatus.WrongDevice);

        var now = Latest(Latest(clockFloor, payload.IssuedUtc), DateTimeOffset.UtcNow)!.Value;
        if (payload.ExpiresUtc is { } expires && expires <= now)
            return LicenseValidationResult.Fail(LicenseValidationStatus.Expired);

        return signed;
    }

    /// <summary>Read once per run; a provider that fails (no WMI) gives the empty identity, never an error.</summary>
    private async Task<HardwareSnapshot> ReadHardwareAsync(CancellationToken cancellationToken)
    {
        if (_hardwareSnapshot is { } known) return known;
        try
        {
            _hardwareSnapshot = await _hardware.GetSnapshotAsync(cancellationToken).ConfigureAwait(false) ?? HardwareSnapshot.Empty;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _log.LogWarning("The hardware identity could not be read ({Reason}).", ex.Message);
            _hardwareSnapshot = HardwareSnapshot.Empty;
        }

        if (!_hardwareSnapshot.IsSufficient)
            _log.LogWarning("Fewer than two hardware identifiers are readable: no licence can be bound to this computer.");
        return _hardwareSnapshot;
    }

    private static LicenseSnapshot SnapshotOf(StoredLicense stored, LicenseValidationResult check)
    {
        if (!check.IsValid) return LicenseSnapshot.Trial(check.Status.ToString());
        var p = check.Payload!;
        return new LicenseSnapshot(LicenseEdition.Full, p.LicenseId, stored.Email, p.IssuedUtc, p.ExpiresUtc, null,
            p.UpdatesUntil, p.Edition, p.DeviceLimit, Latest(stored.ClockFloorUtc, p.IssuedUtc));
    }

    private void SetState(StoredLicense? stored, LicenseSnapshot snapshot)
    {
        _stored = stored;
        _current = snapshot;
    }

    private void TryStorage(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            _log.LogWarning("The licence storage could not be updated ({Reason}).", ex.Message);
        }
    }

    private static LicenseActivationResult HardwareUnavailable() => new(false,
        "This computer's hardware identity could not be read, so no licence can be bound to it.",
        ErrorCode: LicenseErrorCodes.HardwareUnavailable);

    private static string ActivationErrorCode(string? apiCode) => apiCode switch
    {
        ApiErrorCodes.InvalidCredentials => LicenseErrorCodes.ActivationInvalidCredentials,
        ApiErrorCodes.RateLimited => LicenseErrorCodes.ActivationRateLimited,
        ApiErrorCodes.SubscriptionInactive => LicenseErrorCodes.ActivationSubscriptionInactive,
        ApiErrorCodes.LicenseRevoked => LicenseErrorCodes.ActivationLicenseRevoked,
        ApiErrorCodes.ActivationLimitReached => LicenseErrorCodes.ActivationLimitReached,
        ApiErrorCodes.DeviceNotActive or ApiErrorCodes.NoActiveSeat => LicenseErrorCodes.ActivationRevoked,
        null or "" => LicenseErrorCodes.LicenseInvalid,
        _ => apiCode,
    };

    private static string Describe(LicenseValidationStatus status) => status switch
    {
        LicenseValidationStatus.Malformed or LicenseValidationStatus.Missing => "The licence key is not in the expected format.",
        LicenseValidationStatus.InvalidSignature or LicenseValidationStatus.UnknownKey => "The licence key's signature is not valid.",
        LicenseValidationStatus.WrongProduct => "The licence key is for another product.",
        LicenseValidationStatus.WrongEmail => "The licence key was issued to another email.",
        LicenseValidationStatus.WrongDevice => "The licence key was issued for another computer.",
        LicenseValidationStatus.Expired => "The licence has expired.",
        _ => "The licence key is not valid (" + status + ").",
    };

    private static bool HasActivation(StoredLicense stored) =>
        !string.IsNullOrWhiteSpace(stored.ActivationId) && !string.IsNullOrWhiteSpace(stored.DeviceToken);

    private static DateTimeOffset? Latest(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : b is null ? a : a > b ? a : b;

    private static string NewInstallationId() => Guid.NewGuid().ToString("N");

    private static StoredLicense Copy(StoredLicense s) => new()
    {
        Key = s.Key,
        Email = s.Email,
        ActivationId = s.ActivationId,
        DeviceToken = s.DeviceToken,
        InstallationId = s.InstallationId,
        ActivatedUtc = s.ActivatedUtc,
        LastOnlineCheckUtc = s.LastOnlineCheckUtc,
        LastValidatedUtc = s.LastValidatedUtc,
        ClockFloorUtc = s.ClockFloorUtc,
    };
}
