namespace DorvaRo.Domain.Entities;

/// <summary>
/// One column's difference between two <see cref="TableSchema"/> pairs. Only the AFFECTED
/// properties are populated; unchanged fields stay <c>null</c>.
/// </summary>
public sealed record SchemaColumnDiff
{
    /// <summary>Column name.</summary>
    public required string ColumnName { get; init; }

    /// <summary>Source (or "original") column schema; <c>null</c> when the column only exists in the destination.</summary>
    public ColumnSchema? Source { get; init; }

    /// <summary>Destination (or "target") column schema; <c>null</c> when the column only exists in the source.</summary>
    public ColumnSchema? Destination { get; init; }

    /// <summary>Column exists only in the source table.</summary>
    public bool OnlyInSource => Source != null && Destination == null;

    /// <summary>Column exists only in the destination table.</summary>
    public bool OnlyInDestination => Destination != null && Source == null;

    /// <summary>Column exists in both tables but with a different SQL type.</summary>
    public bool TypeDiffers { get; init; }

    /// <summary>Column exists in both tables but with a different nullability.</summary>
    public bool NullabilityDiffers { get; init; }

    /// <summary>Column exists in both tables but with a different primary-key flag.</summary>
    public bool KeyDiffers { get; init; }

    /// <summary>Column exists in both tables but with a different identity flag.</summary>
    public bool IdentityDiffers { get; init; }

    /// <summary>True when any of the tracked attributes differ between the two pairs.</summary>
    public bool IsDifference => this.OnlyInSource || this.OnlyInDestination || this.TypeDiffers || this.NullabilityDiffers || this.KeyDiffers || this.IdentityDiffers;
}
