namespace DorvaRo.Application.Services.Health;

/// <summary>Member and element names of a FHIR resource's body, in JSON and XML.</summary>
internal static class FhirBody
{
    public const string ResourceType = "resourceType";

    /// <summary>The XML attribute a primitive's value stands in.</summary>
    public const string ValueAttribute = "value";

    /// <summary>JSON keeps a primitive's id and extensions under its name with this prefix.</summary>
    public const string PrimitiveExtensionPrefix = "_";

    /// <summary>The XHTML element of a resource's narrative.</summary>
    public const string Narrative = "div";

    public const string Contained = "contained";

    /// <summary>A member kept in a row as its JSON text, like extension and contained.</summary>
    public const string RawJson = "modifierExtension";
}
