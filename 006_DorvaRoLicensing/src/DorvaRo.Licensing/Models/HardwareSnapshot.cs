namespace DorvaRo.Licensing.Models;

/// <summary>Stable Windows hardware identifiers only: do not add MAC, IP, or volatile data.</summary>
public sealed record HardwareSnapshot(string? MotherboardSerial, string? SystemUuid, string? SystemDiskSerial, string? MachineGuid)
{
    /// <summary>Nonblocking fallback keeps licensing normally usable on unsupported hardware.</summary>
    public static HardwareSnapshot Empty { get; } = new(null, null, null, null);
    /// <summary>
    /// Whitespace-only fields count as missing. For example, a snapshot with only SystemUuid and
    /// MachineGuid filled gives 2, the minimum for IsSufficient.
    /// </summary>
    public int AvailableCount => (string.IsNullOrWhiteSpace(MotherboardSerial)?0:1) + (string.IsNullOrWhiteSpace(SystemUuid)?0:1) + (string.IsNullOrWhiteSpace(SystemDiskSerial)?0:1) + (string.IsNullOrWhiteSpace(MachineGuid)?0:1);
    /// <summary>Two surviving identifiers needed to absorb normal hardware replacement.</summary>
    public bool IsSufficient => AvailableCount >= 2;
}
