using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services;

/// <summary>
/// The resolved, immutable plan for one sync operation: which source column maps
/// to which destination column, what the key is, and which values the obfuscator
/// touches.
/// </summary>
public sealed record SyncPlan
{
    public required IReadOnlyList<ColumnMapping> Mappings { get; init; }
    public required ColumnMapping KeyMapping { get; init; }

    /// <summary>Effective key column on the destination.</summary>
    public string DestKey => KeyMapping.DestColumn;

    /// <summary>Destination columns, in mapping order.</summary>
    public required IReadOnlyList<string> DestColumns { get; init; }

    /// <summary>Per-destination-column obfuscation rule, case-insensitive: the operation's
    /// rules, overridden by the rule of each non-key mapping flagged to obfuscate.</summary>
    public required IReadOnlyDictionary<string, string> ObfuscateRules { get; init; }

    /// <summary>Per mapped column: whether its value is obfuscated — named by the operation's
    /// <see cref="SyncOperation.ObfuscateColumns"/> or flagged on the mapping; never the key column.</summary>
    public required bool[] Obfuscate { get; init; }

    /// <summary>Per mapped column: the <see cref="TypeCategory"/> the worker coerces each source value to,
    /// taken from the destination column's declared type by <see cref="ValueCoercion.CoercionCategory"/>,
    /// or null when the value binds natively. Aligned with <see cref="Mappings"/>.</summary>
    public required TypeCategory?[] CoerceCategory { get; init; }

    /// <summary>Mapped columns whose source and destination type categories disagree so that the value
    /// is coerced — for diagnostics.</summary>
    public required IReadOnlyList<string> CoercedColumns { get; init; }

    /// <summary>Source columns that no mapping uses.</summary>
    public required IReadOnlyList<string> UnmappedSource { get; init; }

    /// <summary>
    /// Resolves a plan from the operation, the source columns and the destination's live schema.
    /// Throws <see cref="InvalidOperationException"/> with a readable message when no column is
    /// mapped, the key mapping is missing, or a mapped destination column is an identity column.
    /// </summary>
    public static SyncPlan Build(
        SyncOperation operation,
        IReadOnlyList<ColumnSchema> srcColumns,
        IReadOnlyList<ColumnSchema> dstColumns,
        DatabaseType dstType)
    {
        var dstKnown = dstColumns.Count > 0
            ? dstColumns.Select(c => c.ColumnName)
            : srcColumns.Select(c => c.ColumnName);

        var mappings = operation.ColumnMappings?.Where(m => m.IsMapped).ToList();
        if (mappings is not { Count: > 0 })
            mappings = ColumnMapping.BuildDefault(srcColumns.Select(c => c.ColumnName), dstKnown,
                                                  operation.KeyColumn, operation.EffectiveDestKey)
                    .Where(m => m.IsMapped).ToList();

        if (mappings.Count == 0)
            throw new InvalidOperationException(Localizer.T("Err.Sync.NoMappedColumns"));

        var key = mappings.FirstOrDefault(m => m.IsKey)
                  // Fall back to matching by key column name if IsKey wasn't flagged.
                  ?? mappings.FirstOrDefault(m => m.SourceColumn.Equals(operation.KeyColumn, StringComparison.OrdinalIgnoreCase))
                  ?? throw new InvalidOperationException(
                        Localizer.T("Err.Sync.KeyMappingMissing", operation.KeyColumn, operation.EffectiveDestKey));

        var destCols = mappings.Select(m => m.DestColumn).ToList();

        // Identity columns reject explicit values, so a mapped source column feeding one would fail
        // every row at insert; refuse the plan up front with a clear message instead. Scoped to Mirror/Update.
        if (dstType == DatabaseType.SqlServer
            && operation.Mode is SyncMode.InsertNew or SyncMode.UpdateOnly
            && dstColumns.FirstOrDefault(c => c.IsIdentity && destCols.Contains(c.ColumnName, StringComparer.OrdinalIgnoreCase))
                is { } idCol)
            throw new InvalidOperationException(
                Localizer.T("Err.Sync.SqlServerIdentityMapped", operation.DestTableNameOrDefault, idCol.ColumnName));

        var obfuscate = new HashSet<string>(operation.ObfuscateColumns ?? Enumerable.Empty<string>(),
                                            StringComparer.OrdinalIgnoreCase);
        // destCol → rule, case-insensitive. Operation-level rules go in first,
        // then any mapping-level rule layers on top (mapping-level is more
        // specific so it wins on conflict).
        var rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rKey, rVal) in operation.ObfuscateRules ?? new Dictionary<string, string>())
            rules[rKey] = rVal;
        foreach (var m in mappings.Where(m => m.Obfuscate && !m.IsKey))
        {
            obfuscate.Add(m.DestColumn);
            rules[m.DestColumn] = m.ObfuscateRule;
        }
        // Key column is never masked — it has to survive byte-for-byte
        // so the destination's lookup table stays linked.
        obfuscate.Remove(key.DestColumn);

        var mappedSources = mappings.Select(m => m.SourceColumn).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unmapped = srcColumns.Select(c => c.ColumnName).Where(n => !mappedSources.Contains(n)).ToList();

        // Per mapped column: the category the worker coerces each value to, from the destination's
        // declared type. Columns whose source and destination categories disagree are listed for diagnostics.
        var destTypeByName = dstColumns.ToDictionary(c => c.ColumnName, c => c.DataType, StringComparer.OrdinalIgnoreCase);
        var srcTypeByName = srcColumns.ToDictionary(c => c.ColumnName, c => c.DataType, StringComparer.OrdinalIgnoreCase);
        var coerceCategory = mappings.Select(m => ValueCoercion.CoercionCategory(destTypeByName.GetValueOrDefault(m.DestColumn)))
                                     .ToArray();
        var coercedColumns = mappings.Where(m =>
        {
            var dstCat = ColumnType.Categorize(destTypeByName.GetValueOrDefault(m.DestColumn));
            var srcCat = ColumnType.Categorize(srcTypeByName.GetValueOrDefault(m.SourceColumn));
            if (dstCat == srcCat) return false;
            return dstCat is TypeCategory.Boolean or TypeCategory.Int16 or TypeCategory.Int32 or TypeCategory.Int64 or TypeCategory.Decimal or TypeCategory.Date or TypeCategory.DateTime
                || (dstCat is TypeCategory.Unknown or TypeCategory.Text or TypeCategory.Json or TypeCategory.UnboundedText or TypeCategory.Guid
                    && srcCat is TypeCategory.Boolean or TypeCategory.Binary or TypeCategory.Time);
        }).Select(m => $"{m.SourceColumn}→{m.DestColumn}").ToList();

        return new SyncPlan
        {
            Mappings = mappings,
            KeyMapping = key,
            DestColumns = destCols,
            ObfuscateRules = rules,
            Obfuscate = mappings.Select(m => obfuscate.Contains(m.DestColumn)).ToArray(),
            CoerceCategory = coerceCategory,
            CoercedColumns = coercedColumns,
            UnmappedSource = unmapped
        };
    }
}
