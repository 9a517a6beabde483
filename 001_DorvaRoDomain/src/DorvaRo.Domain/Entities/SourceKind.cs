namespace DorvaRo.Domain.Entities;

/// <summary>How a sync job reads its source. Table/View/Query mirror the export options.</summary>
public enum SourceKind
{
    /// <summary>
    /// Table is the zero value and so the default of this enum.
    /// </summary>
    Table,
    View,
    Query
}
