/*
 * Streams the target collection into a key-to-hash map, then streams the source collection and
 * sorts each distinct key as same, changed or newer against that map. Map keys the second pass
 * never saw are counted as missing. Both sides are hashed with the same ignore set. Counts are
 * exact, but key lists are capped at SampleSize.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Resources;

namespace DorvaRo.Application.Services.NoSql;

/// <summary>Compares two collections document-by-document on a content hash.</summary>
public sealed class NoSqlCompareService(INoSqlConnectorFactory connectors)
{
    private readonly INoSqlConnectorFactory _connectors = connectors;

    /// <summary>
    /// Cap on each sample key list in the result; the counts are not capped.
    /// </summary>
    public const int SampleSize = 20;

    /// <param name="ignoreFields">Fields to skip before hashing, so otherwise-identical
    /// documents compare equal.</param>
    public async Task<NoSqlCompareResult> CompareAsync(
        ConnectionProfile source, string sourceCollection,
        ConnectionProfile target, string targetCollection,
        ISet<string> ignoreFields,
        IProgress<NoSqlProgress>? progress, CancellationToken ct)
    {
        // Filled from the target connection and collection; a repeated key overwrites, so the last
        // body read wins.
        var sourceHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        await foreach (var doc in _connectors.Get(target.Type).ReadAsync(target, targetCollection, ct: ct).WithCancellation(ct).ConfigureAwait(false))
        {
            sourceHashes[doc.Key] = NoSqlDocuments.Hash(doc.Body, ignoreFields);
            if (sourceHashes.Count % 5_000 == 0)
                progress?.Report(new NoSqlProgress(LocalizedStrings.ScanningSource(), sourceHashes.Count));
        }

        long processed = 0, same = 0, changed = 0, newer = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var changedKeys = new List<string>();
        var newerKeys = new List<string>();

        await foreach (var doc in _connectors.Get(source.Type).ReadAsync(source, sourceCollection, ct: ct).WithCancellation(ct).ConfigureAwait(false))
        {
            if (!seen.Add(doc.Key)) continue;   // count each doc once, even if the source emits a key twice
            processed++;

            // A key absent from the first pass is newer; e.g. the 21st such key still raises the
            // count but joins no sample.
            if (!sourceHashes.TryGetValue(doc.Key, out var oldHash))
            {
                newer++;
                if (newerKeys.Count < SampleSize) newerKeys.Add(doc.Key);
            }
            else if (oldHash == NoSqlDocuments.Hash(doc.Body, ignoreFields))
            {
                same++;
            }
            else
            {
                changed++;
                if (changedKeys.Count < SampleSize) changedKeys.Add(doc.Key);
            }

            // processed counts distinct keys only, so skipped duplicates never trigger a report.
            if (processed % 5_000 == 0)
                progress?.Report(new NoSqlProgress(LocalizedStrings.ScanningTarget(), processed, sourceHashes.Count));
        }

        // Keys only in the first pass; the full count is returned, but only the first 20 keys.
        var missingKeys = sourceHashes.Keys.Where(k => !seen.Contains(k)).ToList();

        progress?.Report(new NoSqlProgress(LocalizedStrings.Done(), processed, sourceHashes.Count));

        return new NoSqlCompareResult(
            processed, sourceHashes.Count,
            same, changed, newer, missingKeys.Count,
            changedKeys, newerKeys, missingKeys.Take(SampleSize).ToList());
    }
}
