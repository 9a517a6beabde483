using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace DorvaRo.Infrastructure.Update;

/// <summary>
/// The version history the program shows: the list embedded in the build, parsed by
/// <see cref="ReleaseHistoryJson"/>, newest first. Parsed once; a history that can't be read is an empty list.
/// </summary>
public sealed class HttpReleaseHistoryProvider(
    string embeddedJson,
    HttpClient http,
    string? licenseFingerprint,
    ILogger<HttpReleaseHistoryProvider>? log,
    Func<bool> isActivated) : IReleaseHistoryProvider
{
    private IReadOnlyList<ReleaseHistoryEntry>? _entries;

    public Task<IReadOnlyList<ReleaseHistoryEntry>> GetAsync(CancellationToken cancellationToken = default)
    {
        if (_entries is null)
        {
            _entries = ReleaseHistoryJson.Parse(embeddedJson);
            log?.LogDebug("Release history: {Count} versions (activated: {Activated})", _entries.Count, isActivated());
        }
        return Task.FromResult(_entries);
    }
}
