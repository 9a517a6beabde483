namespace DorvaRo.Domain.Entities;

/// <summary>How a destination setting is rendered and edited in the Destinations tab.</summary>
public enum DestinationFieldKind
{
    /// <summary>Plain text box.</summary>
    Text,
    /// <summary>Masked text box (the stored value is encrypted at rest).</summary>
    Secret,
    /// <summary>Dropdown of fixed choices.</summary>
    Choice,
    /// <summary>Checkbox, stored as true/false.</summary>
    Check,
    /// <summary>Numeric text box.</summary>
    Number,
    /// <summary>Picker of a saved connection profile, stored as its name.</summary>
    Connection,
}
