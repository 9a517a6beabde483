namespace DorvaRo.Application.Services.Health;

/// <summary>The members of a FHIR extension.</summary>
internal static class FhirExtension
{
    public const string Extension = "extension";
    public const string Url = "url";
}
