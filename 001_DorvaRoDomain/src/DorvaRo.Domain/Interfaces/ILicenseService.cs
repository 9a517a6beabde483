using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Validates the offline license and exposes the result to the whole app.</summary>
public interface ILicenseService : ILicenseGate
{
    /// <summary>Last snapshot; refreshed by <see cref="RefreshAsync"/>.</summary>
    LicenseSnapshot Current { get; }

    /// <summary>When the next online confirmation is due; null even while due if it cannot run yet.</summary>
    DateTimeOffset? OnlineConfirmationDueUtc { get; }

    /// <summary>True when a confirmation attempt is warranted right now. The website adds no calls.</summary>
    bool NeedsOnlineConfirmation { get; }

    /// <summary>True when a confirmation attempt can run now: the interval elapsed and the website address is known.</summary>
    bool CanRecheckOnline { get; }

    /// <summary>Raised after activation, deactivation and (once) an online confirmation change the state.</summary>
    event Action? Changed;

    /// <summary>Re-reads the license from disk and recomputes the state without touching the network.</summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>The simple path: calls the activation endpoint, validates what comes back and stores the license.</summary>
    Task<LicenseActivationResult> ActivateOnlineAsync(string email, string activationCode, CancellationToken cancellationToken = default);

    /// <summary>Installs a pasted key for the given email, then validates it, then makes it current.</summary>
    Task<LicenseActivationResult> ActivateAsync(string email, string licenseKey, CancellationToken cancellationToken = default);

    /// <summary>Builds the activation request text from an email and this computer's ID, to be sent to the support channel.</summary>
    Task<string> BuildActivationRequestAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>Confirms the license with the licensing site. Restores the saved state when nothing answers.</summary>
    Task<LicenseOnlineCheck> CheckOnlineAsync(bool force = false, CancellationToken cancellationToken = default);

    /// <summary>Spends the single per-month maintenance grace to get past an unreachable site with the stored license intact.</summary>
    Task<MaintenanceGrace> UseMaintenanceGraceAsync(CancellationToken cancellationToken = default);

    /// <summary>Removes the downloaded license, the client record, the owner consent and the rolled usage counters.</summary>
    Task DeactivateAsync(CancellationToken cancellationToken = default);
}
