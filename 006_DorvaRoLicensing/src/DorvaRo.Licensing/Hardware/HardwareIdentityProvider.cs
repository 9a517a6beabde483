/*
 * Cleans raw hardware identifier text to uppercase letters and digits, dropping blank results,
 * values made of one repeated character and any entry in a fixed reject set, and offers a provider
 * whose snapshot holds no identifiers.
 */
using System.Management;
using DorvaRo.Licensing.Models;
using Microsoft.Win32;

namespace DorvaRo.Licensing.Hardware;

public static class HardwareValueNormalizer
{
    private static readonly HashSet<string> InvalidValues = new(StringComparer.OrdinalIgnoreCase)
    { DorvaRo.Domain.BuildLicense.a(), DorvaRo.Domain.BuildLicense.b(),DorvaRo.Domain.BuildLicense.c(), DorvaRo.Domain.BuildLicense.d(),
        DorvaRo.Domain.BuildLicense.e(), DorvaRo.Domain.BuildLicense.f(), DorvaRo.Domain.BuildLicense.g(),DorvaRo.Domain.BuildLicense.h(),
        DorvaRo.Domain.BuildLicense.i(), DorvaRo.Domain.BuildLicense.j(), DorvaRo.Domain.BuildLicense.k()};
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Keeps only letters and digits, uppercased: " ab-12:cd " becomes "AB12CD".
        var text = new string(
            value.Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Filler such as "0000-0000" collapses to a single distinct character and is discarded.
        if (text.Distinct().Count() == 1) return null;
        return InvalidValues.Contains(text) ? null : text;
    }
}
public sealed class NullHardwareIdentityProvider : IHardwareIdentityProvider
{ public Task<HardwareSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) => Task.FromResult(HardwareSnapshot.Empty); }
