namespace DorvaRo.Licensing;

/// <summary>Where the Windows hardware identity is read from, and the namespace of its hash.</summary>
public static class HardwareIdentityConstants
{
    /// <summary>Namespace of the Machine GUID-aware device hash (V2).</summary>
    public const string MachineGuidNamespace = "PELTAZO-DORVARO-LICENSE-V2";

    /// <summary>WMI namespace the queries run in (first argument of ManagementObjectSearcher).</summary>
    public const string WmiQueryLanguage = @"root\CIMV2";

    public const string BaseBoardScope = "SELECT SerialNumber FROM Win32_BaseBoard";
    public const string ComputerSystemProductScope = "SELECT UUID FROM Win32_ComputerSystemProduct";
    public const string PhysicalDiskScope = "SELECT SerialNumber FROM Win32_PhysicalMedia";
    public const string SerialNumberProperty = "SerialNumber";
    public const string UuidProperty = "UUID";

    public const string MachineGuidRegistryPath = @"SOFTWARE\Microsoft\Cryptography";
    public const string MachineGuidValueName = "MachineGuid";
}
