namespace DorvaRo.Licensing.Models;

/// <summary>Payload is authenticated only when Status is Valid.</summary>
public sealed record LicenseValidationResult(LicenseValidationStatus Status, LicensePayload? Payload)
{
    public bool IsValid => Status == LicenseValidationStatus.Valid;
    /// <summary>
    /// Failure results never carry a payload, so callers can't read one unless Status is Valid.
    /// </summary>
    public static LicenseValidationResult Fail(LicenseValidationStatus status) => new(status, null);
}
