using System.Globalization;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.NoSql;

/// <summary>
/// Compares a NoSQL collection (name + <c>_id</c>) between two connection profiles, streaming keys from
/// each side.
/// </summary>
public sealed class NoSqlStatusService
{
    /// <summary>Target document count above which a memory warning is reported.</summary>
    public const long MemoryWarningDocuments = 5_000_000L;

    /// <summary>Rows fetched per keyset page when streaming keys from a SQL provider.</summary>
    private const int SqlKeyPage = 10000;

    public NoSqlStatusService(IProviderFactory providers, INoSqlConnectorFactory noSql)
    {
        _providers = providers;
        _noSql = noSql;
    }

    /// <summary>
    /// Compares the collection(s)/table named by <paramref name="op"/> between
    /// <paramref name="source"/> and <paramref name="target"/>: when both sides are NoSQL, key coverage
    /// plus a body comparison of the differing keys (<see cref="RowMismatch"/>); otherwise a key-only
    /// comparison.
    /// </summary>
    public async Task<CompareResult> CompareAsync(
        CompareOperation op, ConnectionProfile source, ConnectionProfile target,
        ISet<string>? ignoreFields, IProgress<CompareProgress>? progress, CancellationToken ct)
    {
        var start = DateTime.Now;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        void Say(string message, ComparePhaseKind kind = ComparePhaseKind.Info) =>
            progress?.Report(new CompareProgress { Phase = ComparePhase.ScanningSource, Kind = kind, Message = message });

        try
        {
            // NoSQL ↔ NoSQL: a full collection-to-collection key comparison — no SQL provider involved.
            if (DatabaseTypeInfo.IsNoSql(source.Type) && DatabaseTypeInfo.IsNoSql(target.Type))
                return await CompareNoSqlVersusNoSqlAsync(op, source, target, ignoreFields, progress, start, watch, ct).ConfigureAwait(false);

            // Otherwise: a key-only comparison.
            return await CompareNoSqlVersusSqlAsync(op, source, target, Say, start, watch, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new CompareResult { Success = false, Message = ex.Message, Exception = ex, StartTime = start, EndTime = DateTime.Now };
        }
    }

    /// <summary>NoSQL ↔ NoSQL: key coverage + body diff, entirely through the connectors.</summary>
    private async Task<CompareResult> CompareNoSqlVersusNoSqlAsync(
        CompareOperation op, ConnectionProfile source, ConnectionProfile target,
        ISet<string>? ignoreFields, IProgress<CompareProgress>? progress,
        DateTime start, System.Diagnostics.Stopwatch watch, CancellationToken ct)
    {
        var keyProgress = new Progress<NoSqlProgress>(p =>
            progress?.Report(new CompareProgress
            {
                Phase = p.Phase == NoSqlProgress.Enumerating ? ComparePhase.Counting : ComparePhase.ScanningSource,
                Message = p.Phase == NoSqlProgress.Enumerating
                    ? Localizer.T("nosql.status.progress.enumerating_keys", p.Done.ToString(Cf.N0))
                    : Localizer.T("nosql.status.progress.comparing", p.Done.ToString(Cf.N0), p.Total.GetValueOrDefault().ToString(Cf.N0))
            }));

        await WarnIfExtremeNoSqlVolumeAsync(target, op.DestTableNameOrDefault, progress, ct).ConfigureAwait(false);

        var coverage = await new NoSqlCompareService(_noSql).CompareAsync(
            source, op.SourceTableName,
            target, op.DestTableNameOrDefault,
            ignoreFields, keyProgress, ct).ConfigureAwait(false);

        var mismatches = await CompareDocumentsAsync(
            source, op.SourceTableName, target, op.DestTableNameOrDefault,
            coverage.DifferentSample, ignoreFields, ct).ConfigureAwait(false);

        return new CompareResult
        {
            Success = true,
            SourceTotal = coverage.SourceTotal,
            DestinationTotal = coverage.TargetTotal,
            MatchedCount = coverage.Equal,
            MismatchedCount = coverage.Different,
            MissingInDestinationCount = coverage.MissingInTarget,
            MissingInSourceCount = coverage.MissingInSource,
            MissingInDestinationSample = coverage.MissingInTargetSample,
            MissingInSourceSample = coverage.MissingInSourceSample,
            MismatchSample = mismatches,
            StartTime = start,
            EndTime = DateTime.Now,
            Message = Localizer.T("nosql.status.nosql_message.complete",
                          watch.Elapsed.TotalSeconds.ToString(Cf.N1),
                          coverage.Equal.ToString(Cf.N0),
                          coverage.MissingInTarget.ToString(Cf.N0),
                          coverage.MissingInSource.ToString(Cf.N0)) +
                      Localizer.T("nosql.status.nosql_message.mismatch_suffix", coverage.Different.ToString(Cf.N0)),
        };
    }

    /// <summary>Key-only comparison: the target's keys are buffered, then the source's keys are streamed against them.</summary>
    private async Task<CompareResult> CompareNoSqlVersusSqlAsync(
        CompareOperation op, ConnectionProfile source, ConnectionProfile target,
        Action<string, ComparePhaseKind> say,
        DateTime start, System.Diagnostics.Stopwatch watch, CancellationToken ct)
    {
        say(Localizer.T("nosql.status.target_keys"), ComparePhaseKind.Warning);
        var tableName = op.DestTableNameOrDefault;
        await WarnIfExtremeNoSqlVolumeAsync(target, tableName, null, ct).ConfigureAwait(false);
        var destKey = op.EffectiveDestKey;
        var destKeys = new HashSet<string>(StringComparer.Ordinal);
        await foreach (var key in AllKeysAsync(target, DataOrigin.Table(tableName), destKey, where: null, ct).ConfigureAwait(false))
        {
            destKeys.Add(key);
            if (destKeys.Count % 5000 == 0)
                say(Localizer.T("nosql.status.progress.enumerating_keys", destKeys.Count.ToString(Cf.N0)), ComparePhaseKind.Info);
        }

        // Source records = the count of distinct keys in the WHERE-filtered source stream.
        long sourceTotal = 0, matched = 0, missingInTargetTotal = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var missingInTargetSample = new List<string>();
        await foreach (var key in AllKeysAsync(source, op.SourceOrigin, op.KeyColumn, op.EffectiveWhere, ct).ConfigureAwait(false))
        {
            if (!seen.Add(key))
                continue;
            sourceTotal++;
            if (destKeys.Contains(key))
                matched++;
            else
            {
                missingInTargetTotal++;
                if (missingInTargetSample.Count < op.MaxSamples)
                    missingInTargetSample.Add(key);
            }
            if (sourceTotal % 5000 == 0)
                say(Localizer.T("nosql.status.progress.comparing", sourceTotal.ToString(Cf.N0), destKeys.Count.ToString(Cf.N0)), ComparePhaseKind.Info);
        }

        var missingInSource = destKeys.Where(k => !seen.Contains(k)).ToList();

        return new CompareResult
        {
            Success = true,
            SourceTotal = sourceTotal,
            DestinationTotal = destKeys.Count,
            MatchedCount = matched,
            MissingInDestinationCount = missingInTargetTotal,
            MissingInSourceCount = missingInSource.Count,
            MissingInDestinationSample = missingInTargetSample,
            MissingInSourceSample = missingInSource.Take(op.MaxSamples).ToList(),
            StartTime = start,
            EndTime = DateTime.Now,
            Message = Localizer.T("nosql.status.nosql_message.complete",
                          watch.Elapsed.TotalSeconds.ToString(Cf.N1),
                          matched.ToString(Cf.N0),
                          missingInTargetTotal.ToString(Cf.N0),
                          missingInSource.Count.ToString(Cf.N0)),
        };
    }

    /// <summary>
    /// Fetches the body of each listed primary key from both sides and flattens both to leaf paths;
    /// paths present on both sides with different values, or present on only one side, are reported as
    /// <see cref="ColumnMismatch"/>s.
    /// </summary>
    private async Task<List<RowMismatch>> CompareDocumentsAsync(
        ConnectionProfile source, string sourceCollection,
        ConnectionProfile target, string targetCollection,
        IReadOnlyList<string> keys, ISet<string>? ignoreFields, CancellationToken ct)
    {
        var result = new List<RowMismatch>(keys.Count);
        foreach (var key in keys)
        {
            ct.ThrowIfCancellationRequested();
            var columns = new List<ColumnMismatch>();
            try
            {
                var sourceDoc = await _noSql.Get(source.Type).GetAsync(source, sourceCollection, key, ct).ConfigureAwait(false);
                var targetDoc = await _noSql.Get(target.Type).GetAsync(target, targetCollection, key, ct).ConfigureAwait(false);
                if (sourceDoc is not null && targetDoc is not null)
                {
                    var sourceFlat = Flatten(sourceDoc.Body, ignoreFields);
                    var targetFlat = Flatten(targetDoc.Body, ignoreFields);
                    foreach (var path in sourceFlat.Keys.Concat(targetFlat.Keys).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
                    {
                        sourceFlat.TryGetValue(path, out var sourceValue);
                        targetFlat.TryGetValue(path, out var targetValue);
                        if (!string.Equals(sourceValue, targetValue, StringComparison.Ordinal))
                            columns.Add(new ColumnMismatch(path, sourceValue, targetValue));
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* best-effort — a body fetch failing for one key just yields an empty column diff */ }
            result.Add(new RowMismatch(key, columns));
        }
        return result;
    }

    /// <summary>Flattens a document body to leaf paths, dropping <paramref name="ignoreFields"/> and the document key.</summary>
    private static Dictionary<string, string?> Flatten(System.Text.Json.Nodes.JsonObject body, ISet<string>? ignoreFields)
    {
        var flat = new Dictionary<string, string?>(StringComparer.Ordinal);
        NoSqlDocuments.Flatten(NoSqlDocuments.Canonical(body), string.Empty, flat);
        foreach (var path in flat.Keys.ToList())
        {
            var top = path.Split('.', 2)[0];
            if (top == NoSqlDocuments.DocumentKey || (ignoreFields is not null && ignoreFields.Contains(top)))
                flat.Remove(path);
        }
        return flat;
    }

    /// <summary>
    /// Key stream over a data origin of <paramref name="profile"/> — a NoSQL connector's own read for a
    /// collection, or a SQL provider's WHERE-filtered keyset pages for a SQL table/view/SELECT.
    /// </summary>
    private async IAsyncEnumerable<string> AllKeysAsync(
        ConnectionProfile profile, DataOrigin origin, string keyColumn, string? where,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        if (DatabaseTypeInfo.IsNoSql(profile.Type))
        {
            await foreach (var document in _noSql.Get(profile.Type).ReadAsync(profile, origin.Text, null, ct).WithCancellation(ct).ConfigureAwait(false))
                yield return document.Key;
            yield break;
        }

        var provider = _providers.GetProvider(profile.Type);
        object? lastKey = null;
        while (true)
        {
            var page = await provider.FetchPageAsync(profile, origin, keyColumn, lastKey, SqlKeyPage, where,
                [keyColumn], ct).ConfigureAwait(false);
            if (page.Count == 0)
                yield break;
            foreach (var row in page)
            {
                if (!row.TryGetValue(keyColumn, out var keyValue))
                    continue;
                if (keyValue is null or DBNull)
                    continue;
                yield return Convert.ToString(keyValue, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            if (page.Count < SqlKeyPage)
                yield break;

            object? nextLastKey;
            lastKey = page[^1].TryGetValue(keyColumn, out nextLastKey) ? nextLastKey : null;
            if (lastKey is null)
                yield break;
        }
    }

    /// <summary>
    /// Memory guard: reports a warning up front when a NoSQL target holds more than
    /// <see cref="MemoryWarningDocuments"/> documents.
    /// </summary>
    private async Task WarnIfExtremeNoSqlVolumeAsync(
        ConnectionProfile target, string collection, IProgress<CompareProgress>? progress, CancellationToken ct)
    {
        if (!DatabaseTypeInfo.IsNoSql(target.Type))
            return;

        long? targetCount = null;
        try { targetCount = await _noSql.Get(target.Type).CountAsync(target, collection, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { /* purely informational — don't fail the operation over a count we couldn't get */ }

        if (targetCount is > MemoryWarningDocuments)
            progress?.Report(new CompareProgress
            {
                Phase = ComparePhase.PreparingSchema,
                Kind = ComparePhaseKind.Warning,
                Message = Localizer.T("nosql.status.memory_warning",
                              targetCount.Value.ToString(Cf.N0),
                              (targetCount.Value * 100 / (1024L * 1024)).ToString(Cf.N0))
            });
    }

    private readonly IProviderFactory _providers;
    private readonly INoSqlConnectorFactory _noSql;
}
