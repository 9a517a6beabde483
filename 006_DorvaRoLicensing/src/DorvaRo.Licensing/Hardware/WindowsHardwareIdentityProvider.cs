/*
 * Reads machine identifiers on Windows for device binding: the motherboard serial and system UUID
 * through single-property WMI queries, the serial of the physical drive behind the system volume,
 * and the MachineGuid registry value. GetSnapshotAsync runs all four reads on a thread-pool task,
 * passes each through HardwareValueNormalizer and returns them in a HardwareSnapshot. Each reader
 * catches its expected failures, logs a warning and returns an empty value, so one unreadable part
 * leaves a gap in the snapshot instead of failing the whole capture.
 */
using System.Management;
using System.Runtime.Versioning;
using DorvaRo.Licensing.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace DorvaRo.Licensing.Hardware;

[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareIdentityProvider : IHardwareIdentityProvider
{
    private readonly ILogger<WindowsHardwareIdentityProvider> _log;

    public WindowsHardwareIdentityProvider(ILogger<WindowsHardwareIdentityProvider>? logger = null)
    {
        // Without a logger, the warnings and the debug summary are discarded through the null
        // logger.
        _log = logger ?? NullLogger<WindowsHardwareIdentityProvider>.Instance;
    }

    public Task<HardwareSnapshot> GetSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Cancellation is checked only once, before the first read; a token cancelled
            // mid-capture does not stop the remaining WMI and registry calls.
            cancellationToken.ThrowIfCancellationRequested();

            string motherboard = HardwareValueNormalizer.Normalize(
                ReadWmiProperty(
                    HardwareIdentityConstants.BaseBoardScope,
                    HardwareIdentityConstants.SerialNumberProperty));

            string systemUuid = HardwareValueNormalizer.Normalize(
                ReadWmiProperty(
                    HardwareIdentityConstants.ComputerSystemProductScope,
                    HardwareIdentityConstants.UuidProperty));

            string diskSerial = HardwareValueNormalizer.Normalize(
                ReadSystemDiskSerial());

            string? machineGuid = HardwareValueNormalizer.Normalize(
                ReadMachineGuid());

            // Only whether each value is non-null is logged, never the identifiers themselves.
            _log.LogDebug(
                "Hardware identity captured. Motherboard: {MotherboardPresent}, Uuid: {UuidPresent}, DiskSerial: {DiskPresent}, MachineGuid: {GuidPresent}.",
                motherboard is not null ? "yes" : "no",
                systemUuid is not null ? "yes" : "no",
                diskSerial is not null ? "yes" : "no",
                machineGuid is not null ? "yes" : "no");

            return new HardwareSnapshot(
                motherboard,
                systemUuid,
                diskSerial,
                machineGuid);
        }, cancellationToken);
    }

    private string ReadMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same hive as a 64-bit one rather
            // than the redirected 32-bit view.
            using var hive = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Registry64);

            using var key = hive.OpenSubKey(HardwareIdentityConstants.MachineGuidRegistryPath);

            // A missing key and a value that is not a string both yield an empty string.
            return key?.GetValue(HardwareIdentityConstants.MachineGuidValueName) as string
                ?? string.Empty;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException ||
            ex is System.Security.SecurityException ||
            ex is IOException)
        {
            _log.LogWarning(
                "Machine GUID was not readable from the registry ({Reason}).",
                ex.Message);

            return string.Empty;
        }
    }

    private string ReadSystemDiskSerial()
    {
        try
        {
            // The root of the system directory minus its trailing backslash gives a drive id such
            // as 'C:', the form Win32_LogicalDisk.DeviceID takes; 'C:' is also used when no root
            // is found.
            string systemRoot = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') ?? "C:";

            string partitionQuery =
                "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + systemRoot + "'} WHERE AssocClass = Win32_LogicalDiskToPartition";

            using var partitions = new ManagementObjectSearcher(
                HardwareIdentityConstants.WmiQueryLanguage,
                partitionQuery);
            // Walks from logical disk to partition to physical drive through WMI associations and
            // returns the first non-blank drive serial. If none is found, control falls through to
            // the fallback query below.
            foreach (ManagementBaseObject partitionItem in partitions.Get())
            {
                using var partition = (ManagementObject)partitionItem;
                // The partition's relative WMI path serves as the object reference in the next
                // ASSOCIATORS query.
                string? deviceId = partition.Path?.RelativePath;

                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    continue;
                }

                string driveQuery =
                    "ASSOCIATORS OF {" + deviceId + "} WHERE AssocClass = Win32_DiskDrive";

                using var drives = new ManagementObjectSearcher(
                    HardwareIdentityConstants.WmiQueryLanguage,
                    driveQuery);
                foreach (ManagementBaseObject driveItem in drives.Get())
                {
                    using var drive = (ManagementObject)driveItem;
                    string? serial = drive["SerialNumber"]?.ToString();

                    if (!string.IsNullOrWhiteSpace(serial))
                    {
                        return serial;
                    }
                }
            }
        }
        catch (ManagementException ex)
        {
            _log.LogWarning("System disk probe failed with WMI exception {Code}; falling back to first fixed disk.", ex.ErrorCode);
        }
        catch (UnauthorizedAccessException)
        {
            _log.LogWarning("System disk probe denied; falling back to first fixed disk.");
        }
        catch (Exception ex) when (ex is NotImplementedException or PlatformNotSupportedException or ArgumentException)
        {
            // No WMI (Mono) or no Windows system drive: the part stays unread.
            _log.LogWarning("System disk probe unavailable ({Reason}); falling back to first fixed disk.", ex.GetType().Name);
        }

        // Reached after any handled failure or when no serial turned up; it queries the
        // physical-disk scope and takes the first object's serial number.
        return ReadWmiProperty(
            HardwareIdentityConstants.PhysicalDiskScope,
            HardwareIdentityConstants.SerialNumberProperty);
    }

    private string ReadWmiProperty(string scope, string propertyName)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                HardwareIdentityConstants.WmiQueryLanguage,
                scope);

            // Only the first result is read: the return inside the loop ends enumeration after one
            // object, and an empty result set leads to the empty string below.
            foreach (ManagementBaseObject item in searcher.Get())
            {
                using var management = (ManagementObject)item;
                // A null property value becomes an empty string, the same as a failed query.
                return management[propertyName]?.ToString() ?? string.Empty;
            }
        }
        catch (ManagementException ex)
        {
            _log.LogWarning(
                "WMI query against {Scope} failed with exception {Code}.",
                scope,
                ex.ErrorCode);
        }
        catch (UnauthorizedAccessException)
        {
            _log.LogWarning("WMI query against {Scope} was denied.", scope);
        }
        catch (Exception ex) when (ex is NotImplementedException or PlatformNotSupportedException)
        {
            // No WMI on this runtime (Mono): the part stays unread, as when a query fails.
            _log.LogWarning("WMI is not available for {Scope} ({Reason}).", scope, ex.GetType().Name);
        }

        return string.Empty;
    }
}
