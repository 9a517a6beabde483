namespace DorvaRo.Licensing.Models;

/// <summary>Review-only safety hashes; never included in the editable request blob.</summary>
public sealed record DeviceFingerprint(string DeviceHash, string EmailHash, string ActivationHash, string RequestCode);
