using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BrokerDestinations;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.Update;

/// <summary>
/// Parses a JSON array of release objects into <see cref="ReleaseHistoryEntry"/>
/// records, newest first. Empty or malformed JSON yields an empty list instead
/// of throwing; entries with an empty version are skipped. A leading "v" is
/// stripped from each version, and the order follows
/// <see cref="ReleaseVersion.Compare"/>.
/// </summary>
public static class ReleaseHistoryJson
{
    /// <summary>
    /// Case-insensitive names let "version" and "Version" bind alike. JSON comments and trailing
    /// commas are tolerated, not rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling         = JsonCommentHandling.Skip,
        AllowTrailingCommas         = true
    };

    public static IReadOnlyList<ReleaseHistoryEntry> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];

        ProductRelease[]? rows;
        try
        {
            rows = JsonSerializer.Deserialize<ProductRelease[]>(json, Options);
        }
        catch (JsonException)
        {
            return [];
        }
        // The JSON literal null deserializes to null rather than throwing.
        if (rows is null)
            return [];

        // TrimStart removes every leading v or V, so "vv1.2" becomes "1.2". Unparseable versions
        // sort as 0.0.0 at the end. OrderByDescending is stable, so equal versions keep their
        // input order.
        return rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Version))
            .Select(r => new ReleaseHistoryEntry(
                r.Version.Trim().TrimStart('v', 'V'),
                r.ReleasedUtc,
                r.Mandatory,
                string.IsNullOrWhiteSpace(r.Description) ? null : r.Description.Trim()))
            .OrderByDescending(r => r.Version, Comparer<string>.Create(ReleaseVersion.Compare))
            .ToArray();
    }
}
