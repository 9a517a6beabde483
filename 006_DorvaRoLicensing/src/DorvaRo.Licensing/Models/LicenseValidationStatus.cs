namespace DorvaRo.Licensing.Models;

/// <summary>
/// Deterministic validation failures. Every path returns one of these
/// explicit statuses; nothing falls through to "valid" on error.
/// </summary>
public enum LicenseValidationStatus
{
    /// <summary>
    /// Valid is value zero, so a default-initialized status reads as Valid; assign every result
    /// explicitly.
    /// </summary>
    Valid,
    Missing,
    Malformed,
    InvalidSignature,
    UnknownKey,
    WrongProduct,
    WrongEmail,
    WrongDevice,
    WrongEdition,
    Expired,
    HardwareUnavailable,
    OutdatedLicense,
}
