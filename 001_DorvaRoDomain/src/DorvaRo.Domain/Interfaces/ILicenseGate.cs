using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>
/// The product <b>capability/feature seam</b> (Freemium). The export services depend ONLY
/// on this abstraction; the invariant core engine never depends on the concrete license
/// system. The commercial edition supplies a real implementation (Pro edition wiring);
/// the public FOSS build installs a permissive stub so it builds and runs with no locks.
/// </summary>
public interface ILicenseGate
{
    /// <summary>True when a valid, unexpired license is present.</summary>
    bool IsActivated { get; }

    /// <summary>Row cap per run, or <see langword="null" /> for unlimited.</summary>
    int? MaxRowsPerRun { get; }

    /// <summary>Whether <paramref name="capability" /> is unlocked. Derived from <see cref="IsActivated" /> by default.</summary>
    bool Allows(Capability capability) => IsActivated;
}
