using System;

namespace DorvaRo.Domain.Entities;

/// <summary>
/// Quale tier di licenza sblocca ogni funzionalita', e come il codice di edizione si traduce in tier.
/// </summary>
public static class EditionCapabilities
{
    /// <summary>
    /// TierFor compares the trimmed, lower-cased code against this constant, so it must stay
    /// lower-case or no code maps to Desktop. Null, empty and unrecognised codes are not rejected;
    /// they resolve to Pro.
    /// </summary>
    public const string StandardCode = "standard";

    /// <summary>Il tier minimo che sblocca la funzionalita'.</summary>
    public static LicenseTier MinTier(Capability capability) => capability switch
    {
        Capability.UnlimitedRows or Capability.Replicator or Capability.CompareData or Capability.DataGen
            or Capability.Masking or Capability.NoSql or Capability.ExportAllFormats or Capability.WizardRun
            or Capability.Updates or Capability.Logs => LicenseTier.Desktop,
        Capability.History or Capability.SendData or Capability.Jobs or Capability.Cli
            or Capability.ScheduledTasks or Capability.ReferenceBenchmark => LicenseTier.Pro,
        Capability.EngineQueues or Capability.EngineService or Capability.Api or Capability.Mcp
            or Capability.HealthData => LicenseTier.Server,
        _ => throw new ArgumentOutOfRangeException(nameof(capability), capability, null)
    };

    /// <summary>Vero se il tier raggiunge quello minimo della funzionalita'.</summary>
    public static bool Allows(LicenseTier tier, Capability capability) => tier >= MinTier(capability);

    /// <summary>Il nome del tier per la UI.</summary>
    public static string DisplayName(LicenseTier tier) => tier switch
    {
        LicenseTier.Server => "Server",
        LicenseTier.Pro => "Pro",
        LicenseTier.Desktop => "Desktop",
        _ => "Free"
    };

    /// <summary>Il tier dell'edizione: Server e Standard hanno il proprio, ogni altro codice vale Pro.</summary>
    public static LicenseTier TierFor(string? editionCode) =>
        editionCode?.Trim().ToLowerInvariant() switch
        {
            "server" => LicenseTier.Server,
            StandardCode => LicenseTier.Desktop,
            _ => LicenseTier.Pro
        };
}
