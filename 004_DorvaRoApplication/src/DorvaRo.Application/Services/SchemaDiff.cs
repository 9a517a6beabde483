/*
 * Pairs source and destination columns by name, ignoring case, and reports for each name whether
 * type, nullability, key or identity differ. Compare builds a lookup for each list, walks the
 * union of names and adds one diff entry per name.
 */
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services;

/// <summary>
/// Pairwise diff of two column lists by name, case-insensitively.
/// </summary>
public static class SchemaDiff
{
    public static IReadOnlyList<SchemaColumnDiff> Compare(
        IReadOnlyList<ColumnSchema> source,
        IReadOnlyList<ColumnSchema> destination)
    {
        // ToDictionary throws if one list holds two names that are equal ignoring case.
        var src = source.ToDictionary(c => c.ColumnName, StringComparer.OrdinalIgnoreCase);
        var dst = destination.ToDictionary(c => c.ColumnName, StringComparer.OrdinalIgnoreCase);
        // Source names come first in their order, then destination-only names; source [Id, Name]
        // with destination [id, Age] yields Id, Name, Age.
        var names = source.Select(c => c.ColumnName)
                          .Concat(destination.Select(c => c.ColumnName).Where(n => !src.ContainsKey(n)))
                          .Distinct(StringComparer.OrdinalIgnoreCase);

        var diffs = new List<SchemaColumnDiff>();
        foreach (var name in names)
        {
            // If a name is missing on one side, that side's value is null, so every Differs flag
            // is false and the null Source or Destination marks the gap.
            src.TryGetValue(name, out var s);
            dst.TryGetValue(name, out var d);
            diffs.Add(new SchemaColumnDiff
            {
                ColumnName = name,
                Source = s,
                Destination = d,
                TypeDiffers = s is not null && d is not null
                              && !Display(s).Equals(Display(d), StringComparison.OrdinalIgnoreCase),
                NullabilityDiffers = s is not null && d is not null && s.IsNullable != d.IsNullable,
                KeyDiffers = s is not null && d is not null && s.IsPrimaryKey != d.IsPrimaryKey,
                IdentityDiffers = s is not null && d is not null && s.IsIdentity != d.IsIdentity
            });
        }
        return diffs;
    }

    /// <summary>
    /// Trimming lets "int " match "INT", since the comparison also ignores case.
    /// </summary>
    private static string Display(ColumnSchema c) => c.DisplayType.Trim();
}
