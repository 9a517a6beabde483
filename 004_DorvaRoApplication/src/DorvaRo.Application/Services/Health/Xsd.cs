namespace DorvaRo.Application.Services.Health;

/// <summary>How a text that is not XML or JSON shows itself as HL7 v2.</summary>
internal static class Xsd
{
    /// <summary>Every HL7 v2 message starts with its MSH segment.</summary>
    public const string Namespace = "MSH";
}
