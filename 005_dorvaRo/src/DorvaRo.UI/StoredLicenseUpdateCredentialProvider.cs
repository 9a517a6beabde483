/*
 * Turns the stored license into an update credential, reporting a missing license or a failed read
 * as a false result instead of an exception.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Licensing.Storage;

namespace DorvaRo.UI;

// Resolves update credentials from the already-activated license without performing any environment mutation.
public sealed class StoredLicenseUpdateCredentialProvider : IUpdateCredentialProvider
{
    private readonly ILicenseStorage _storage;

    public StoredLicenseUpdateCredentialProvider(ILicenseStorage storage) => _storage = storage;

    public bool TryGet(out UpdateCredential? credential)
    {
        credential = null;
        StoredLicense? license;
        // Only I/O and access errors are caught here; any other exception from storage reaches the
        // caller.
        try
        {
            license = _storage.Read();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return false; }
        if (license is null || string.IsNullOrWhiteSpace(license.Key)) return false;
        // A missing email becomes an empty string, but a blank key returns false.
        credential = new UpdateCredential(license.Key.Trim(), license.Email?.Trim() ?? string.Empty);
        return true;
    }
}
