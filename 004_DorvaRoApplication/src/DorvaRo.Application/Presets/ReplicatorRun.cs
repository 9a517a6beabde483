/*
 * Validates, expands and runs a replicator preset against a source and a target database, and
 * reports per-table results for synchronizing, status comparison and checksums. Validation,
 * pattern expansion, table pairing and key filling prepare the preset's table list. RunAsync then
 * builds one SyncOperation per selected table through BuildOperation. In ForceLoad mode with a
 * target side given, it first empties the target tables in the child-first order from
 * PlanFullLoad; a failed clear marks every table failed without syncing. With a target side and
 * ParallelTables above 1, tables run concurrently, each waiting for the earlier tables it
 * references. StatusAsync and ChecksumAsync walk the selected tables one by one, reporting a start
 * and a finish for each and turning exceptions into failed entries.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Application.Presets;

public static class ReplicatorRun
{
    /// <summary>
    /// Keeps the preset's order; every run method indexes into this list, so a result's Index is a
    /// position among selected tables, not in p.Tables.
    /// </summary>
    public static System.Collections.Generic.List<ReplicatorTable> Selected(ReplicatorPreset p) => p.Tables.Where(t => t.Selected).ToList();

    /// <summary>
    /// Collects every validation message at once; an entry with a null table concerns the preset as
    /// a whole rather than one table.
    /// </summary>
    public static System.Collections.Generic.List<(ReplicatorTable? Table, string Error)> Problems(ReplicatorPreset p)
    {
        List<(ReplicatorTable?, string)> problems = new();
        // A null Mode is replaced by a resource string, then trimmed and parsed ignoring case, so
        // " upsert " parses as Upsert; an unparsable mode lists all allowed names, and Postback is
        // rejected even though it parses.
        if (!Enum.TryParse<SyncMode>((p.Mode ?? Resources.LocalizedStrings.h()).Trim(), ignoreCase: true, out var mode))
            problems.Add((null, DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.acB(), string.Join(Resources.LocalizedStrings.fI(), Enum.GetNames<SyncMode>()))));
        else if (mode == SyncMode.Postback)
            problems.Add((null, DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.acb())));
        // Only selected tables are checked, and an empty selection is itself a problem.
        var selected = Selected(p);
        if (selected.Count == 0) problems.Add((null, DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.acC())));
        foreach (var t in selected)
        {
            // The key is checked only once the table name is present, so each table yields at most
            // one message.
            if (string.IsNullOrWhiteSpace(t.Table)) problems.Add((t, DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.acc())));
            else if (string.IsNullOrWhiteSpace(t.Key)) problems.Add((t, DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.acD())));
        }
        return problems;
    }

    /// <summary>
    /// Replaces Tables with every source table matching TablePattern that has a primary key, keeps
    /// saved Key, TargetTable and TargetKey of tables already listed, and orders the result by
    /// foreign-key references; the input preset is not changed.
    /// </summary>
    public static async Task<ReplicatorPreset> ExpandPatternAsync(IDatabaseProvider provider, ConnectionProfile source,
        ReplicatorPreset p, Action<string>? note, CancellationToken ct)
    {
        // Without a pattern the same instance comes back, not a copy.
        if (string.IsNullOrWhiteSpace(p.TablePattern)) return p;
        var existing = new List<ReplicatorTable>();
        // compositeToo keeps tables with a multi-column key, using the first key column instead of
        // skipping them.
        foreach (var (name, keyCol) in await KeyedTablesAsync(provider, source, p.TablePattern, note, ct, compositeToo: true).ConfigureAwait(false))
        {
            // Old entries are found by ReplicatorPairing.Same; listed tables that no longer match
            // the pattern are dropped.
            var saved = p.Tables.FirstOrDefault(t => ReplicatorPairing.Same(t.Table, name));
            // Every expanded table is selected, even one saved as deselected; a blank saved
            // TargetTable is derived from the source name through the two name masks.
            existing.Add(new ReplicatorTable
            {
                Table = name, Selected = true,
                Key = string.IsNullOrWhiteSpace(saved?.Key) ? keyCol : saved.Key,
                TargetTable = string.IsNullOrWhiteSpace(saved?.TargetTable)
                    ? ReplicatorPairing.MapName(name, p.SourceNameMask, p.TargetNameMask) : saved.TargetTable,
                TargetKey = saved?.TargetKey
            });
        }
        // Keyed by the entry objects themselves so SuggestOrder's parent selector can look them
        // up; one foreign-key query per table, run one after another on the source.
        var parents = new Dictionary<ReplicatorTable, List<string>>();
        foreach (var t in existing)
            parents[t] = (await provider.GetForeignKeyReferencesAsync(source, t.Table, ct).ConfigureAwait(false))
                         .Select(r => r.RefTable).ToList();
        // Round-trip keeps every other setting of the preset.
        var copy = System.Text.Json.JsonSerializer.Deserialize<ReplicatorPreset>(
            System.Text.Json.JsonSerializer.Serialize(p, SyncPreset.Options), SyncPreset.Options)!;
        copy.TablePattern = null;
        // The third selector gives every table 0; with TablePattern now null, passing the copy
        // back in returns it unchanged at the first check.
        copy.Tables = ReplicatorPairing.SuggestOrder(existing, t => parents[t], t => 0L);
        return copy;
    }

    /// <summary>
    /// Returns each table matching the pattern with its primary-key column; tables left out are
    /// reported through note, and a final note gives the pattern and how many matched.
    /// </summary>
    public static async Task<List<(string Table, string Key)>> KeyedTablesAsync(IDatabaseProvider provider, ConnectionProfile profile,
        string pattern, Action<string>? note, CancellationToken ct, bool compositeToo = false)
    {
        var pairs = new List<(string, string)>();
        foreach (var name in (await provider.GetTablesAsync(profile, ct).ConfigureAwait(false)).Select(QualifiedName).Where(n => ReplicatorPairing.MatchesPattern(n, pattern)))
        {
            // Cancellation is checked before each column query, so a long table list stops between
            // tables.
            ct.ThrowIfCancellationRequested();
            var keys = (await provider.GetColumnsAsync(profile, DataOrigin.Table(name), ct).ConfigureAwait(false)).Where(c => c.IsPrimaryKey).ToList();
            // Example: a table with a two-column key is skipped with a note by default, but with
            // compositeToo the pair uses keys[0], the first key column in the provider's order.
            if (keys.Count == 1 || (compositeToo && keys.Count > 1)) pairs.Add((name, keys[0].ColumnName));
            else note?.Invoke(DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aoV(), name));
        }
        note?.Invoke(DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aov(), pattern.Trim(), pairs.Count));
        return pairs;
    }

    /// <summary>Lists both sides once; returns the paired tables, all selected, and how many source tables found no pair.</summary>
    public static async Task<(List<ReplicatorTable> Pairs, int AutoCreated)> PairTablesAsync(
        (IDatabaseProvider, ConnectionProfile) source, (IDatabaseProvider, ConnectionProfile) target, CancellationToken ct)
    {
        // Both lists use qualified names so they compare with the same spelling rules as the rest
        // of the preset.
        var src = (await source.Item1.GetTablesAsync(source.Item2, ct).ConfigureAwait(false)).Select(QualifiedName).ToList();
        var dst = (await target.Item1.GetTablesAsync(target.Item2, ct).ConfigureAwait(false)).Select(QualifiedName).ToList();
        // Merge starts from no saved entries; entries without a source name or without a target
        // table are dropped.
        var pairs = ReplicatorPairing.Merge(Array.Empty<ReplicatorTable>(), src, dst, null, null)
            .Where(p => p.Table.Length > 0 && !string.IsNullOrEmpty(p.TargetTable)).ToList();
        foreach (var p in pairs) p.Selected = true;
        // Example: source tables A, B and C with pairs only for A and C give a count of 1.
        return (pairs, src.Count(s => !pairs.Any(p => ReplicatorPairing.Same(p.Table, s))));
    }

    /// <summary>
    /// Fills only blank Key and TargetKey values, in place, and only on selected tables; values
    /// already set are kept.
    /// </summary>
    public static async Task FillKeysAsync(IEnumerable<ReplicatorTable> tables, (IDatabaseProvider, ConnectionProfile) source,
        (IDatabaseProvider, ConnectionProfile) target, CancellationToken ct)
    {
        foreach (var t in tables.Where(t => t.Selected))
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(t.Key))
                t.Key = await ResolveKeyColumnAsync(source, t.Table.Trim(), ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(t.TargetKey))
                t.TargetKey = await ResolveKeyColumnAsync(target, TargetName(t), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The schema prefix is left out when empty or equal, ignoring case, to a resource-defined
    /// schema name; otherwise it is joined to the table name with the resource separator.
    /// </summary>
    public static string QualifiedName(TableInfo t)
        => string.IsNullOrEmpty(t.SchemaName) || t.SchemaName.Equals(Resources.LocalizedStrings.acd(), StringComparison.OrdinalIgnoreCase)
        ? t.TableName : t.SchemaName + Resources.LocalizedStrings.EV() + t.TableName;

    /// <summary>An unparsable mode falls back to Upsert.</summary>
    public static SyncMode ModeOf(ReplicatorPreset p)
        => Enum.TryParse<SyncMode>((p.Mode ?? Resources.LocalizedStrings.h()).Trim(), ignoreCase: true, out var m) ? m : SyncMode.Upsert;

    /// <summary>
    /// Both branches trim, so a whitespace-only TargetTable counts as unset.
    /// </summary>
    public static string TargetName(ReplicatorTable t) => string.IsNullOrWhiteSpace(t.TargetTable) ? t.Table.Trim() : t.TargetTable.Trim();

    /// <summary>
    /// Translates one table entry into a sync request; blank optional names become null so the sync
    /// service uses its own defaults.
    /// </summary>
    public static SyncOperation BuildOperation(ReplicatorPreset p, ReplicatorTable t, Guid sourceId, Guid targetId, bool fromCli,
        bool cleared = false, Func<IReadOnlyList<string>, Task<bool>>? confirmIdentityAdjust = null)
    {
        var key = t.Key.Trim();
        // Example: Key "Id" with TargetKey " ID " trims and compares ignoring case, so
        // DestKeyColumn becomes null.
        var targetKey = t.TargetKey?.Trim();
        return new SyncOperation
        {
            SourceProfileId = sourceId, TargetProfileId = targetId,
            SourceTableName = t.Table.Trim(), SourceKind = SourceKind.Table,
            DestTableName = string.IsNullOrWhiteSpace(t.TargetTable) ? null : t.TargetTable.Trim(),
            KeyColumn = key,
            DestKeyColumn = string.IsNullOrEmpty(targetKey) || targetKey.Equals(key, StringComparison.OrdinalIgnoreCase) ? null : targetKey,
            // A cleared target has no rows to match, so a cleared run only inserts.
            Mode = cleared ? SyncMode.InsertOnly : ModeOf(p), PageSize = p.PageSize, KeepIdentity = p.KeepIdentity,
            UseTempStaging = p.UseTempStaging, AdvanceIdentity = p.AdvanceIdentity,
            ConfirmIdentityAdjust = confirmIdentityAdjust, SkipRowCount = p.SkipRowCount, FromCli = fromCli
        };
    }

    /// <summary>
    /// Returns one result per table that ran; a cancelled table produces no entry, so Index values
    /// can have gaps.
    /// </summary>
    public static async Task<List<ReplicatorTableDone>> RunAsync(ISyncService sync, ReplicatorPreset p, Guid sourceId, Guid targetId,
        IProgress<ReplicatorProgress>? progress, bool fromCli, CancellationToken ct,
        (IDatabaseProvider Src, ConnectionProfile Profile)? fullLoad = null, Action<string>? note = null,
        Func<IReadOnlyList<string>, Task<bool>>? confirmIdentityAdjust = null)
    {
        var tables = Selected(p);
        var cleared = false;
        // Clearing happens only in ForceLoad mode with fullLoad given; the provider and profile in
        // fullLoad act as the target side here and in FullLoadLevelsAsync.
        if (ModeOf(p) == SyncMode.ForceLoad && fullLoad is { } full)
        {
            var error = await ClearTargetAsync(full.Src, full.Profile, tables.Select(TargetName).ToList(), note, ct).ConfigureAwait(false);
            if (error is not null)
            {
                // The first table carries the clear error and the rest a shared resource message,
                // all with zero counts and each reported as done.
                var failed = tables.Select((t, i) => new ReplicatorTableDone(i, t, false, 0, 0, 0,
                    i == 0 ? error : DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aoq()))).ToList();
                foreach (var f in failed)
                    progress?.Report(new ReplicatorProgress(f.Index, tables.Count, f.Table, null, f));
                return failed;
            }
            // Makes BuildOperation switch every table to InsertOnly.
            cleared = true;
        }
        List<int>[]? levels;
        // A cancellation while reading relationships returns an empty list; other errors there are
        // turned into a sequential run inside FullLoadLevelsAsync.
        try { levels = await FullLoadLevelsAsync(p, tables, fullLoad, note, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return new(); }
        if (levels is not null)
        {
            // Concurrent tables would otherwise call the caller's progress at the same time.
            progress = progress is null ? null : new LockedProgress<ReplicatorProgress>(progress);
            if (confirmIdentityAdjust is not null)
            {
                // Wraps the prompt so parallel tables ask one at a time.
                var confirm = confirmIdentityAdjust;
                var one = new SemaphoreSlim(1);
                confirmIdentityAdjust = async names =>
                {
                    await one.WaitAsync().ConfigureAwait(false);
                    try { return await confirm(names).ConfigureAwait(false); } finally { one.Release(); }
                };
            }
        }
        if (levels is null)
        {
            var done = new List<ReplicatorTableDone>();
            // Stops at cancellation or when a table returns null; a table that fails still lets
            // the next one run.
            for (var i = 0; i < tables.Count && !ct.IsCancellationRequested; i++)
            {
                var r = await RunOneAsync(i).ConfigureAwait(false);
                if (r is null) break;
                done.Add(r);
            }
            return done;
        }
        var tasks = new List<Task<ReplicatorTableDone?>>(tables.Count);
        // Example: ParallelTables 10 gives four slots and 0 gives one; in this branch the value is
        // already at least 2.
        using var slots = new SemaphoreSlim(Math.Clamp(p.ParallelTables, 1, 4));
        for (var i = 0; i < tables.Count; i++)
        {
            var index = i;
            // levels[i] holds only indexes below i, so each parent task already exists when read.
            var mothers = levels[i].Select(m => tasks[m]).ToArray();
            tasks.Add(Task.Run(async () =>
            {
                // Parents finish before the child takes a slot, so a waiting child never holds one.
                await Task.WhenAll(mothers).ConfigureAwait(false);
                // A parent only gates the order: a parent whose sync failed still completes its
                // task, and the child then runs.
                try { await slots.WaitAsync(ct).ConfigureAwait(false); } catch (OperationCanceledException) { return null; }
                // Checked again after getting a slot so a cancelled run starts no new table; the
                // slot is handed back first.
                if (ct.IsCancellationRequested) { slots.Release(); return null; }
                try { return await RunOneAsync(index).ConfigureAwait(false); } finally { slots.Release(); }
            }));
        }
        // Results come back in index order with the cancelled tables' nulls removed.
        return (await Task.WhenAll(tasks).ConfigureAwait(false)).OfType<ReplicatorTableDone>().ToList();
        // Shared by both branches: reports a start, runs the sync, reports the finish;
        // cancellation returns null without a finish report, while any other exception becomes a
        // failed result.
        async Task<ReplicatorTableDone?> RunOneAsync(int index)
        {
            var t = tables[index];
            progress?.Report(new ReplicatorProgress(index, tables.Count, t, null, null));
            var op = BuildOperation(p, t, sourceId, targetId, fromCli, cleared, confirmIdentityAdjust);
            // Each sync progress value is re-wrapped with this table's index and the table count.
            var child = progress is null ? null : new SyncProgressReporter(v => progress.Report(new ReplicatorProgress(index, tables.Count, t, v, null)));
            ReplicatorTableDone done;
            try
            {
                var result = await sync.SynchronizeAsync(op, child, ct).ConfigureAwait(false);
                done = new ReplicatorTableDone(index, t, result.Success, result.TotalRecords, result.Inserted, result.Updated, result.Message);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; } // let the chain stop
            catch (Exception ex) { done = new ReplicatorTableDone(index, t, false, 0, 0, 0, DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aoR(), ex.Message)); }
            progress?.Report(new ReplicatorProgress(index, tables.Count, t, null, done));
            return done;
        }
    }

    /// <summary>For a parallel run: per table, the indexes of the earlier tables it references; null runs the tables one by one.</summary>
    private static async Task<List<int>[]?> FullLoadLevelsAsync(ReplicatorPreset p, List<ReplicatorTable> tables,
        (IDatabaseProvider Src, ConnectionProfile Profile)? target, Action<string>? note, CancellationToken ct)
    {
        // Any of these returns null: one slot, fewer than two tables, no target side, or a Sqlite
        // target.
        var parallel = Math.Clamp(p.ParallelTables, 1, 4);
        if (parallel == 1 || tables.Count < 2 || target is not { } side || side.Profile.Type == DatabaseType.Sqlite)
            return null;
        var names = tables.Select(TargetName).ToList();
        var dependencies = new List<int>[tables.Count];
        try
        {
            for (var i = 0; i < tables.Count; i++)
            {
                // Relationships are read from the target database for the target names, one table
                // at a time.
                var refs = (await side.Src.GetForeignKeyReferencesAsync(side.Profile, names[i], ct).ConfigureAwait(false))
                    .Select(r => r.RefTable).ToList();
                // Only earlier tables count; example: with Orders before Customers and Orders
                // referencing Customers, Orders gets no dependency and both may run together.
                dependencies[i] = Enumerable.Range(0, i).Where(j => refs.Any(r => ReplicatorPairing.Same(r, names[j]))).ToList();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reading the relationships failed; the note carries the error and the run goes
            // sequential.
            note?.Invoke(DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aoW(), ex.Message));
            return null; // without the relationships the run goes one table at a time
        }
        note?.Invoke(DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aow(), parallel));
        return dependencies;
    }

    /// <summary>Children clear before their parents; a cycle falls back to the remaining tables in reverse run order.
    /// External lists outside tables that reference a run table; OutOfOrder lists each table whose parent runs after it.</summary>
    public static FullLoadPlan PlanFullLoad(IReadOnlyList<string> targets, IReadOnlyDictionary<string, List<string>> parentsOf)
    {
        // Position in targets under ReplicatorPairing.Same, or -1 when the table is not in the
        // run.
        int IndexOf(string name) => targets.ToList().FindIndex(t => ReplicatorPairing.Same(t, name));
        // The run's own tables a table references, itself left out.
        List<string> ParentsOf(string table) => (parentsOf.FirstOrDefault(p => ReplicatorPairing.Same(p.Key, table)).Value ?? new())
            .Select(IndexOf).Where(i => i >= 0 && !ReplicatorPairing.Same(targets[i], table)).Distinct().Select(i => targets[i]).ToList();
        // Tables outside the run (keys missing from targets) that reference a run table, each
        // given as the referencing table, a resource separator and the run table.
        var external = parentsOf.Where(p => IndexOf(p.Key) < 0)
            .SelectMany(p => p.Value.Where(v => IndexOf(v) >= 0).Select(v => p.Key + Resources.LocalizedStrings.IM() + targets[IndexOf(v)]))
            .Distinct().ToList();
        // Example: targets Orders, Customers with Orders referencing Customers yields Orders,
        // separator, Customers, because the parent would be filled after its child.
        var outOfOrder = targets.SelectMany((t, i) => ParentsOf(t).Where(v => IndexOf(v) > i).Select(v => t + Resources.LocalizedStrings.IM() + v)).ToList();
        // Run tables that some run table references, compared ignoring case; handed to
        // ClearTablesAsync.
        var referenced = targets.SelectMany(t => ParentsOf(t)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pending = targets.ToList();
        var order = new List<string>(targets.Count);
        while (pending.Count > 0)
        {
            // Takes the last pending table that no other pending table references; example:
            // Customers, Orders with Orders referencing Customers clears Orders first, then
            // Customers.
            var t = pending.LastOrDefault(c => !pending.Any(o => o != c && ParentsOf(o).Contains(c))) ?? pending[^1]; // a cycle: whatever remains, any order will do
            order.Add(t);
            pending.Remove(t);
        }
        return new FullLoadPlan(order, referenced, external, outOfOrder);
    }

    /// <summary>Empties the target tables, children first; the relationships come from the target database itself.</summary>
    private static async Task<string?> ClearTargetAsync(IDatabaseProvider provider, ConnectionProfile target,
        List<string> targets, Action<string>? note, CancellationToken ct)
    {
        // Returns null when cleared, otherwise the message to show; nothing is cleared when any
        // check fails.
        note?.Invoke(DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aor(), targets.Count));
        var parentsOf = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Qualified names of every table in the target, compared against the run's names in
            // MissingTargets.
            var existing = (await provider.GetTablesAsync(target, ct).ConfigureAwait(false)).Select(QualifiedName).ToList();
            var missing = MissingTargets(targets, existing);
            // A schema-free provider creates its collections on write; every other one cannot clear a table that is not there.
            if (missing.Count > 0 && provider.SupportedType != DatabaseType.MongoDb)
                return DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aoS(), string.Join(Resources.LocalizedStrings.j(), missing));
            // Reaches this point with missing names only for MongoDb; those are skipped rather
            // than cleared.
            targets = targets.Except(missing, StringComparer.OrdinalIgnoreCase).ToList();
            // Relationships of every target table are read, not only the run's, so PlanFullLoad
            // can find outside tables that reference run tables.
            foreach (var t in existing)
            {
                ct.ThrowIfCancellationRequested();
                var refs = await provider.GetForeignKeyReferencesAsync(target, t, ct).ConfigureAwait(false);
                parentsOf[t] = refs.Select(r => r.RefTable).ToList();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aos(), ex.Message); }
        var plan = PlanFullLoad(targets, parentsOf);
        // An outside reference or an out-of-order pair aborts before any table is touched.
        if (plan.External.Count > 0) return DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aoT(), string.Join(Resources.LocalizedStrings.j(), plan.External));
        if (plan.OutOfOrder.Count > 0) return DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aot(), string.Join(Resources.LocalizedStrings.j(), plan.OutOfOrder));
        note?.Invoke(DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aoU(), string.Join(Resources.LocalizedStrings.j(), plan.ClearOrder)));
        // The provider receives the child-first order and the referenced set together.
        try { await provider.ClearTablesAsync(target, plan.ClearOrder, plan.Referenced, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aou(), ex.Message); }
        return null;
    }

    /// <summary>
    /// A target counts as present when an existing name equals it ignoring case or, for a name
    /// without '.', when an existing name ends with the resource separator followed by it.
    /// </summary>
    public static System.Collections.Generic.List<string> MissingTargets(System.Collections.Generic.IEnumerable<string> targets,
        System.Collections.Generic.IReadOnlyList<string> existing)
        => targets.Where(t => !existing.Any(x => x.Equals(t, StringComparison.OrdinalIgnoreCase) || (!t.Contains('.') && x.EndsWith(Resources.LocalizedStrings.EV() + t, StringComparison.OrdinalIgnoreCase)))).ToList();

    /// <summary>
    /// Reuses BuildOperation so table and key names follow the same trimming and null rules as a
    /// sync; only the naming and paging carry over, and value comparison is turned off.
    /// </summary>
    public static CompareOperation BuildCompare(ReplicatorPreset p, ReplicatorTable t, Guid sourceId, Guid targetId, bool fromCli)
    {
        var op = BuildOperation(p, t, sourceId, targetId, fromCli);
        return new CompareOperation
        {
            SourceProfileId = sourceId, TargetProfileId = targetId,
            SourceTableName = op.SourceTableName, SourceKind = SourceKind.Table,
            DestTableName = op.DestTableName, KeyColumn = op.KeyColumn, DestKeyColumn = op.DestKeyColumn,
            PageSize = p.PageSize, CompareValues = false, FromCli = fromCli
        };
    }

    /// <summary>
    /// Compares the selected tables one at a time, stopping at cancellation.
    /// </summary>
    public static async Task<List<ReplicatorStatusDone>> StatusAsync(ICompareService compare, ReplicatorPreset p, Guid sourceId, Guid targetId,
        IProgress<ReplicatorStatusProgress>? progress, bool fromCli, CancellationToken ct)
    {
        var tables = Selected(p);
        var done = new List<ReplicatorStatusDone>();
        for (var i = 0; i < tables.Count; i++)
        {
            if (ct.IsCancellationRequested) break;
            var index = i;
            var t = tables[i];
            progress?.Report(new ReplicatorStatusProgress(index, tables.Count, t, null, null));
            var op = BuildCompare(p, t, sourceId, targetId, fromCli);
            var child = progress is null ? null : new ActionProgress<CompareProgress>(v => progress.Report(new ReplicatorStatusProgress(index, tables.Count, t, v, null)));
            ReplicatorStatusDone status;
            try
            {
                var result = await compare.CompareAsync(op, child, ct);
                // A failed result during cancellation is treated as the cancellation itself and
                // not recorded.
                if (!result.Success && ct.IsCancellationRequested) break;
                status = new ReplicatorStatusDone(index, t, result.Success, result.SourceTotal, result.DestinationTotal,
                    result.MissingInDestinationCount, result.MissingInSourceCount, result.MissingInDestinationSample, result.MissingInSourceSample, result.Message);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                status = new ReplicatorStatusDone(index, t, false, 0, 0, 0, 0, Array.Empty<string>(), Array.Empty<string>(),
                    DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aoR(), ex.Message));
            }
            done.Add(status);
            progress?.Report(new ReplicatorStatusProgress(index, tables.Count, t, null, status));
        }
        return done;
    }

    /// <summary>
    /// Tries a checksum per table, falls back to per-column totals, then to plain row counts.
    /// </summary>
    public static async Task<List<ReplicatorChecksumDone>> ChecksumAsync(ReplicatorPreset p,
        (IDatabaseProvider Provider, ConnectionProfile Profile) source, (IDatabaseProvider Provider, ConnectionProfile Profile) target,
        IProgress<ReplicatorChecksumProgress>? progress, CancellationToken ct)
    {
        var tables = Selected(p);
        var done = new List<ReplicatorChecksumDone>();
        // Distinct engines can't exchange checksums; real counts still compare.
        var sameEngine = source.Profile.Type == target.Profile.Type;
        for (var i = 0; i < tables.Count && !ct.IsCancellationRequested; i++)
        {
            var t = tables[i];
            progress?.Report(new ReplicatorChecksumProgress(i, tables.Count, t, null));
            ReplicatorChecksumDone v;
            try
            {
                var src = t.Table.Trim();
                var dst = TargetName(t);
                // A schemaless database has no columns to pair; its tables are still compared, not skipped.
                List<ColumnSchema>[] schemas = source.Provider.IsSchemaless || target.Provider.IsSchemaless
                    ? [new(), new()]
                    : await Task.WhenAll(source.Provider.GetColumnsAsync(source.Profile, DataOrigin.Table(src), ct),
                        target.Provider.GetColumnsAsync(target.Profile, DataOrigin.Table(dst), ct));
                // Both checksum calls receive the paired columns in the same order, one list in
                // source spelling and one in target spelling.
                var pairs = MatchColumns(schemas[0], schemas[1]);
                (long, string)? a = null, b = null;
                // Item1 of each checksum is used as the row count and Item2 as the compared value.
                if (sameEngine)
                {
                    var sums = await Task.WhenAll(source.Provider.ChecksumAsync(source.Profile, src, pairs.Select(x => x.Source).ToList(), ct),
                        target.Provider.ChecksumAsync(target.Profile, dst, pairs.Select(x => x.Target).ToList(), ct));
                    a = sums[0];
                    b = sums[1];
                }
                // Stays null when either side gave no checksum, including every cross-engine
                // table.
                bool? equal = a.HasValue && b.HasValue ? a.Value.Item2 == b.Value.Item2 : null;
                // Column totals are only read when the checksums disagree or could not be taken.
                var totals = equal == true || pairs.Count == 0 ? null
                    : await CompareColumnTotalsAsync(source, target, src, dst, pairs, schemas[0], schemas[1], ct);
                // Equal or unequal checksums decide the result; found totals are attached only
                // when the checksums differ.
                if (equal.HasValue)
                    v = new ReplicatorChecksumDone(i, t, true, a!.Value.Item1, b!.Value.Item1, equal, Resources.LocalizedStrings.h(), false, totals?.Differing);
                else if (totals is { } found)
                    v = new ReplicatorChecksumDone(i, t, true, found.SourceCount, found.TargetCount, found.Differing.Count == 0, Resources.LocalizedStrings.h(), true, found.Differing);
                else
                {
                    // No checksum and no totals: only the row counts are compared, and content
                    // stays unknown.
                    var counts = await Task.WhenAll(source.Provider.CountAsync(source.Profile, DataOrigin.Table(src), null, ct),
                        target.Provider.CountAsync(target.Profile, DataOrigin.Table(dst), null, ct));
                    v = new ReplicatorChecksumDone(i, t, true, counts[0], counts[1], null, Resources.LocalizedStrings.h(), false, null);
                }
                // The message is computed from the finished record so it matches the fields above.
                v = v with { Message = ChecksumMessage(v) };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { v = new ReplicatorChecksumDone(i, t, false, 0, 0, null, DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.aoR(), ex.Message), false, null); }
            done.Add(v);
            progress?.Report(new ReplicatorChecksumProgress(i, tables.Count, t, v));
        }
        return done;
    }

    /// <summary>Row counts of both sides and the source columns whose totals differ; null when either side cannot total its columns.</summary>
    private static async Task<(long SourceCount, long TargetCount, List<string> Differing)?> CompareColumnTotalsAsync(
        (IDatabaseProvider Provider, ConnectionProfile Profile) source, (IDatabaseProvider Provider, ConnectionProfile Profile) target,
        string srcTable, string dstTable, List<(string Source, string Target)> pairs,
        List<ColumnSchema> srcCols, List<ColumnSchema> dstCols, CancellationToken ct)
    {
        // A pair whose sides fall in different total groups is totalled as unknown.
        var cats = pairs.Select(x =>
        {
            // The category is read from the source column; the target column only decides whether
            // the pair stays comparable.
            var category = CategorizeColumn(srcCols, x.Source);
            var other = CategorizeColumn(dstCols, x.Target);
            return ColumnTotals.GroupOf(category) != ColumnTotals.GroupOf(other) ? TypeCategory.Unknown : category;
        }).ToList();
        // Both sides total the same category list, so their slot layouts line up.
        var totals = await Task.WhenAll(
            source.Provider.ColumnTotalsAsync(source.Profile, srcTable, pairs.Select((x, i) => (x.Source, cats[i])).ToList(), ct),
            target.Provider.ColumnTotalsAsync(target.Profile, dstTable, pairs.Select((x, i) => (x.Target, cats[i])).ToList(), ct));
        // Either side unable to total returns null so the caller falls back to counts.
        if (totals[0] is not { } srcTotals || totals[1] is not { } dstTotals)
            return null;
        var differing = new List<string>();
        // Slot 0 holds the row count; each pair then takes Width(category) slots, e.g. widths 2
        // and 1 use slots 1–2 and 3.
        var at = 1;
        for (var j = 0; j < pairs.Count; j++)
        {
            var width = ColumnTotals.Width(cats[j]);
            for (var k = 0; k < width; k++)
                if (!ColumnTotals.Same(srcTotals[at + k], dstTotals[at + k])) { differing.Add(pairs[j].Source); break; }
            at += width;
        }
        // The row counts come from slot 0 of each side.
        return (Convert.ToInt64(srcTotals[0]), Convert.ToInt64(dstTotals[0]), differing);
    }

    /// <summary>The columns both sides have, paired by name regardless of case.</summary>
    internal static List<(string Source, string Target)> MatchColumns(IEnumerable<ColumnSchema> src, IEnumerable<ColumnSchema> dst)
    {
        // For duplicate target names differing only in case, the first spelling is used.
        Dictionary<string, string> dstByName = dst.GroupBy(c => c.ColumnName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().ColumnName, StringComparer.OrdinalIgnoreCase);
        // Sorting ignoring case, then ordinally, gives one deterministic column order on every
        // run.
        return src.Where(c => dstByName.ContainsKey(c.ColumnName))
            .OrderBy(c => c.ColumnName, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.ColumnName, StringComparer.Ordinal)
            .Select(c => (c.ColumnName, dstByName[c.ColumnName])).ToList();
    }

    /// <summary>The line shown for a table's checksum result.</summary>
    public static string ChecksumMessage(ReplicatorChecksumDone d) => d switch
    {
        { Success: false } => d.Message,
        _ when d.SourceCount != d.TargetCount => DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.acg(),
            d.SourceCount.ToString(Resources.LocalizedStrings.v()), d.TargetCount.ToString(Resources.LocalizedStrings.v())),
        { ContentEqual: false, DifferentColumns: { Count: > 0 } columns } => DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.acG(),
            d.SourceCount.ToString(Resources.LocalizedStrings.v()), string.Join(Resources.LocalizedStrings.j(), columns)),
        { ContentEqual: null } => DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.acE(), d.SourceCount.ToString(Resources.LocalizedStrings.v())),
        { ContentEqual: true } => DorvaRo.Localization.Localizer.T(d.ByTotals ? Resources.LocalizedStrings.acF() : Resources.LocalizedStrings.ace(), d.SourceCount.ToString(Resources.LocalizedStrings.v())),
        _ => DorvaRo.Localization.Localizer.T(Resources.LocalizedStrings.acf(), d.SourceCount.ToString(Resources.LocalizedStrings.v())),
    };

    /// <summary>
    /// Prefers the first primary-key column, then the first column, then a resource default when
    /// the table has no columns.
    /// </summary>
    internal static async Task<string> ResolveKeyColumnAsync((IDatabaseProvider Provider, ConnectionProfile Profile) side, string table, CancellationToken ct)
    {
        var cols = await side.Provider.GetColumnsAsync(side.Profile, DataOrigin.Table(table), ct).ConfigureAwait(false);
        // Only the first key column is used when the key has several columns.
        return cols.FirstOrDefault(c => c.IsPrimaryKey)?.ColumnName ?? (cols.Count > 0 ? cols[0].ColumnName : Resources.LocalizedStrings.h());
    }

    /// <summary>
    /// Finds the column by exact, case-sensitive name.
    /// </summary>
    internal static TypeCategory CategorizeColumn(List<ColumnSchema> cols, string name) => ColumnType.Categorize(cols.First(c => c.ColumnName == name));

    /// <summary>Serializes reports coming from parallel tables.</summary>
    private sealed class LockedProgress<T> : IProgress<T>
    {
        /// <summary>
        /// The wrapped reporter; every call goes through _gate.
        /// </summary>
        private readonly IProgress<T> _inner;
        private readonly Lock _gate = new();

        public LockedProgress(IProgress<T> inner) => _inner = inner;

        public void Report(T value)
        {
            // Holding the lock while reporting keeps reports from parallel tables from
            // interleaving.
            lock (_gate) _inner.Report(value);
        }
    }

    /// <summary>Reports straight on the calling thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class ActionProgress<T> : IProgress<T>
    {
        /// <summary>
        /// Called synchronously inside Report, so a compare progress report reaches the caller
        /// before the comparison continues.
        /// </summary>
        private readonly Action<T> _handler;

        public ActionProgress(Action<T> handler) => _handler = handler;

        public void Report(T value) => _handler(value);
    }

    /// <summary>
    /// Forwards each sync progress value straight to the handler on the reporting thread.
    /// </summary>
    private sealed class SyncProgressReporter : IProgress<SyncProgress>
    {
        private readonly Action<SyncProgress> _handler;

        public SyncProgressReporter(Action<SyncProgress> handler) => _handler = handler;

        public void Report(SyncProgress value) => _handler(value);
    }
}
