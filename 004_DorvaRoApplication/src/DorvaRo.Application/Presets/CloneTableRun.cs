using System.Text;
using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Presets;

/// <summary>Headless runner for clone-table presets, shared by the GUI and the CLI:
/// planning the DDL from the source (CREATE TABLE + indexes + foreign keys),
/// executing it on the target and — optional — replicating the data by reusing
/// ReplicatorRun, plus the plain-text and HTML evidence reports of a run.</summary>
public static class CloneTableRun
{
    /// <summary>Configuration problems that make clone-table presets refuse to
    /// run/plan.</summary>
    public static List<string> Problems(CloneTablePreset p)
    {
        var faults = new List<string>();
        if (!p.Tables.Any(t => !string.IsNullOrWhiteSpace(t)))
            faults.Add(L.T("At least one source table is required."));
        return faults;
    }

    /// <summary>Plans the clone: reads each source table's columns, indexes and
    /// foreign keys and builds the CREATE TABLE plus its index/FK DDL for the target
    /// dialect. Each target table is checked for existence: present + DropExisting
    /// schedules a DROP TABLE before the create, present without DropExisting keeps
    /// the table and lists its name as reused (the create is skipped); a duplicate
    /// target name is listed as reused too. Tables missing on the source are reported
    /// and skipped; a foreign key whose referenced table is not part of the clone, or
    /// that the dialect cannot declare, is reported instead of declared. Item order
    /// is referenced-before-referencing.</summary>
    public static async Task<ClonePlan> PlanAsync(
        (IDatabaseProvider Provider, ConnectionProfile Profile) source,
        (IDatabaseProvider Provider, ConnectionProfile Profile) target,
        IEnumerable<string> tables, CancellationToken ct,
        bool dropExisting = false, Func<string, string>? targetOf = null)
    {
        targetOf ??= t => t;
        var constraints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dialect = target.Provider.GetDialect();
        var reused = new List<string>();     // target table names kept without drop (or duplicate)
        var dropped = new List<string>();    // existing target tables dropped before the create
        var missing = new List<string>();
        var order = new List<ReplicatorTable>();
        var built = new Dictionary<string, CloneItem>(StringComparer.OrdinalIgnoreCase);

        foreach (var name in tables.Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var dest = targetOf(name);
            if (!constraints.Add(dest))
            {
                reused.Add(dest);
                continue;
            }

            // An existing target table is either reused (its name lands in `reused`
            // and the create is skipped) or dropped and recreated when DropExisting
            // is set.
            if (await target.Provider.TableExistsAsync(target.Profile, dest, ct).ConfigureAwait(false))
            {
                if (!dropExisting)
                {
                    reused.Add(dest);
                    continue;
                }
                dropped.Add(dest);
            }

            var cols = await source.Provider.GetColumnsAsync(source.Profile,
                DataOrigin.Table(name), ct).ConfigureAwait(false);
            if (cols.Count == 0) { missing.Add(name); dropped.Remove(dest); continue; }
            var pkParts = cols.Where(c => c.IsPrimaryKey).Select(c => c.ColumnName);
            var pk = KeyList.Join(pkParts);
            var idx = await source.Provider.GetIndexesAsync(source.Profile, name, ct).ConfigureAwait(false);
            var fks = await source.Provider.GetForeignKeyReferencesAsync(source.Profile, name, ct).ConfigureAwait(false);
            built[name] = new CloneItem(dest,
                cols,
                dialect.BuildCreateTable(dest, cols, pk.Length > 0 ? pk : null),
                idx.Select(i => dialect.BuildCreateIndex(dest,
                    i with { Name = deriveName(name, dest, i.Name) })).ToList(),
                fks,
                name);
            order.Add(new ReplicatorTable { Table = name });
        }

        // Referenced-before-referencing order; create order only (FK clauses live in
        // the separate sequence, so a cyclic FK still creates both tables cleanly).
        var items = ReplicatorPairing.SuggestOrder(order,
            t => built[t.Table].ForeignKeys.Select(f => f.RefTable), _ => 0L)
            .Select(t => built[t.Table])
            .ToList();

        var skipped = new List<string>();    // "table.col -> ref.col: reason"
        var fkSql = new List<string>();
        foreach (var it in items)
            foreach (var fk in it.ForeignKeys)
            {
                var target2 = items.FirstOrDefault(t => ReplicatorPairing.Same(t.Source, fk.RefTable));
                // The referenced table is not part of the clone: the FK cannot be
                // carried over.
                if (target2 is null)
                {
                    skipped.Add($"{it.Table}.{fk.ColumnName} -> {fk.RefTable}.{fk.RefColumn}: Reference table was not cloned: the constraint is skipped");
                    continue;
                }

                var suffix = $"{it.Table.Substring(it.Table.LastIndexOf('.') + 1)}_{fk.ColumnName}";
                var name = ("FK_" + suffix);
                if (name.Length > 60) name = name.Substring(0, 60);
                var skipGo = dialect.BuildAddForeignKey(it.Table,
                    fk with { RefTable = target2.Table }, name);
                if (skipGo.Length == 0)
                    skipped.Add($"{it.Table}.{fk.ColumnName} -> {fk.RefTable}.{fk.RefColumn} — dialect cannot carry foreign keys");
                else
                    fkSql.Add(skipGo);
            }

        return new ClonePlan(items, reused, missing, fkSql, skipped, dropped);
    }

