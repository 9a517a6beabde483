using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorvaRo.Licensing.Storage;

/// <summary>
/// Keeps the licence in one file under the machine's common application data, protected with
/// DPAPI in machine scope (Mono emulates it). A file that does not unprotect or parse reads as
/// no licence; the key inside is verified again by the licence service on every read anyway.
/// </summary>
public sealed class LocalLicenseStorage : ILicenseStorage
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DorvaRo.Licensing.StoredLicense.v1");
    private readonly string _path;

    /// <param name="path">The licence file; null for <see cref="DefaultPath"/>.</param>
    public LocalLicenseStorage(string? path = null) => _path = path ?? DefaultPath;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorvaRo", "license.dat");

    public StoredLicense? Read()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            var json = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<StoredLicense>(json);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Write(StoredLicense license)
    {
        if (license is null) throw new ArgumentNullException(nameof(license));
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(license), Entropy, DataProtectionScope.LocalMachine);
        var temp = _path + ".tmp";
        File.WriteAllBytes(temp, data);
        if (File.Exists(_path)) File.Delete(_path);
        File.Move(temp, _path);
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
