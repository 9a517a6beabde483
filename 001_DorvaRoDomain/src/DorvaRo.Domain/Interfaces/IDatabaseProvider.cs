using System.Data.Common;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>
/// Flat connection-and-transfer surface for one database engine. What distinguishes a relational backend from a
/// schemaless one is internal to its own implementation.
/// </summary>
public interface IDatabaseProvider
{
    /// <summary>
    /// This identifies the engine this provider handles, as a DatabaseType value.
    /// </summary>
    DatabaseType SupportedType { get; }

    /// <summary>Not used by schemaless engines (<see cref="IsSchemaless"/>).</summary>
    ISqlDialect GetDialect();

    string BuildConnectionString(ConnectionProfile profile);

    DbConnection CreateConnection(ConnectionProfile profile);

    /// <summary>
    /// A failure is returned as a ConnectionTestResult with Success false, plus an optional Error
    /// and Hint for the user.
    /// </summary>
    Task<ConnectionTestResult> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default);

    Task<List<TableInfo>> GetTablesAsync(ConnectionProfile profile, CancellationToken ct = default);

    /// <summary>
    /// This takes a DataOrigin rather than a table name, unlike the other lookups. A source that is
    /// not a plain table can be described the same way.
    /// </summary>
    Task<List<ColumnSchema>> GetColumnsAsync(ConnectionProfile profile, DataOrigin source, CancellationToken ct = default);

    Task<bool> TableExistsAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default);

    /// <summary>Columns of the named table that carry a database-level foreign-key constraint.</summary>
    Task<HashSet<string>> GetForeignKeyColumnsAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default);

    /// <summary>Outgoing foreign keys of the named table — the columns it references in other tables.</summary>
    Task<List<ForeignKeyRef>> GetForeignKeyReferencesAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default);

    /// <summary>
    /// keyColumn is nullable, so a table can be created with no key column. In that case the keyed
    /// operations below have no column to match rows on.
    /// </summary>
    Task CreateTableAsync(ConnectionProfile profile, string tableName, IReadOnlyList<ColumnSchema> columns, string? keyColumn, CancellationToken ct = default);

    /// <summary>Rows in the source matching <paramref name="whereClause"/>, or every row when the clause is blank.</summary>
    Task<long> CountAsync(ConnectionProfile profile, DataOrigin source, string whereClause, CancellationToken ct = default);

    /// <summary>
    /// This is the single-key form of keyset paging. The caller passes the key of the previous
    /// page's last row as lastKey to get the next page of at most pageSize rows. When columns is
    /// given, the projection must still include keyColumn, or the caller cannot read the next
    /// lastKey from the page.
    /// </summary>
    Task<List<IDictionary<string, object>>> FetchPageAsync(
        ConnectionProfile profile, DataOrigin source, string keyColumn, object lastKey, int pageSize,
        string whereClause, IReadOnlyList<string>? columns = null, CancellationToken ct = default);

    /// <summary>
    /// Composite-key keyset page: rows whose key tuple is strictly after <paramref name="lastKey"/> under the
    /// row-value predicate <c>(c1, &hellip;, cn) &gt; (v1, &hellip;, vn)</c>, ordered by the key tuple.
    /// </summary>
    Task<List<IDictionary<string, object>>> FetchPageAsync(
        ConnectionProfile profile, DataOrigin source,
        IReadOnlyList<string> keyColumns, IReadOnlyList<object> lastKey, int pageSize,
        string whereClause, IReadOnlyList<string>? columns = null, CancellationToken ct = default);

    /// <summary>
    /// Fetches every row of <paramref name="tableName"/> whose <paramref name="keyColumn"/> value appears in
    /// <paramref name="keys"/>, projecting <paramref name="columns"/> when given.
    /// </summary>
    Task<List<IDictionary<string, object>>> FetchRowsByKeysAsync(
        ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<object> keys,
        IReadOnlyList<string>? columns = null, CancellationToken ct = default);

    /// <summary>
    /// Streams the rows of <paramref name="source"/> matching <paramref name="whereClause"/> page by page.
    /// </summary>
    IAsyncEnumerable<List<IDictionary<string, object>>> StreamPagesAsync(
        ConnectionProfile profile, DataOrigin source, int pageSize, string whereClause,
        IReadOnlyList<string>? columns = null, CancellationToken ct = default);

    /// <summary>
    /// Returns a count as a long. With skipDuplicateKeyErrors set, a rejected row goes to
    /// onRowSkipped together with a string instead of failing the batch. The default
    /// BulkInsertKeyedAsync forwards here unchanged, so a provider that overrides only this method
    /// uses the same path for keyed inserts.
    /// </summary>
    Task<long> BulkInsertAsync(
        ConnectionProfile profile, string tableName, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object>> rows, bool keepIdentity = false,
        bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object>, string>? onRowSkipped = null,
        CancellationToken ct = default);

    /// <summary>
    /// Inserts the rows, overwriting a destination row that already carries the same value in
    /// <paramref name="keyColumn"/>. With <paramref name="updateOnMatch"/> set <b>false</b> a duplicate key is
    /// reported through <paramref name="onRowSkipped"/> instead of the row being overwritten.
    /// </summary>
    Task<long> BulkUpsertAsync(
        ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object>> rows, bool updateOnMatch = true,
        bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object>, string>? onRowSkipped = null,
        bool useTempStaging = false, CancellationToken ct = default);

    /// <summary>
    /// Explicit bulk UPDATE: sets every column in <paramref name="columns"/> except <paramref name="keyColumn"/>,
    /// matching the destination row by <paramref name="keyColumn"/>.
    /// </summary>
    Task<long> BulkUpdateAsync(
        ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object>> rows, CancellationToken ct = default);

    /// <summary>
    /// The default ClearTablesAsync calls this once per table. A provider that overrides only this
    /// method therefore also changes how a whole sync clears its tables.
    /// </summary>
    Task TruncateAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default);

    /// <summary>
    /// Clears every named table before a sync, in the order of <paramref name="childrenFirst"/>. The default
    /// truncates each table in turn.
    /// </summary>
    async Task ClearTablesAsync(
        ConnectionProfile profile, IReadOnlyList<string> childrenFirst,
        ISet<string> referenced, CancellationToken ct = default)
    {
        // Tables are truncated strictly in the order given, so a child table is emptied before any
        // parent it points to. The first truncate that throws ends the loop: earlier tables stay
        // cleared and later ones stay untouched. An empty list clears nothing.
        foreach (var table in childrenFirst)
            await TruncateAsync(profile, table, ct).ConfigureAwait(false);
    }

    /// <summary>The routines a provider exposes on a connection.</summary>
    Task<List<RoutineInfo>> GetRoutinesAsync(ConnectionProfile profile, CancellationToken ct = default);

    /// <summary>Opens a routine call for payload streaming.</summary>
    Task<IRoutineCall> OpenRoutineCallAsync(ConnectionProfile profile, RoutineInfo routine, CancellationToken ct = default);

    /// <summary>The table's indexes. The default reports none, so a provider with nothing to discover simply
    /// produces no advice.</summary>
    Task<List<IndexInfo>> GetIndexesAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
        => Task.FromResult(new List<IndexInfo>());

    /// <summary>Whether <paramref name="profile"/>'s account may create tables — <c>true</c> or <c>false</c>, or
    /// <c>null</c> when the provider cannot say. The default says nothing.</summary>
    Task<bool?> CanCreateTablesAsync(ConnectionProfile profile, CancellationToken ct = default)
        => Task.FromResult<bool?>(null);

    /// <summary>Runs DDL with no row result. The default throws; DDL support is added per provider.</summary>
    Task ExecuteDdlAsync(ConnectionProfile profile, string sql, CancellationToken ct = default)
        => throw new NotSupportedException();

    /// <summary>Order-independent whole-table fingerprint: the row count and an aggregate digest computed where
    /// the data lives. <c>null</c> when the provider declines.</summary>
    Task<(long Count, string Digest)?> ChecksumAsync(
        ConnectionProfile profile, string tableName, IReadOnlyList<string>? columns, CancellationToken ct = default)
        => Task.FromResult<(long, string)?>(null);

    /// <summary>Number of keys sent per batch in a lookup by key.</summary>
    int KeyLookupBatch => 1000;

    /// <summary>Per-column totals of a table, in the order <paramref name="columns"/> carries them. A <c>null</c>
    /// reference means the provider declined the comparison.</summary>
    Task<object[]?> ColumnTotalsAsync(
        ConnectionProfile profile, string tableName,
        IReadOnlyList<(string Name, TypeCategory Category)> columns, CancellationToken ct = default)
        => Task.FromResult<object[]?>(null);

    /// <summary>The largest value of <paramref name="column"/> over the rows matching
    /// <paramref name="whereClause"/>. The default throws.</summary>
    Task<object?> MaxAsync(
        ConnectionProfile profile, DataOrigin source, string column, string whereClause,
        CancellationToken ct = default)
        => throw new NotSupportedException();

    /// <summary>Insert-or-update like <see cref="BulkUpsertAsync"/>, returning a count the provider can separate
    /// out of the upsert. <c>null</c> means the provider declines.</summary>
    Task<long?> BulkUpsertCountingAsync(
        ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object>> rows, bool useTempStaging = false,
        CancellationToken ct = default)
        => Task.FromResult<long?>(null);

    /// <summary>Applies the given edit statements to <paramref name="tableName"/>. The default throws.</summary>
    Task ApplyEditsAsync(
        ConnectionProfile profile, string tableName, IReadOnlyList<DataEditStatement> statements,
        CancellationToken ct = default)
        => throw new NotSupportedException();

    /// <summary>Columns the engine will not accept a write to, such as generated columns. The default reports
    /// none.</summary>
    Task<ISet<string>> GetReadOnlyColumnsAsync(
        ConnectionProfile profile, string tableName, CancellationToken ct = default)
        => Task.FromResult<ISet<string>>(new HashSet<string>());

    /// <summary>Whether <see cref="IDatabaseProvider"/> stores documents rather than rows.</summary>
    bool IsSchemaless => false;

    /// <summary>Keyed insert; the default falls back to <see cref="BulkInsertAsync"/>.</summary>
    Task<long> BulkInsertKeyedAsync(
        ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object>> rows, bool keepIdentity = false,
        bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object>, string>? onRowSkipped = null,
        CancellationToken ct = default)
        => BulkInsertAsync(profile, tableName, columns, rows, keepIdentity: keepIdentity,
            skipDuplicateKeyErrors: skipDuplicateKeyErrors, onRowSkipped: onRowSkipped, ct: ct);

    /// <summary>Realigns the table's auto-generated key counter with its rows after a sync that brought in rows with
    /// their own key values. No-op by default.</summary>
    Task SyncIdentityAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>Advances each of the table's key sequences past values that came from elsewhere.
    /// Returns one line per sequence moved, for the log; empty where there is nothing to advance.</summary>
    Task<IReadOnlyList<string>> IdentityAdjustmentsAsync(
        ConnectionProfile profile, string tableName, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>([]);

    /// <summary>
    /// Notices about writing <paramref name="tableName"/> on this connection that the caller should know about.
    /// The default reports none.
    /// </summary>
    Task<IReadOnlyList<TargetNotice>> TargetNoticesAsync(
        ConnectionProfile profile, string tableName, string keyColumn, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<TargetNotice>>([]);
}
