using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services;

/// <summary>
/// Preflight check that the key columns used for keyset paging contain
/// no NULL values in the rows that are about to be read.
/// </summary>
public static class KeysetNullGuard
{
    /// <summary>
    /// Ensures no candidate key column contains NULL in any row matching
    /// <paramref name="whereClause"/>. Key columns that are
    /// <see cref="ColumnSchema.IsNullable"/> or not found in
    /// <paramref name="columns"/> participate; all others pass immediately.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// One or more key columns contain at least one NULL in a matching row.
    /// </exception>
    public static async Task EnsureNoNullKeysAsync(
        IDatabaseProvider provider,
        ConnectionProfile profile,
        DataOrigin origin,
        string? whereClause,
        IReadOnlyList<ColumnSchema> columns,
        IReadOnlyList<string> keyColumns,
        CancellationToken ct)
    {
        // A pattern match on null also counts, so key columns missing from the schema are checked
        // along with nullable ones; only columns listed as non-nullable are skipped.
        var nullableKeys = keyColumns
            .Where(k => columns.FirstOrDefault(
                    c => c.ColumnName.Equals(k, StringComparison.OrdinalIgnoreCase))
                   is not { IsNullable: false })
            .ToList();
        if (nullableKeys.Count == 0) return;

        var dialect    = provider.GetDialect();
        var colNames   = string.Join(" OR ",
            nullableKeys.Select(k => dialect.QuoteIdentifier(k) + " IS NULL"));
        // The caller's filter is wrapped in parentheses so an OR inside it cannot swallow the null
        // test, e.g. (x = 1 OR y = 2) AND ("A" IS NULL OR "B" IS NULL).
        var extraWhere = !string.IsNullOrWhiteSpace(whereClause)
            ? $"({whereClause}) AND ({colNames})"
            : colNames;

        // One row is enough to prove a NULL exists, so a single-row page is read.
        var rows = await provider
            .FetchPageAsync(profile, origin, nullableKeys[0], null, pageSize: 1,
                            whereClause: extraWhere, new[] { nullableKeys[0] }, ct)
            .ConfigureAwait(false);

        // The message names every checked key column, not just the one that held the NULL.
        if (rows.Count > 0)
            throw new InvalidOperationException(
                Localizer.T(L.IdExportKeysetNullKey,
                    string.Join(", ", nullableKeys)));
    }
}
