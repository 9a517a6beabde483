using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Returns the license key and email used to request a download, read from the current license.</summary>
public interface IUpdateCredentialProvider
{
    /// <summary>Always succeeds. Both values are empty when no license is loaded, and the website answers by email then.</summary>
    bool TryGet(out UpdateCredential credential);
}
