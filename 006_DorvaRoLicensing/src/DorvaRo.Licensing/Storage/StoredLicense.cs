using System.Text.Json.Serialization;

namespace DorvaRo.Licensing.Storage;

/// <summary>
/// What the machine keeps of an activation: the signed key exactly as received (never
/// re-serialized), the email it was bound to and the online activation handles. The key is
/// verified again on every read; nothing here is trusted on its own.
/// </summary>
public sealed class StoredLicense
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("activationId")] public string? ActivationId { get; set; }
    [JsonPropertyName("deviceToken")] public string? DeviceToken { get; set; }
    [JsonPropertyName("installationId")] public string? InstallationId { get; set; }
    [JsonPropertyName("activatedUtc")] public DateTimeOffset ActivatedUtc { get; set; }
    [JsonPropertyName("lastOnlineCheckUtc")] public DateTimeOffset? LastOnlineCheckUtc { get; set; }
    [JsonPropertyName("lastValidatedUtc")] public DateTimeOffset? LastValidatedUtc { get; set; }
    /// <summary>Latest time seen from the server or this machine's own writes: an earlier clock never counts.</summary>
    [JsonPropertyName("clockFloorUtc")] public DateTimeOffset? ClockFloorUtc { get; set; }
}
