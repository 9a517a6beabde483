using System.Security;
using Microsoft.Win32;

namespace App.ColumnMappingUi;

/// <summary>The edition of Windows this copy runs on, sent with licence activations.</summary>
internal static class WindowsEdition
{
    /// <summary>The edition ID from the registry ("Professional", "ServerStandard", ...), or null where it
    /// can't be read: not Windows (Mono elsewhere has no such key), or no access.</summary>
    public static string? Detect()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            return null;
        }
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return key?.GetValue("EditionID") as string;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
