namespace DataExport;

/// <summary>Formats shared by the data files the export writes.</summary>
internal static class DataIO
{
    /// <summary>ISO 8601 round-trip date and time (with the offset or kind when known).</summary>
    public const string IsoDateTimeFormat = "o";
}
