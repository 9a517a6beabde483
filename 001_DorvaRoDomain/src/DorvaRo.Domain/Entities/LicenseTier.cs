namespace DorvaRo.Domain.Entities;

/// <summary>License level of the product: what it may do, not how much it may run.</summary>
public enum LicenseTier
{
    /// <summary>No license: a trial sample.</summary>
    Free,
    /// <summary>
    /// Values run Free 0, Desktop 1, Pro 2, Server 3; reordering renumbers them.
    /// </summary>
    Desktop,
    Pro,
    Server
}
