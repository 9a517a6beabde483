using System.Globalization;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Application.Pipeline;

/// <summary>One log line per progress snapshot of a sync or a compare, as the job log prints them.</summary>
public static class PipelineLogger
{
    private static string N(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>«[phase] message · processed/total · +inserted ~updated !errors · rows/s»; the counters that
    /// are still zero are left out.</summary>
    public static string FormatLine(SyncProgress p)
    {
        var parts = new List<string> { $"[{p.Phase}] {p.Message}".TrimEnd() };
        if (p.Total > 0 || p.Processed > 0)
            parts.Add(p.Total > 0 ? $"{N(p.Processed)}/{N(p.Total)}" : N(p.Processed));
        if (p.Inserted > 0 || p.Updated > 0 || p.Errors > 0)
            parts.Add($"+{N(p.Inserted)} ~{N(p.Updated)} !{N(p.Errors)}");
        if (p.RowsPerSecond > 0)
            parts.Add(p.RowsPerSecond.ToString("N0", CultureInfo.InvariantCulture) + " rows/s");
        return string.Join(" · ", parts);
    }

    /// <summary>«[phase] message · scanned/total · =matched -missing in destination +missing in source
    /// ≠mismatched».</summary>
    public static string FormatLine(CompareProgress p)
    {
        var parts = new List<string> { $"[{p.Phase}] {p.Message}".TrimEnd() };
        if (p.SourceTotal > 0 || p.SourceScanned > 0)
            parts.Add(p.SourceTotal > 0 ? $"{N(p.SourceScanned)}/{N(p.SourceTotal)}" : N(p.SourceScanned));
        else if (p.DestinationIndexed > 0)
            parts.Add(p.DestinationTotal > 0 ? $"{N(p.DestinationIndexed)}/{N(p.DestinationTotal)}" : N(p.DestinationIndexed));
        if (p.Matched > 0 || p.MissingInDestination > 0 || p.MissingInSource > 0 || p.Mismatched > 0)
            parts.Add($"={N(p.Matched)} -{N(p.MissingInDestination)} +{N(p.MissingInSource)} ≠{N(p.Mismatched)}");
        return string.Join(" · ", parts);
    }
}
