
namespace DorvaRo.Domain.Entities;

/// <summary>One record on its way to a destination.</summary>
/// <param name="DeliveryId">The key identifying this delivery.</param>
/// <param name="Payload">The record in the destination's vocabulary, bytes ready to send.</param>
/// <param name="ModelValues">Transformed values by destination key, which templates substitute from.</param>
public sealed record DeliveryEnvelope(string DeliveryId, long RecordNumber, byte[] Payload, IReadOnlyDictionary<string, string> ModelValues);

/// <param name="Receipt">What the destination returned, kept verbatim.</param>
public sealed record DeliveryResult(DeliveryStatus Status, string? Receipt = null, string? Error = null)
{
    public static DeliveryResult Confirmed(string? receipt = null) => new(DeliveryStatus.Confirmed, receipt);
    public static DeliveryResult Rejected(string error) => new(DeliveryStatus.Rejected, null, error);
    public static DeliveryResult Unknown(string error) => new(DeliveryStatus.Unknown, null, error);
    public static DeliveryResult NotSent(string error) => new(DeliveryStatus.NotSent, null, error);
}

/// <param name="Key">The identifier a field mapping targets — a column name, a header, an attribute.</param>
/// <param name="Default">The value a form opens with.</param>
/// <param name="Choices">A known set of values offered for the field.</param>
/// <param name="When">A visibility predicate — <c>key=value</c>, several values joined by <c>,</c>.</param>
public sealed record DestinationField(
    string Key,
    string Label,
    DestinationFieldKind Kind = DestinationFieldKind.Text,
    string Default = "",
    string[]? Choices = null,
    string Hint = "",
    bool Advanced = false,
    string When = "")
{
    public bool IsVisible(Func<string, string> valueOf)
    {
        if (When.Length == 0) return true;
        int separator = When.IndexOf('=');
        string current = valueOf(When[..separator]);
        return When[(separator + 1)..].Split(',').Any(value => value.Equals(current, StringComparison.OrdinalIgnoreCase));
    }
}
