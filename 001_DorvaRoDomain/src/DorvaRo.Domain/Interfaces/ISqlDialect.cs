using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

public interface ISqlDialect
{
    DatabaseType TargetType { get; }
    string ParameterPrefix { get; }
    /// <summary>
    /// Any multi-row insert or upsert must keep rowCount times column count within this limit.
    /// </summary>
    int MaxParametersPerCommand { get; }

    /// <summary>
    /// When this is false, inserts need single-row statements.
    /// </summary>
    bool SupportsMultiRowInsert { get; }
    bool SupportsMultiRowUpsert { get; }

    string QuoteIdentifier(string identifier);  // [x] or `x` or "x"
    /// <summary>
    /// The same index must give the same name, so built SQL and bound values line up.
    /// </summary>
    string ParamName(int index);                // consistent bind-name format per dialect

    string CountExpression { get; }
    string BuildCount(DataOrigin source, string whereClause);
    /// <summary>SELECT cols FROM table [WHERE ...], optionally restricted to a projection.</summary>
    string BuildSelectAll(DataOrigin source, string whereClause, IReadOnlyList<string>? projection = null);
    /// <summary>Keyset pagination for a single key column. The cursor condition is
    /// included when <paramref name="hasLastKey"/> is true.</summary>
    string BuildSelectPage(DataOrigin source, string keyColumn, bool hasLastKey, string whereClause, int pageSize, IReadOnlyList<string>? projection = null);
    /// <summary>Composite-key keyset pagination, ordered by all key columns.</summary>
    string BuildSelectPage(DataOrigin source, IReadOnlyList<string> keyColumns, bool hasLastKey, string whereClause, int pageSize, IReadOnlyList<string>? projection = null);
    /// <summary>SELECT cols FROM table WHERE key IN (p0, p1, ...) for
    /// <paramref name="keyCount"/> bound keys.</summary>
    string BuildSelectByKeys(string tableName, string keyColumn, int keyCount, IReadOnlyList<string>? projection = null);

    // Metadata queries (same dialect rules)
    string BuildGetRoutines();
    string BuildRoutineCall(RoutineInfo routine);
    string BuildGetTables();
    string BuildGetColumns(string tableName);
    string BuildGetForeignKeyColumns(string tableName);
    // ---- DDL generation for the "recreate tables on destination" path ----
    string BuildCreateTable(string tableName, IReadOnlyList<ColumnSchema> columns, string keyColumn);
    string MapDataType(ColumnSchema column);
    /// <summary>
    /// Each enable call needs a matching disable on the same table once the explicit-key writes are
    /// done.
    /// </summary>
    string BuildSetIdentityInsert(string tableName, bool enable);
    string BuildMax(DataOrigin source, string column, string whereClause);
    /// <summary>
    /// This renders a BuildMax result as a literal suited to the column's type, for use in a later
    /// WHERE clause.
    /// </summary>
    string FormatWatermark(object value, ColumnSchema column);

    /// <summary>
    /// Unlike QuoteIdentifier, this may return the identifier unchanged.
    /// </summary>
    string QuoteIfNeeded(string identifier);

    /// <summary>Engine-specific upsert strategy (MERGE INTO vs INSERT...ON CONFLICT vs REPLACE INTO).</summary>
    string BuildUpsert(string tableName, IReadOnlyList<string> columns, string keyColumn, int rowCount, bool updateOnMatch = true);

    /// <summary>Engine-specific insert strategy (INSERT INTO vs INSERT ALL vs multi-values ...).</summary>
    string BuildInsert(string tableName, IReadOnlyList<string> columns, int rowCount);

    /// <summary>Update existing rows by key.</summary>
    string BuildUpdateByKey(string tableName, IReadOnlyList<string> columns, string keyColumn);

    string BuildTruncate(string tableName);

    /// <summary>Optional: constraint/index listing on a destination; null when unsupported.</summary>
    string? BuildGetForeignKeyRefs(string tableName) => null;
    /// <summary>
    /// These members have default bodies, so a dialect may omit them, and every caller must handle
    /// null.
    /// </summary>
    string? BuildGetIndexes(string tableName) => null;
    string? BuildCanCreateTable() => null; // probe: does the destination role have
                                           // CREATE/ALTER? null when unsupported.

    string? BuildCreateIndex(string tableName, IndexInfo index);
    string? BuildAddForeignKey(string tableName, ForeignKeyRef fk, string constraintName);
    /// <summary>Optional aggregate per-column checksum query; null when the dialect has none.</summary>
    string? BuildChecksum(string tableName, IReadOnlyList<string> columns) => null;

    /// <summary>Optional single-pass per-column totals: one aggregate set per
    /// <paramref name="columns"/> entry, in that order; null when the dialect has no adaptation.</summary>
    string? BuildColumnTotals(string tableName, IReadOnlyList<(string Name, TypeCategory Category)> columns) => null;

    /// <summary>Optional query for the newest row by the given columns; null when the dialect has none.</summary>
    string? BuildFreshnessProbe(string tableName, IReadOnlyList<(string Name, TypeCategory)> columns) => null;
}
