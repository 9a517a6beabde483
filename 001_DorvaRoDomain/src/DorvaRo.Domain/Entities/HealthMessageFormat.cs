namespace DorvaRo.Domain.Entities;

/// <summary>Health message format supported by the inspector. None keeps the existing raw inspection path.</summary>
public enum HealthMessageFormat
{
    /// <summary>
    /// None is first and therefore the zero default, which keeps the raw inspection path.
    /// </summary>
    None,
    Hl7v2,
    Fhir,
    Tiss
}
