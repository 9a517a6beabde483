/*
 * Declares the two shapes an activation request takes as JSON: a positional record for the online
 * call and a settable, versioned blob that adds hashes, a request code and OS text.
 */
using System.Text.Json.Serialization;

namespace DorvaRo.Licensing.Models;

/// <summary>
/// The property: target places each JsonPropertyName on the generated property, which is where
/// System.Text.Json reads it; on the parameter alone it would be ignored.
/// </summary>
public sealed record OnlineActivationRequest(
    [property: JsonPropertyName("productId")] string ProductId,
    [property: JsonPropertyName("edition")] string Edition,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("activationCode")] string ActivationCode,
    [property: JsonPropertyName("installationId")] string InstallationId,
    [property: JsonPropertyName("deviceFingerprint")] string DeviceFingerprint,
    [property: JsonPropertyName("appVersion")] string AppVersion);
/// <summary>Versioned request blob consumed by the platform-owned activation service.</summary>
public sealed class ActivationRequestBlob
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 2;
    /// <summary>
    /// ActivationCode, InstallationId, Os and Edition have no initializer, so they stay null until
    /// assigned.
    /// </summary>
    [JsonPropertyName("productId")] public string ProductId { get; set; } = ""; [JsonPropertyName("activationCode")] public string ActivationCode { get; set; }
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("emailHash")] public string EmailHash { get; set; } = "";[JsonPropertyName("deviceHash")] public string DeviceHash { get; set; } = "";[JsonPropertyName("installationId")] public string InstallationId { get; set; }
    [JsonPropertyName("os")] public string Os { get; set; } [JsonPropertyName("deviceFingerprint")] public string DeviceFingerprint { get; set; } = "";
    [JsonPropertyName("edition")] public string Edition { get; set; } [JsonPropertyName("requestCode")] public string RequestCode { get; set; } = "";
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = "";
}
