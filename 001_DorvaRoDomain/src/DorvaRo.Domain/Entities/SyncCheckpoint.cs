using System.Globalization;

namespace DorvaRo.Domain.Entities;

/// <summary>The mode component of a checkpoint signature.</summary>
public enum CheckpointMode
{
    /// <summary>Keyset-batched mode.</summary>
    Batched,

    /// <summary>Single-statement mode.</summary>
    Single
}

/// <summary>A checkpoint's encoded key type -- persisted by name, so values are stable.</summary>
public enum CheckpointKeyKind
{
    /// <summary>64-bit signed integer key.</summary>
    Int64,

    /// <summary>GUID key.</summary>
    Guid,

    /// <summary>DateTime key.</summary>
    DateTime,

    /// <summary>Decimal key.</summary>
    Decimal,

    /// <summary>Double key.</summary>
    Double,

    /// <summary>String key.</summary>
    String
}

/// <summary>
/// Key-level checkpoint state for one inter-database migration table: the per-slice
/// analogue of v1's SQLite checkpoint store. Written once per committed batch; <c>Processed</c>,
/// <c>Inserted</c> and <c>Updated</c> are cumulative over the whole run. Count/flag enrichment
/// fields of v1's store are deliberately dropped.
/// </summary>
public sealed class SyncCheckpoint
{
    /// <summary>Checkpoint signature (mode + batch size + resolved key).</summary>
    public string Signature { get; init; } = string.Empty;

    /// <summary>Source profile name the key was captured from.</summary>
    public string SourceProfile { get; init; } = string.Empty;

    /// <summary>Target profile name the run writes to.</summary>
    public string TargetProfile { get; init; } = string.Empty;

    /// <summary>Source table name (provider bracket/backtick escaping applied).</summary>
    public string SourceTable { get; init; } = string.Empty;

    /// <summary>Dest table name (root dest_name_map mapping if any).</summary>
    public string DestTable { get; init; } = string.Empty;

    /// <summary>Last committed key as invariant text; empty = run start.</summary>
    public string LastKey { get; init; } = string.Empty;

    /// <summary>Encoded key type of <c>LastKey</c>.</summary>
    public CheckpointKeyKind KeyKind { get; init; }

    /// <summary>Current mode: Batched, or Single while a poison walk-back is active.</summary>
    public CheckpointMode Mode { get; init; }

    /// <summary>Cumulative rows processed.</summary>
    public long Processed { get; init; }

    /// <summary>Cumulative rows inserted.</summary>
    public long Inserted { get; init; }

    /// <summary>Cumulative rows updated.</summary>
    public long Updated { get; init; }

    /// <summary>The correlation RunId of the sync run that wrote this checkpoint (empty when none).</summary>
    public string RunId { get; init; } = string.Empty;

    /// <summary>A batch whose commit outcome is unknown, as a journal sub-kind name
    /// (<c>PendingSingle</c>/<c>PendingBulk</c>); empty when none is pending.</summary>
    public string PendingOperation { get; init; } = string.Empty;

    /// <summary>UTC stamp of the last write.</summary>
    public DateTime UpdatedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Decode the stored text back into the key value the watermark predicate needs: 64-bit
    /// integer, Guid, DateTime, Decimal, Double, or string. Used on resume -- see
    /// <c>SyncPlanner.ApplyResumeCheckpoint</c>.
    /// </summary>
    public object? DecodeKey() => KeyKind switch
    {
        CheckpointKeyKind.Int64 => long.Parse(LastKey, CultureInfo.InvariantCulture),
        CheckpointKeyKind.Guid => Guid.Parse(LastKey),
        CheckpointKeyKind.DateTime => DateTime.Parse(LastKey, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind),
        CheckpointKeyKind.Decimal => decimal.Parse(LastKey, CultureInfo.InvariantCulture),
        CheckpointKeyKind.Double => double.Parse(LastKey, CultureInfo.InvariantCulture),
        _ => LastKey
    };

    /// <summary>
    /// Encode a key value (as <c>RawRow.KeyValue</c>/<c>BeginExclusive</c> delivers it) into its
    /// persisted text + type. <see langword="null"/> for a provider type the shipped providers
    /// never deliver (callers treat that as an incomplete window).
    /// </summary>
    /// <param name="key">The key value.</param>
    /// <returns>The encoded kind and text, or <see langword="null"/> for an unrecognized type.</returns>
    public static (CheckpointKeyKind Kind, string Text)? Encode(object key) => key switch
    {
        byte or sbyte or short or ushort or int or uint or long or ulong =>
            (CheckpointKeyKind.Int64, Convert.ToInt64(key, CultureInfo.InvariantCulture)
                .ToString(CultureInfo.InvariantCulture)),
        Guid g => (CheckpointKeyKind.Guid, g.ToString()),
        DateTime d => (CheckpointKeyKind.DateTime, d.ToString("o", CultureInfo.InvariantCulture)),
        decimal m => (CheckpointKeyKind.Decimal, m.ToString(CultureInfo.InvariantCulture)),
        double or float =>
            (CheckpointKeyKind.Double, Convert.ToDouble(key, CultureInfo.InvariantCulture)
                .ToString("R", CultureInfo.InvariantCulture)),
        string s => (CheckpointKeyKind.String, s),
        _ => null
    };
}
