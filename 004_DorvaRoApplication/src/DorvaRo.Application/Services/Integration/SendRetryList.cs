using System.Text;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// The retry list of a send - the records to send again, by record number and, where every
/// line carries one, by key.
/// </summary>
public sealed class SendRetryList
{
    public string FilePath { get; }
    public int Count { get; }
    public bool HasKeys { get; }
    public int Remaining => ByKey ? _keys.Count : _records.Count;
    public bool ByKey { get; private set; }

    private readonly HashSet<long> _records = new();
    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);

    private SendRetryList(string path, List<(long Record, string? Key)> lines)
    {
        FilePath = path;
        // One line without a key turns keys off for the whole list, and an empty list has none.
        HasKeys = lines.Count > 0 && lines.All(l => !string.IsNullOrEmpty(l.Key));
        foreach (var (record, key) in lines)
        {
            _records.Add(record);
            if (HasKeys)
                _keys.Add(key!);
        }
        // Duplicate keys or record numbers collapse, so Count is the number of distinct entries.
        Count = HasKeys ? _keys.Count : _records.Count;
    }

    /// <summary>Reads a retry list; a foreign/empty file is an error
    /// (the operator specified it - it must not be mistaken for "no retry").</summary>
    public static SendRetryList Load(string path)
    {
        using var reader = new StreamReader(path, Encoding.UTF8);
        var header = reader.ReadLine();
        if (header is null || !header.StartsWith("0001\t", StringComparison.Ordinal))
            throw new InvalidDataException(Localizer.T("contextTransfer.retryListInvalid",
                Path.GetFileName(path)));
        var lines = new List<(long Record, string? Key)>();
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0) continue;
            // A key is free text in a quoted field: it may contain a semicolon or a quote.
            var fields = SplitFields(line, 2);
            // NumberStyles.None rejects signs, spaces and separators; such lines are skipped
            // silently.
            if (!long.TryParse(fields[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var record))
                continue;
            // An empty key field is stored as null, which makes HasKeys false.
            lines.Add((record, fields.Count > 1 && fields[1].Length > 0 ? fields[1] : null));
        }
        return new SendRetryList(path, lines);
    }

    /// <summary>
    /// If the list carries keys and the source has the key column, the keys are the identity;
    /// otherwise the record numbers count.
    /// </summary>
    public void UseKeys(bool sourceHasKey) => ByKey = HasKeys && sourceHasKey;

    /// <summary>
    /// Removal makes each entry match only once; in key mode a row without key text never matches.
    /// </summary>
    public bool Take(long position, string? keyText) =>
        ByKey ? keyText is not null && _keys.Remove(keyText) : _records.Remove(position);

    /// <summary>Reads the ;-separated cells into at most <paramref name="count"/> fields.
    /// A quoted field (written when a field contains a delimiter,
    /// a quote or a line break) is read up to its closing quote - quote-blind splitting would
    /// hand on a half key and lose the send it belongs to.</summary>
    private static List<string> SplitFields(string line, int count)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        // The bound is <= so that a trailing ';' still yields an empty last field: "12;" gives
        // ["12", ""].
        for (var i = 0; i <= line.Length && fields.Count < count; i++)
        {
            field.Clear();
            if (i < line.Length && line[i] == '"')
            {
                for (i++; i < line.Length; i++)
                {
                    // A doubled quote inside a quoted field stands for one quote.
                    if (line[i] == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (line[i] == '"')
                    {
                        i++;
                        break;
                    }
                    else
                    {
                        field.Append(line[i]);
                    }
                }
                // Any text between the closing quote and the next ';' is dropped.
                for (; i < line.Length && line[i] != ';'; i++) { }
            }
            else
            {
                for (; i < line.Length && line[i] != ';'; i++)
                    field.Append(line[i]);
            }
            fields.Add(field.ToString());
        }
        return fields;
    }
}
