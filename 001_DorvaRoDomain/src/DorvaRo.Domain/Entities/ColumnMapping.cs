using System.Collections.Generic;

namespace DorvaRo.Domain.Entities;

/// <summary>
/// User-defined source-to-destination column mapping for table→table sync.
/// Columns are matched by name; each destination column can either copy a source column or use
/// its default/null value.
/// </summary>
public sealed class ColumnMapping
{
    public string DestColumn { get; set; } = string.Empty;
    // Empty when DestColumn does not exist in the source: the column is then not mapped.
    public string SourceColumn { get; set; } = string.Empty;
    public bool Include { get; set; } = true;
    public bool IsKey { get; set; }
    public bool Obfuscate { get; set; }
    public string? ObfuscateRule { get; set; }

    /// <summary>
    /// Include alone is not enough: a blank name on either side also leaves the column unmapped.
    /// </summary>
    public bool IsMapped => Include && !string.IsNullOrWhiteSpace(SourceColumn) && !string.IsNullOrWhiteSpace(DestColumn);

    /// <summary>
    /// Seeds the default mapping: each destination column from its same-named source column;
    /// the destination key falls back to the source key; destination columns absent from the
    /// source stay in the mapping but unmapped.
    /// </summary>
    public static List<ColumnMapping> BuildDefault(
        IEnumerable<string> sourceColumns,
        IEnumerable<string> destColumns,
        string sourceKey,
        string destKey)
    {
        // Trimmed names are keys compared case-insensitively, so two source columns that differ
        // only in case or surrounding spaces make ToDictionary throw.
        var sourceMap = sourceColumns
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .ToDictionary(c => c.Trim(), c => c.Trim(), StringComparer.OrdinalIgnoreCase);
        var mappings = new List<ColumnMapping>();

        foreach (var rawDest in destColumns)
        {
            if (string.IsNullOrWhiteSpace(rawDest))
                continue;

            var dest = rawDest.Trim();
            // On a hit, matchedSource takes the source's own spelling. On a miss it stays null.
            sourceMap.TryGetValue(dest, out var matchedSource);

            var isDestKey = !string.IsNullOrWhiteSpace(destKey) &&
                            dest.Equals(destKey.Trim(), StringComparison.OrdinalIgnoreCase);

            mappings.Add(new ColumnMapping
            {
                DestColumn = dest,
                SourceColumn = matchedSource ?? (isDestKey ? sourceKey.Trim() : string.Empty),
                Include = !string.IsNullOrEmpty(matchedSource) || isDestKey,
                IsKey = isDestKey
            });
        }

        return mappings;
    }
}
