/*
 * A JSON-bound record of one product release; each property maps to a fixed camelCase key, and a
 * reply without the mandatory key deserializes it as false.
 */
using System.Text.Json.Serialization;

namespace BrokerDestinations;

internal sealed class ProductRelease
{
    [JsonPropertyName("product")]
    public string? Product { get; set; }
    [JsonPropertyName("version")]
    public string? Version { get; set; }
    [JsonPropertyName("releasedUtc")]
    public DateTimeOffset? ReleasedUtc { get; set; }
    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }
    [JsonPropertyName("description")]
    public string? Description { get; set; }
}
