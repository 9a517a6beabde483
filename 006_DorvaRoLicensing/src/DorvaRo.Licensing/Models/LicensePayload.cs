/*
 * Defines the license payload fields that System.Text.Json reads and writes under the fixed
 * camelCase names given by each attribute, with identity strings defaulting to empty and optional
 * dates and limits left null.
 */
using System.Text.Json.Serialization;

namespace DorvaRo.Licensing.Models;
/// <summary>All authenticated payload data; hashes only for PII/hardware identifiers.</summary>
public sealed class LicensePayload
{ [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;[JsonPropertyName("licenseId")] public string LicenseId { get; set; } = "";
    [JsonPropertyName("productId")] public string ProductId { get; set; } = "";[JsonPropertyName("emailHash")] public string EmailHash { get; set; } = "";
    [JsonPropertyName("deviceHash")] public string DeviceHash { get; set; } = ""; [JsonPropertyName("edition")] public string Edition { get; set; } = DorvaRo.Domain.BuildStrings.z();
    /// <summary>
    /// IssuedUtc is not nullable, so a payload that omits it deserializes to the default
    /// DateTimeOffset, while the other dates stay null.
    /// </summary>
    [JsonPropertyName("issuedUtc")] public DateTimeOffset IssuedUtc { get; set; } [JsonPropertyName("purchasedUtc")] public DateTimeOffset? PurchasedUtc { get; set; }
    [JsonPropertyName("expiresUtc")] public DateTimeOffset? ExpiresUtc { get; set; } [JsonPropertyName("updatesUntil")] public DateTimeOffset? UpdatesUntil { get; set; }
    [JsonPropertyName("deviceLimit")] public int? DeviceLimit { get; set; } [JsonPropertyName("orderId")] public string? OrderId { get; set; }
    [JsonPropertyName("orderProvider")] public string? OrderProvider { get; set; }
}
