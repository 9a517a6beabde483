using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Presets;

/// <summary>One source table to create: its columns, then its indexes.</summary>
/// <param name="Table">The target table name.</param>
/// <param name="SourceTable">The source table it was read from; null when the
/// source name carries over unchanged.</param>
public sealed record CloneItem(string Table, IReadOnlyList<ColumnSchema> Columns, string CreateSql, IReadOnlyList<string> IndexSql, IReadOnlyList<ForeignKeyRef> ForeignKeys, string? SourceTable = null)
{
    /// <summary>The source table name (Table when no target name is set).</summary>
    public string Source => SourceTable ?? Table;
}

/// <summary>
/// The clone, fully prepared from the source's own schema listing — the same
/// schema, indexes, keys, constraints and collations as the source, written in
/// the target's dialect. Nothing the planner drafts.
/// </summary>
public sealed record ClonePlan(IReadOnlyList<CloneItem> Items, IReadOnlyList<string> Existing, IReadOnlyList<string> NotFound, IReadOnlyList<string> ForeignKeySql, IReadOnlyList<string> ForeignKeysSkipped, IReadOnlyList<string>? ToDrop = null)
{
    /// <summary>
    /// A null drop list reads as empty.
    /// </summary>
    public IReadOnlyList<string> Dropping => ToDrop ?? [];

    /// <summary>The tables to drop before creating, children first — the reverse of
    /// the clone order, so a referenced table goes after whatever references it.</summary>
    internal IEnumerable<string> DropOrder => Items.Select(i => i.Table).Reverse().Where(t => Dropping.Contains(t, StringComparer.OrdinalIgnoreCase));

    /// <summary>Everything resolved: non-empty, no table already there, nothing unseen.</summary>
    public bool CanRun => Items.Count > 0 && Existing.Count == 0 && NotFound.Count == 0;

    /// <summary>What a clone would run — the evidence shown before it runs.</summary>
    public string Script(string sourceLabel, string targetLabel, bool copyData)
    {
        var sql = new System.Text.StringBuilder();
        sql.AppendLine($"-- {Localizer.T(LocText.ClCloneHeader)}: {sourceLabel} → {targetLabel}");
        sql.AppendLine("-- " + Localizer.T(LocText.ClScriptNote));

        if (Dropping.Count > 0)
        {
            sql.AppendLine().AppendLine("-- " + Localizer.T(LocText.ClClonedrop));
            // Only tables among Items are dropped, matched case-insensitively. A drop-list name
            // with no matching item is never emitted.
            foreach (var t in DropOrder)
                sql.AppendLine($"DROP TABLE {t};");
        }

        foreach (var item in Items)
        {
            // The arrow heading appears only when the names differ. The comparison is
            // case-sensitive, so a case-only rename shows it too.
            sql.AppendLine().AppendLine("-- " + Localizer.T(LocText.ClCloneTable, item.Source == item.Table ? item.Table : $"{item.Source} → {item.Table}"));
            // Stored statements carry no terminator, so the semicolon is added here, as for
            // indexes and keys.
            sql.AppendLine(item.CreateSql + ";");
            foreach (var index in item.IndexSql)
                sql.AppendLine(index + ";");
        }

        // The script holds no copy statements either way; this comment only says whether data
        // follows.
        sql.AppendLine().AppendLine("-- " + (copyData ? Localizer.T(LocText.ClCloneThen, string.Join(", ", Items.Select(i => i.Table))) : Localizer.T(LocText.ClClonedless)));
        if (ForeignKeySql.Count > 0 || ForeignKeysSkipped.Count > 0)
            sql.AppendLine().AppendLine("-- " + Localizer.T(LocText.ClCloneKeys));
        foreach (var s in ForeignKeySql)
            sql.AppendLine(s + ";");
        // Skipped keys appear only as comments, so they never run with the script.
        foreach (var k in ForeignKeysSkipped)
            sql.AppendLine("-- " + Localizer.T(LocText.ClCloneKeynote, k));
        return sql.ToString();
    }
}
