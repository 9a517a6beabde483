using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services;

public sealed class ProfileService : IProfileService
{
    private readonly IProfileRepository _repo;
    private readonly IProviderFactory _factory;
    private readonly INoSqlConnectorFactory? _noSql;

    public ProfileService(IProfileRepository repo, IProviderFactory factory,
        INoSqlConnectorFactory? noSql = null)
    {
        _repo = repo;
        _factory = factory;
        _noSql = noSql;
    }

    public Task<ConnectionProfile?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => _repo.GetByIdAsync(id, ct);

    public Task<List<ConnectionProfile>> GetAllAsync(CancellationToken ct = default)
        => _repo.GetAllAsync(ct);

    public int UnreadableSecretCount => _repo.UnreadableSecretCount;

    public async Task<ConnectionProfile> SaveAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        if (!profile.IsValid())
            throw new InvalidOperationException(Localizer.T("Profile.Invalid"));

        // The same logical connection must not be stored twice in one
        // environment. Reject before write.
        var all = await _repo.GetAllAsync(ct);
        if (ProfileLookup.IdentityTaken(all, profile.Environment, profile.Name, profile.Id))
            throw new InvalidOperationException(Localizer.T(
                "Profile.DuplicateIdentity", profile.Name.Trim(), profile.NormalizedEnvironment));

        await _repo.SaveAsync(profile, ct);
        return profile;
    }

    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var existing = await _repo.GetByIdAsync(id, ct);
        // An unknown id returns false without calling delete on the repository.
        if (existing == null) return false;

        await _repo.DeleteAsync(id, ct);
        return true;
    }

    /// <summary>
    /// Upper bound for a single connection test, so a host that never
    /// answers cannot stall the test.
    /// </summary>
    public static TimeSpan TestLimit { get; set; } = TimeSpan.FromSeconds(30);

    private Task<ConnectionTestResult> InvokeProvider(ConnectionProfile profile, CancellationToken ct)
    {
        // NoSql types go to the connector only when one was supplied and supports the type.
        // Otherwise they fall through to the provider factory.
        if (DatabaseTypeInfo.IsNoSql(profile.Type) && _noSql?.Supports(profile.Type) == true)
            return _noSql.Get(profile.Type).TestAsync(profile, ct);

        var provider = _factory.GetProviderFor(profile);
        if (provider == null)
            return Task.FromResult(ConnectionTestResult.Fail(Localizer.T(
                "Test.ProviderUnavailable",
                DatabaseTypeInfo.DisplayName(profile.Type))));

        // Task.Run stops a provider that blocks before its first await from holding the caller, so
        // the time limit still applies to it.
        return Task.Run(() => provider.TestConnectionAsync(profile, ct), ct);
    }

    /// <summary>
    /// Localized hint for a failed test, or <c>null</c> when none applies.
    /// </summary>
    private static string? HintFor(DatabaseType type, string? error, bool timeout)
    {
        var key = ConnectionHints.HintKey(type, error, timeout);
        return key == null ? null : Localizer.T(key);
    }

    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        // The linked source lets the timeout cancel the provider without cancelling the caller's
        // token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var task = InvokeProvider(profile, cts.Token);

        // The delay watches the caller's token, not the linked one. A caller cancel therefore ends
        // the wait early and is rethrown below, not reported as a timeout.
        var first = await Task.WhenAny(task, Task.Delay(TestLimit, ct)).ConfigureAwait(false);
        if (first != task)
        {
            // Honour real cancellation as cancellation.
            ct.ThrowIfCancellationRequested();
            cts.Cancel();

            // A provider that ignores the token leaves `task` running;
            // observe its exception so a late fault does not go unobserved.
            _ = task.ContinueWith(t => t.Exception,
                TaskScheduler.Default);

            // The cast truncates, so a limit of 2.5 seconds is shown as 2.
            var message = Localizer.T("Test.Timeout", (int)TestLimit.TotalSeconds);
            return ConnectionTestResult.Fail(message)
                with { Hint = HintFor(profile.Type, message, timeout: true) };
        }

        var result = await task.ConfigureAwait(false);

        // A failed result without a hint gets one classified off the
        // error text itself.
        if (!result.Success && result.Hint == null)
            result = result with { Hint = HintFor(profile.Type, result.Error, timeout: false) };

        return result;
    }
}
