namespace DorvaRo.Domain.Entities;

/// <summary>Category of the last synchronized key, used to incrementally compare
/// numbers, text, GUIDs, dates and decimals.</summary>
public enum CheckpointKeyKind
{
    /// <summary>
    /// Implicit values start at Int64 = 0; inserting a kind renumbers the ones after it.
    /// </summary>
    Int64,
    Guid,
    String,
    DateTime,
    Decimal,
    Double,
}
