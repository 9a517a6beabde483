using System.Text.Json.Serialization;

namespace DorvaRo.Licensing.Models;
/// <summary>Signed payload plus Base64Url bytes; engine must never reserialize Payload.</summary>
public sealed class LicenseEnvelope
{
    [JsonPropertyName("alg")] public string Algorithm { get; set; } = DorvaRo.Domain.BuildSecurity.x();
    [JsonPropertyName("kid")] public string KeyId { get; set; } = "";
    /// <summary>
    /// Holds the signed bytes as Base64Url text; the signature applies to these bytes, not to a
    /// reserialized object.
    /// </summary>
    [JsonPropertyName("payload")] public string Payload { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
}
