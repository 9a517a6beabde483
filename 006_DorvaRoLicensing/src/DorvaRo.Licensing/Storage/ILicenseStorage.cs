using DorvaRo.Licensing.Models;

namespace DorvaRo.Licensing.Storage;

/// <summary>
/// Machine-scoped, DPAPI-protected license persistence.
/// </summary>
public interface ILicenseStorage
{
    /// <summary>
    /// A null result means no license is stored, the Missing case.
    /// </summary>
    StoredLicense? Read();
    void Write(StoredLicense license);
    void Clear();
}
