using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services;

/// <summary>
/// What the licence allows an export: the checks made before any file is created, and the
/// texts that name the edition a locked feature needs.
/// </summary>
public static class ExportRules
{
    /// <summary>
    /// Why the export may not run under <paramref name="license"/>, or null when it may. No gate
    /// means no limit; the demo export (<paramref name="exempt"/>) is always allowed. Without the
    /// capabilities the plan lacks, a database file is not written and columns are not masked.
    /// </summary>
    public static string? Refusal(ILicenseGate? license, ExportOperation operation, bool exempt)
    {
        if (license is null || exempt) return null;

        if (operation.Format == ExportFormat.SqliteDatabase && !license.Allows(Capability.ExportAllFormats))
            return NeedsText(Capability.ExportAllFormats);

        if (!operation.IsSchemaOnly && operation.ObfuscateColumns is { Count: > 0 } && !license.Allows(Capability.Masking))
            return NeedsText(Capability.Masking);

        return null;
    }

    /// <summary>Whether NoSQL collections may be exported under <paramref name="license"/>.</summary>
    public static bool NoSqlAllowed(ILicenseGate? license)
        => license is null || license.Allows(Capability.NoSql);

    /// <summary>How many rows may be copied from a grid; null for no limit.</summary>
    public static int? CopyRowLimit(ILicenseGate? license)
        => license is null || license.Allows(Capability.UnlimitedRows) ? null : license.MaxRowsPerRun;

    /// <summary>The text saying which edition unlocks <paramref name="capability"/>.</summary>
    public static string NeedsText(Capability capability)
        => Localizer.T("License.NeedsEdition", EditionCapabilities.DisplayName(EditionCapabilities.MinTier(capability)));
}