    /// <summary>Whether the target accepts new tables
    /// (<see cref="IDatabaseProvider.CanCreateTablesAsync"/>), so clones refuse
    /// early instead of failing per table. Null when the probe itself fails.</summary>
    public static async Task<bool?> CanCreateAsync(
        (IDatabaseProvider Provider, ConnectionProfile Profile) target, CancellationToken ct)
    {
        try { return await target.Provider.CanCreateTablesAsync(target.Profile, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>The replicator preset that copies the planned tables' data from
    /// source to target, each keyed on its first primary-key column (else its first
    /// column).</summary>
    public static ReplicatorPreset ToReplicator(CloneTablePreset p, ClonePlan plan) =>
        new()
        {
            Source = p.Source, Target = p.Target, Mode = "upsert",
            PageSize = p.PageSize,
            Tables = plan.Items
                .Select(t =>
                {
                    var key = (t.Columns.FirstOrDefault(c => c.IsPrimaryKey) ?? t.Columns[0]).ColumnName;
                    return new ReplicatorTable
                    {
                        Table = t.Source, TargetTable = t.Table,
                        Key = key, TargetKey = key, Selected = true,
                    };
                })
                .ToList(),
        };

    /// <summary>Executes the plan: the scheduled DROP statements first, then every
    /// CREATE TABLE with its indexes in plan order, then — with CopyData — the data
    /// copy through ReplicatorRun, and the foreign keys last. The first failure stops
    /// the run; the result lists the created tables and the executed statements.</summary>
    public static async Task<CloneResult> RunAsync(
        ISyncService sync, CloneTablePreset p, ClonePlan plan,
        (IDatabaseProvider Provider, ConnectionProfile Profile) source,
        (IDatabaseProvider Provider, ConnectionProfile Profile) target,
        Action<string> log, CancellationToken ct, bool fromCli = false)
    {
        var executed = new List<string>();

        async Task Ddl(string sql)
        {
            await target.Provider.ExecuteDdlAsync(target.Profile, sql, ct).ConfigureAwait(false);
            executed.Add(sql);
        }

        var created = new List<string>();
        long rows = 0;
        try
        {
            // Phase D1: DROPs first — a real DROP on the target, absolutely never on
            // the source profile.
            var dialect = target.Provider.GetDialect();
            foreach (var name in plan.DropOrder)
            {
                ct.ThrowIfCancellationRequested();
                log(L.T("DROP {0}…", name));
                await Ddl("DROP TABLE " + dialect.QuoteIdentifier(name));
            }

            // Phase D2: the CREATE TABLE batch, with its own progress trace.
            foreach (var it in plan.Items)
            {
                ct.ThrowIfCancellationRequested();
                log(L.T("CREATE {0}…", it.Table));
                await Ddl(it.CreateSql);
                created.Add(it.Table);
                foreach (var ix in it.IndexSql)
                    await Ddl(ix);
            }

            // Phase D3: optional data copy — never over the source profile.
            if (p.CopyData)
            {
                log(L.T("COPY {0} tables…", plan.Items.Count));
                var done = await ReplicatorRun.RunAsync(sync, ToReplicator(p, plan),
                    source.Profile.Id, target.Profile.Id,
                    new ActionProgress<ReplicatorProgress>(pr =>
                    {
                        if (pr.Done is not null)
                            log($"[{pr.Index + 1}/{pr.Count}] {pr.Table.Table}: {pr.Done.Message}");
                    }),
                    fromCli, ct).ConfigureAwait(false);
                rows = done.Sum(d => d.Inserted);
                executed.Add($"COPY {plan.Items.Count} tables, {rows:N0} rows");
                if (done.FirstOrDefault(d => !d.Success) is { } failed)
                    return new CloneResult(false, created, rows,
                        failed.Table.Table + " — " + failed.Message, executed);
            }

            // Phase D4: foreign keys LAST, only after DDL + data.
            if (plan.ForeignKeySql.Count > 0)
                log(L.T("FK {0} references…", plan.ForeignKeySql.Count));
            foreach (var fk in plan.ForeignKeySql)
            {
                ct.ThrowIfCancellationRequested();
                await Ddl(fk);
            }
            return new CloneResult(true, created, rows, null, executed);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new CloneResult(false, created, rows,
                ex is OperationCanceledException ? L.T("Clone canceled.") : ex.Message,
                executed);
        }
    }

    /// <summary>The undo half of a clone: DROP TABLE for every created table in
    /// reverse creation order, each on its own; a failing drop is collected in the
    /// problems and the remaining drops still run.</summary>
    public static async Task<(int Dropped, List<string> Problems)> DropCreatedAsync(
        (IDatabaseProvider Provider, ConnectionProfile Profile) target,
        IReadOnlyList<string> created, CancellationToken ct = default)
    {
        var dialect = target.Provider.GetDialect();
        var problems = new List<string>();
        var dropped = 0;
        foreach (var name in Enumerable.Reverse(created))
        {
            try
            {
                await target.Provider.ExecuteDdlAsync(target.Profile,
                    "DROP TABLE " + dialect.QuoteIdentifier(name), ct).ConfigureAwait(false);
                dropped++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) // per-table, never abort
            {
                problems.Add(name + " — " + ex.Message);
            }
        }
        return (dropped, problems);
    }

    /// <summary>Plain-text evidence report of one clone run: execution parameters,
    /// the planned DDL, the executed statements (plus the data copy summary) and the
    /// captured log.</summary>
    public static string Report(DateTime when, string sourceLabel, string targetLabel,
        CloneTablePreset p, string script, CloneResult? result,
        IEnumerable<string> extraExecuted, string log)
    {
        var sb = new StringBuilder();
        sb.AppendLine("DorvaRo — Clon de tablas");
        sb.AppendLine($"Fecha: {when:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Origen: {sourceLabel}");
        sb.AppendLine($"Destino: {targetLabel}");
        sb.AppendLine($"Tablas planificadas: {p.TablesLabel()}");
        sb.AppendLine($"Copiar datos: {(p.CopyData ? "sí" : "no")} — tamaño del bloque: {p.PageSize:N0} — soltar tablas existentes en destino: {(p.DropExisting ? "sí" : "no")}");
        sb.AppendLine(result is null
            ? "No se ha ejecutado (solo planificación)."
            : result.Success
                ? $"Resultado: OK — {result.Created.Count} tablas creadas, {result.Rows:N0} filas copiadas."
                : "Resultado: FALLO — " + result.Error);
        sb.AppendLine().AppendLine("SQL planificado:").AppendLine(script.TrimEnd());
        sb.AppendLine().AppendLine("Ejecutados:");
        var executed = (result?.Executed ?? Array.Empty<string>()).Concat(extraExecuted).ToList();
        if (executed.Count == 0) sb.AppendLine("Ninguno.");
        foreach (var e in executed)
            sb.AppendLine(e.StartsWith("--", StringComparison.Ordinal) ? e : e + ";");
        sb.AppendLine().AppendLine("Log:")
            .AppendLine(log.Replace("✱", "\0").Replace("\0", Environment.NewLine).TrimEnd());
        return sb.ToString();
    }

    /// <summary>The HTML evidence report of one clone run: verdict, execution
    /// parameters, the planned DDL, what was executed (incl. the data copy summary)
    /// and the captured log.</summary>
    public static string ReportHtml(string version, DateTime when,
        string sourceLabel, string targetLabel, CloneTablePreset p,
        string script, CloneResult? result, IEnumerable<string> extraExecuted, string log,
        string? user = null)
    {
        var e = new EvidenceHtml(L.T("Clon de tablas"), when)
            .Verdict(result?.Success,
                result is null ? L.T("Solo planificación")
                : result.Success ? L.T("OK — {0} tablas creadas, {1} filas copiadas.", result.Created.Count, result.Rows.ToString("N0"))
                : result.Error ?? "")
            .Run(version, when, user: user)
            .Section(L.T("Parámetros de ejecución"))
            .Pairs((L.T("Origen"), sourceLabel),
                (L.T("Destino"), targetLabel), (L.T("Tablas planificadas"), p.TablesLabel()),
                (L.T("Copiar datos"), p.CopyData ? L.T("sí") : L.T("no")), (L.T("Tamaño del bloque"), p.PageSize.ToString("N0")),
                (L.T("Soltar tablas existentes en destino"), p.DropExisting ? L.T("sí") : L.T("no")));
        e.Section("SQL planificado").Code(script);
        var executed = (result?.Executed ?? Array.Empty<string>()).Concat(extraExecuted)
            .Select(x => x.StartsWith("--", StringComparison.Ordinal) ? x : x + ";").ToList();
        e.Section(L.T("Ejecutados"));
        if (executed.Count == 0) e.Note("Ninguno.");
        else e.Code(string.Join('\n', executed));
        e.Section(L.T("Log"));
        if (log.Trim().Length == 0) e.Note("Ninguno."); else e.Code(log);
        return e.Finish();
    }

    /// <summary>The DROP TABLE statements of the clone's rollback script, one per
    /// created table, quoted per the target dialect, in reverse creation order.</summary>
    public static IEnumerable<string> DropScript(ISqlDialect dialect, IReadOnlyList<string> created) =>
        Enumerable.Reverse(created)
            .Select(t => "DROP TABLE " + dialect.QuoteIdentifier(t) + ";");

    /// <summary>The object name without its schema (last dotted part).</summary>
    internal static string ShortName(string t) => t.Substring(t.LastIndexOf('.') + 1);

    /// <summary>Renames an index of a cloned table: when the index name contains the
    /// source table's short name (case-insensitive), that part is replaced by the
    /// target's short name; otherwise the target's short name is prefixed. The result
    /// is cut to 60 characters. Unchanged when source and target share the short
    /// name.</summary>
    internal static string deriveName(string sourceTable, string targetTable, string indexName)
    {
        var sk = ShortName(sourceTable);
        var tk = ShortName(targetTable);
        if (sk.Equals(tk, StringComparison.OrdinalIgnoreCase))
            return indexName;

        var derived = indexName.Contains(sk, StringComparison.OrdinalIgnoreCase)
            ? System.Text.RegularExpressions.Regex.Replace(indexName, System.Text.RegularExpressions.Regex.Escape(sk), tk.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            : tk + "_" + indexName;
        return derived.Length > 60 ? derived.Substring(0, 60) : derived;
    }

    /// <summary>Progress sink that reports synchronously on the calling thread.</summary>
    private sealed class ActionProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }
}
