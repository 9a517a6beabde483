namespace DorvaRo.Domain.Entities;

/// <summary>Whether the destination confirmed processing of the delivered record. Rejected is a permanent business
/// response; Unknown means it was sent but the response is not known.</summary>
public enum DeliveryStatus
{
    Confirmed,
    Rejected,
    /// <summary>
    /// Unlike NotSent, Unknown means the record did leave; only the answer is missing.
    /// </summary>
    Unknown,
    NotSent
}
