namespace DorvaRo.Application.Services.Health;

/// <summary>
/// Tracks the version learnt from a FHIR <c>$batch</c> reply so that it can ride on later batch calls.
/// </summary>
/// <remarks>
/// <see cref="Learn"/> records the first version seen and ignores later ones, so a later version can
/// never displace it. <see cref="Version"/> stays <see langword="null"/> while no version has been learnt yet.
/// <see cref="Exhausted"/> is set by the caller through <see cref="MarkExhausted"/>.
/// </remarks>
public sealed class FhirBatchVersion
{
    public string? Version { get; private set; }

    /// <summary>
    /// Nothing in this class clears the flag once set.
    /// </summary>
    public bool Exhausted { get; private set; }

    /// <summary>Remember the version from the first reply; later ones cannot displace it.</summary>
    public void Learn(string version)
    {
        // Only a null Version is replaced, so a null argument leaves it open for the next reply to
        // fill.
        Version ??= version;
    }

    /// <summary>Marks the version chain as exhausted.</summary>
    public void MarkExhausted() => Exhausted = true;
}
