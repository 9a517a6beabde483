namespace DorvaRo.Application.Services;

/// <summary>Formats, literals and the CSV layout of the compare report (<see cref="CompareReport"/>).</summary>
internal static class C
{
    public const string GenericDateTime = "yyyy-MM-dd HH:mm:ss";
    public const string Number = "N0";
    public const string Dash = "—";
    public const string Empty = "";
    public const string Apostrophe = "'";
    public const string DoubleQuote = "\"";
    /// <summary>A double quote escaped inside a quoted CSV field.</summary>
    public const string Byt = "\"\"";
    public const string LineFeed = "\n";

    // CSV: one row per fact — kind, key, column, source value, destination value.
    public const string CsvHeader = "kind,key,column,source_value,destination_value" + LineFeed;
    public const string CsvRowMeta = "meta";
    public const string CsvRowResultado = "result";
    public const string CsvRowFaltanEnDestino = "missing_in_destination";
    public const string CsvRowFaltanEnOrigen = "missing_in_source";
    public const string CsvRowMismatch = "mismatch";
    public const string CsvKeyGenerado = "generated_at";
    public const string CsvKeyOrigen = "source_table";
    public const string CsvKeyDestino2 = "destination_table";
    public const string CsvKeyClaveColumn = "key_column";
}
