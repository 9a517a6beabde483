using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Asks the licensing site's update endpoint for the address of the right package for a version and format.</summary>
/// <remarks>That endpoint checks the edition and determines the package without exposing the checksum, size or GitHub address - and without downloading anything.</remarks>
public interface IUpdateLinkProvider
{
    /// <summary>
    /// The credential may carry an empty key and email when no license is loaded; the site then
    /// answers by email.
    /// </summary>
    Task<UpdateLinkResult> RequestAsync(string authUrl, UpdateCredential credential,
        string format, string version, CancellationToken cancellationToken = default);
}
