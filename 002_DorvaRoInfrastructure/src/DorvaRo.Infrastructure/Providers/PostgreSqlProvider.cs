/*
 * Implements the PostgreSQL provider on top of the shared base class. It builds Npgsql connection
 * strings, adjusts how parameters and result columns are typed, and moves rows in bulk. Bulk
 * inserts and staged upserts first look up the target's column types once per profile, table and
 * column list. They then stream rows through a binary COPY, converting each value to its mapped
 * type. A failure on those paths that is not a requested cancellation falls back to batched
 * statements. Identity sync reads identity columns with their sequences and builds one statement
 * per sequence from the column's current maximum.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Services;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Dialects;
using Sql;

namespace DorvaRo.Infrastructure.Providers;

/// <summary>
/// Native PostgreSQL provider. Bulk inserts and staged upserts go through binary COPY,
/// with a fallback to the base batched path; identifiers are quoted by the dialect.
/// </summary>
public class PostgreSqlProvider : DatabaseProviderBase
{
    /// <summary>
    /// Runs once, before the type is first used, and adds the resolver factory to Npgsql's global
    /// type mapper. It therefore affects every Npgsql connection the process opens afterwards, not
    /// only this provider's.
    /// </summary>
    static PostgreSqlProvider()
    {
        NpgsqlConnection.GlobalTypeMapper.AddTypeInfoResolverFactory(new BrokerDestinations.PgTypeInfoResolverFactory());
    }

    /// <summary>
    /// Set only by a constructor and reported through SupportedType. The protected constructor lets
    /// a derived provider report another DatabaseType while reusing all of this behaviour.
    /// </summary>
    private readonly DatabaseType _type;
    private readonly PostgreSqlDialect _dialect = new();
    /// <summary>
    /// Keyed by profile Id, table and joined column list. Each value holds one mapped type per
    /// column, with null where no mapping exists. An empty array marks the table as unusable for
    /// COPY. Entries are never evicted, so a schema change is not seen until the provider is
    /// recreated.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, NpgsqlDbType?[]> _copyTypeCache = new();

    // Per-(connection+command text) mask of result columns whose type Npgsql cannot read;
    // true = request the column as unknown (text).
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool[]?> _unknownResultColumns = new();

    /// <summary>
    /// Upper bound on parameter placeholders in one batched command.
    /// </summary>
    private const int PlaceholderCap = 30_000;

    /// <summary>
    /// Takes as many statements as fit under the placeholder cap, but never more than 200. With 10
    /// parameters per statement, 30000 / 10 = 3000, which is capped to 200. With 200 parameters,
    /// 30000 / 200 = 150 statements.
    /// </summary>
    protected override int MaxUpdateStatementsPerBatch(int paramsPerStatement)
        => Math.Min(
            PlaceholderCap / paramsPerStatement,
            200);

    public PostgreSqlProvider() : this(DatabaseType.PostgreSql)
    {
    }

    protected PostgreSqlProvider(DatabaseType type)
    {
        _type = type;
    }

    public override DatabaseType SupportedType => _type;

    public override ISqlDialect GetDialect() => _dialect;

    /// <summary>
    /// In raw mode the trimmed raw string is appended to StringTable.StoredText443() through
    /// AppendToCs, and ExtraParams is appended the same way. Otherwise the builder below produces
    /// the base string and ExtraParams is appended to it.
    /// </summary>
    public override string BuildConnectionString(ConnectionProfile profile)
    {
        if (profile.UsesRaw)
        {
            return AppendToCs(AppendToCs(StringTable.StoredText443(), profile.RawConnectionString.Trim()), profile.ExtraParams);
        }

        // A port of zero or less falls back to the type's default port. A null password becomes
        // StringTable.Text19(). Connections time out after 15 seconds, and the pool holds up to 50
        // connections per connection string.
        var b = new NpgsqlConnectionStringBuilder
        {
            Host = profile.Host,
            Port = profile.Port > 0 ? profile.Port : DatabaseTypeInfo.DefaultPort(profile.Type),
            Database = profile.DatabaseName,
            Username = profile.Username,
            Password = profile.Password ?? StringTable.Text19(),
            Timeout = 15,
            // GSS encryption (disabled here on Windows, which has no krb5) is not negotiated by Npgsql 8, the last for .NET Framework.
            Pooling = true,
            MaxPoolSize = 50
        };

        return AppendToCs(b.ConnectionString, profile.ExtraParams);
    }

    /// <summary>
    /// Each call builds a new connection object. Reuse comes only from the pooling set in the
    /// connection string.
    /// </summary>
    public override DbConnection CreateConnection(ConnectionProfile profile)
        => new NpgsqlConnection(BuildConnectionString(profile));

    /// <summary>
    /// Only a PostgresException whose SqlState equals the stored code counts as a unique violation.
    /// Other exceptions, including ones that merely wrap a PostgresException, return false.
    /// </summary>
    protected override bool IsUniqueViolation(Exception ex)
        => ex is PostgresException pg && pg.SqlState == StringTable.StoredText444();

    /// <summary>
    /// Parameters that are not Npgsql parameters are left as they are. A string value is sent with
    /// Unknown type, so the server resolves its type from the surrounding SQL rather than forcing
    /// text. For any other value, a parameter still marked Unknown from an earlier string has its
    /// type reset, so Npgsql infers the type again from the new value.
    /// </summary>
    protected override void ConfigureParameter(DbParameter parameter, object? value)
    {
        if (parameter is not NpgsqlParameter np)
        {
            return;
        }

        if (value is string)
        {
            np.NpgsqlDbType = NpgsqlDbType.Unknown;
            return;
        }

        if (np.NpgsqlDbType == NpgsqlDbType.Unknown)
        {
            np.ResetDbType();
        }
    }

    /// <summary>
    /// Turns a leftover Unknown type into explicit Text for origin parameters. Any other type
    /// already set is kept.
    /// </summary>
    protected override void ConfigureOriginParameter(DbParameter parameter)
    {
        if (parameter is NpgsqlParameter np && np.NpgsqlDbType == NpgsqlDbType.Unknown)
        {
            np.NpgsqlDbType = NpgsqlDbType.Text;
        }
    }

    /// <summary>
    /// On the first call for a key, runs the command schema-only and tries GetFieldType on every
    /// column. A column that throws InvalidCastException or NotSupportedException is flagged. The
    /// flags are then set as UnknownResultTypeList, so Npgsql returns those columns as text instead
    /// of failing on read. The cast means only NpgsqlCommand instances are accepted.
    /// </summary>
    protected override async Task<DbDataReader> ExecuteRowsReaderAsync(DbCommand cmd, CancellationToken ct)
    {
        var npgsqlCommand = (NpgsqlCommand)cmd;
        // The key joins data source, database and command text. The same SQL run against another
        // server or database is therefore probed separately.
        var cacheKey = $"{npgsqlCommand.Connection?.DataSource}{StringTable.StoredText509()}{npgsqlCommand.Connection?.Database}{StringTable.StoredText509()}{npgsqlCommand.CommandText}";

        if (!_unknownResultColumns.TryGetValue(cacheKey, out var unknownColumns))
        {
            // The schema-only execution costs one extra round trip, and only on a cache miss.
            await using (var schemaReader = await npgsqlCommand.ExecuteReaderAsync(CommandBehavior.SchemaOnly, ct).ConfigureAwait(false))
            {
                var flags = new bool[schemaReader.FieldCount];
                for (var i = 0; i < flags.Length; i++)
                {
                    try
                    {
                        schemaReader.GetFieldType(i);
                    }
                    catch (Exception ex) when (ex is InvalidCastException or NotSupportedException)
                    {
                        flags[i] = true;
                    }
                }

                // Example: with three columns where only the second fails, [false, true, false] is
                // stored. If every column resolves, null is stored, meaning no override.
                unknownColumns = ((ReadOnlySpan<bool>)flags).Contains(true) ? flags : null;
            }

            // Once the cache holds more than 1000 keys it is emptied completely, and later calls
            // probe again.
            if (_unknownResultColumns.Count > 1000)
            {
                _unknownResultColumns.Clear();
            }

            // Concurrent misses for the same key each probe and write; the last write wins.
            _unknownResultColumns[cacheKey] = unknownColumns;
        }

        if (unknownColumns != null)
        {
            // The override is set only when some column actually needs it.
            npgsqlCommand.UnknownResultTypeList = unknownColumns;
        }

        return await npgsqlCommand.ExecuteReaderAsync(ct).ConfigureAwait(false);
    }

    public override async Task<long> BulkInsertAsync(
        ConnectionProfile profile,
        string tableName,
        IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        bool keepIdentity = false,
        bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        CancellationToken ct = default)
    {
        // Returns before opening any connection when there is nothing to write.
        if (rows.Count == 0 || columns.Count == 0)
        {
            return 0;
        }

        // The COPY path cannot skip or report single rows. Requests that must skip duplicate keys
        // therefore go straight to the base batched path.
        if (skipDuplicateKeyErrors)
        {
            return await base.BulkInsertAsync(profile, tableName, columns, rows, keepIdentity, skipDuplicateKeyErrors, onRowSkipped, ct).ConfigureAwait(false);
        }

        try
        {
            var types = await GetCopyTypesAsync(profile, tableName, columns, ct).ConfigureAwait(false);
            return await CopyRowsAsync(profile, tableName, columns, types, rows, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // COPY failed: fall back to the batched insert path.
            return await base.BulkInsertAsync(profile, tableName, columns, rows, keepIdentity, false, null, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// On a cache miss, reads the table's columns through GetColumnsAsync into a case-insensitive
    /// name-to-type map; ToDictionary throws if two names differ only by case. A column missing
    /// from the schema gets a null type and is later written untyped. A column whose type equals
    /// StringTable.FetchString844() replaces the whole result with an empty array, and that result
    /// is cached too.
    /// </summary>
    private async Task<NpgsqlDbType?[]> GetCopyTypesAsync(ConnectionProfile profile, string tableName, IReadOnlyList<string> columns, CancellationToken ct)
    {
        var cacheKey = string.Join(StringTable.StoredText509(), profile.Id, tableName, string.Join(StringTable.StoredText475(), columns));
        if (!_copyTypeCache.TryGetValue(cacheKey, out var types))
        {
            var schema = (await GetColumnsAsync(profile, DataOrigin.Table(tableName), ct).ConfigureAwait(false))
                .ToDictionary(c => c.ColumnName, c => c.DataType, StringComparer.OrdinalIgnoreCase);

            types = new NpgsqlDbType?[columns.Count];
            for (var i = 0; i < columns.Count; i++)
            {
                schema.TryGetValue(columns[i], out var dataType);
                if (string.Equals(dataType, StringTable.FetchString844(), StringComparison.OrdinalIgnoreCase))
                {
                    // The break abandons the partly filled array. The empty array is what later
                    // callers see for this key.
                    types = Array.Empty<NpgsqlDbType?>();
                    break;
                }

                types[i] = dataType != null ? MapCopyType(dataType) : null;
            }

            _copyTypeCache[cacheKey] = types;
        }

        // Example: four columns that all map give a length of 4 and pass. The empty marker gives
        // 0, not 4, so NotSupportedException is thrown on this and every later call, which sends
        // callers to their fallback.
        if (types.Length != columns.Count)
        {
            throw new NotSupportedException(StringTable.FetchString845());
        }

        return types;
    }

    /// <summary>
    /// Opens its own connection, disposed when the copy ends, and copies into the quoted table name
    /// without an explicit transaction.
    /// </summary>
    private async Task<long> CopyRowsAsync(
        ConnectionProfile profile,
        string tableName,
        IReadOnlyList<string> columns,
        NpgsqlDbType?[] types,
        IReadOnlyList<IDictionary<string, object?>> rows,
        CancellationToken ct)
    {
        await using var conn = (NpgsqlConnection)await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        return await WriteBinaryCopyAsync(conn, _dialect.QuoteIdentifier(tableName), columns, types, rows, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Staging is used only when it is requested and duplicate keys need not be skipped. The staged
    /// path is called with counting off, so on success it returns the number of input rows.
    /// </summary>
    public override async Task<long> BulkUpsertAsync(
        ConnectionProfile profile,
        string tableName,
        string keyColumn,
        IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        bool updateOnMatch = true,
        bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        bool useTempStaging = false,
        CancellationToken ct = default)
    {
        if (rows.Count == 0 || columns.Count == 0)
        {
            return 0;
        }

        if (skipDuplicateKeyErrors || !useTempStaging)
        {
            return await base.BulkUpsertAsync(profile, tableName, keyColumn, columns, rows, updateOnMatch, skipDuplicateKeyErrors, onRowSkipped, false, ct).ConfigureAwait(false);
        }

        return await UpsertWithStagingAsync(profile, tableName, keyColumn, columns, rows, updateOnMatch, false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the count produced by the counting form of the upsert. It uses the staged path with
    /// update-on-match on, or otherwise a single-transaction batched upsert. Every path shown
    /// returns a number, never null.
    /// </summary>
    public override async Task<long?> BulkUpsertCountingAsync(
        ConnectionProfile profile,
        string tableName,
        string keyColumn,
        IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        bool useTempStaging = false,
        CancellationToken ct = default)
    {
        if (rows.Count == 0 || columns.Count == 0)
        {
            return 0L;
        }

        if (useTempStaging)
        {
            return await UpsertWithStagingAsync(profile, tableName, keyColumn, columns, rows, true, true, ct).ConfigureAwait(false);
        }

        return await UpsertInTransactionAsync(profile, tableName, keyColumn, columns, rows, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs every batch on one connection inside one transaction. Each batch's SQL is the dialect's
    /// upsert with update-on-match on, wrapped by CountingInserts. The total returned by
    /// WriteBatchedAsync is returned only after the commit.
    /// </summary>
    private async Task<long> UpsertInTransactionAsync(
        ConnectionProfile profile,
        string tableName,
        string keyColumn,
        IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        CancellationToken ct)
    {
        using var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            var inserted = await WriteBatchedAsync(
                conn,
                tx,
                _dialect,
                tableName,
                columns,
                rows,
                (table, cols, rowCount) => PostgreSqlDialect.CountingInserts(_dialect.BuildUpsert(table, cols, keyColumn, rowCount, true)),
                true,
                ct,
                true).ConfigureAwait(false);
            // Commits only after all batches succeed. A failure in any batch rolls back every row
            // written in this call.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return inserted;
        }
        catch (Exception)
        {
            try
            {
                // Rolls back with CancellationToken.None, so a cancelled token cannot stop the
                // rollback. Rollback errors are swallowed so the original exception is the one
                // rethrown.
                await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }

            throw;
        }
    }

    private async Task<long> UpsertWithStagingAsync(
        ConnectionProfile profile,
        string tableName,
        string keyColumn,
        IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        bool updateOnMatch,
        bool countInserts,
        CancellationToken ct)
    {
        try
        {
            // Types are resolved before a connection is opened. The NotSupportedException from the
            // COPY-unusable marker lands in the generic catch and takes the fallback.
            var types = await GetCopyTypesAsync(profile, tableName, columns, ct).ConfigureAwait(false);
            await using var conn = (NpgsqlConnection)await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
            using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            // Appends the first 12 characters of a new Guid, formatted with StringTable.Text87(),
            // to a fixed prefix. This gives each call its own staging name.
            var stagingTable = string.Concat(StringTable.FetchString849(), Guid.NewGuid().ToString(StringTable.Text87()).Substring(0, 12));
            var columnList = string.Join(StringTable.Text331(), columns.Select(_dialect.QuoteIdentifier));
            // Creates the staging table inside the transaction, using the target's quoted column
            // list and quoted table name.
            await RunNonQueryAsync(
                conn,
                $"{StringTable.FetchString850()}{stagingTable}{StringTable.FetchString851()}{columnList}{StringTable.Text317()}{_dialect.QuoteIdentifier(tableName)}{StringTable.FetchString852()}",
                ct).ConfigureAwait(false);

            // The generated staging name is passed as it is, while the target table in
            // CopyRowsAsync is quoted.
            await WriteBinaryCopyAsync(conn, stagingTable, columns, types, rows, ct).ConfigureAwait(false);

            var upsertSql = _dialect.BuildUpsertFromStaging(tableName, stagingTable, columns, keyColumn, updateOnMatch);
            // Without counting, the result is simply the number of input rows, not a count
            // reported by the server.
            long affected = rows.Count;
            if (countInserts)
            {
                using var cmd = CreateCommand(conn, PostgreSqlDialect.CountingInserts(upsertSql), null);
                // The counting form returns a scalar, which is converted to long with invariant
                // culture.
                affected = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
            }
            else
            {
                await RunNonQueryAsync(conn, upsertSql, ct).ConfigureAwait(false);
            }

            // If anything before this commit throws, the transaction is disposed uncommitted and
            // its work, including the staging table, is rolled back.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return affected;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (PostgresException ex) when (ex.SqlState == StringTable.FetchString853())
        {
            throw new TempStagingDeniedException(ex);
        }
        catch (Exception)
        {
            // Staging failed: fall back to the in-transaction batched upsert.
            if (countInserts)
            {
                // The counting caller falls back to the single-transaction batched upsert.
                // Otherwise the base batched upsert runs without skipping or callbacks.
                return await UpsertInTransactionAsync(profile, tableName, keyColumn, columns, rows, ct).ConfigureAwait(false);
            }

            return await base.BulkUpsertAsync(profile, tableName, keyColumn, columns, rows, updateOnMatch, false, null, false, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs each computed statement in order on one connection, with no surrounding transaction.
    /// </summary>
    public override async Task SyncIdentityAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
    {
        await using var conn = (NpgsqlConnection)await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        foreach (var statement in await ComputeIdentityAsync(conn, tableName, ct).ConfigureAwait(false))
        {
            using var cmd = CreateCommand(conn, statement, null);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the same statements SyncIdentityAsync would run, without executing them.
    /// </summary>
    public override async Task<IReadOnlyList<string>> IdentityAdjustmentsAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
    {
        await using var conn = (NpgsqlConnection)await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        return await ComputeIdentityAsync(conn, tableName, ct).ConfigureAwait(false);
    }

    private async Task<List<string>> ComputeIdentityAsync(NpgsqlConnection conn, string tableName, CancellationToken ct)
    {
        // Schema and table are quoted separately and joined by StringTable.Text86(). This keeps
        // the separator outside the quotes.
        var (schema, table) = SplitQualified(tableName);
        var qualified = schema == null
            ? _dialect.QuoteIdentifier(table)
            : string.Concat(_dialect.QuoteIdentifier(schema), StringTable.Text86(), _dialect.QuoteIdentifier(table));

        var identityColumns = new List<(string Column, string Sequence)>();
        // The stored query takes the qualified name as a parameter. Each result row yields two
        // strings, read as the column name and the sequence name; GetString requires both to be
        // non-null.
        using (var cmd = CreateCommand(conn, StringTable.FetchString837(), null))
        {
            AddParam(cmd, StringTable.FetchString805(), qualified);
            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                identityColumns.Add((reader.GetString(0), reader.GetString(1)));
            }
        }

        var statements = new List<string>();
        // Each identity column costs one more round trip. That query reads the column's maximum,
        // with the sequence name passed as a parameter.
        foreach (var (column, sequence) in identityColumns)
        {
            using var cmd = CreateCommand(
                conn,
                $"{StringTable.FetchString838()}{_dialect.QuoteIdentifier(column)}{StringTable.FetchString839()}{qualified}{StringTable.FetchString840()}",
                null);
            AddParam(cmd, StringTable.FetchString841(), sequence);
            var max = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // An empty table yields null or DBNull, so no statement is produced and that sequence
            // is left unchanged.
            if (max != null && max is not DBNull)
            {
                // Before the sequence name is placed into the SQL text, StringTable.Text323()
                // occurrences are replaced with StringTable.Text324(). The maximum is formatted
                // with invariant culture, so no culture-specific separators appear.
                statements.Add($"{StringTable.FetchString842()}{sequence.Replace(StringTable.Text323(), StringTable.Text324())}{StringTable.FetchString843()}{Convert.ToString(max, CultureInfo.InvariantCulture)}{StringTable.FetchString738()}");
            }
        }

        return statements;
    }

    /// <summary>
    /// Sends one statement listing every table in the given order and returns before connecting
    /// when the list is empty.
    /// </summary>
    public override async Task ClearTablesAsync(ConnectionProfile profile, IReadOnlyList<string> childrenFirst, ISet<string> referenced, CancellationToken ct = default)
    {
        if (childrenFirst.Count == 0)
        {
            return;
        }

        await using var conn = (NpgsqlConnection)await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        await RunNonQueryAsync(
            conn,
            string.Concat(StringTable.Text339(), string.Join(StringTable.Text331(), childrenFirst.Select(_dialect.QuoteIdentifier))),
            ct).ConfigureAwait(false);
    }

    private async Task RunNonQueryAsync(NpgsqlConnection conn, string sql, CancellationToken ct)
    {
        using var cmd = CreateCommand(conn, sql, null);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches the session time zone only when some column maps to TimestampTz. For each row, a
    /// missing key, null or DBNull is written as NULL. A typed column is written after Coerce, and
    /// an untyped one is written so Npgsql picks the type from the value. An exception from Coerce
    /// leaves the import uncompleted, and disposing the importer then cancels the COPY.
    /// </summary>
    private async Task<long> WriteBinaryCopyAsync(
        NpgsqlConnection conn,
        string quotedTarget,
        IReadOnlyList<string> columns,
        NpgsqlDbType?[] types,
        IReadOnlyList<IDictionary<string, object?>> rows,
        CancellationToken ct)
    {
        var columnList = string.Join(StringTable.Text331(), columns.Select(_dialect.QuoteIdentifier));
        var copySql = $"{StringTable.FetchString835()}{quotedTarget}{StringTable.Text335()}{columnList}{StringTable.FetchString836()}";
        var sessionZone = types.Contains(NpgsqlDbType.TimestampTz)
            ? await GetSessionTimeZoneAsync(conn, ct).ConfigureAwait(false)
            : null;

        await using var importer = await conn.BeginBinaryImportAsync(copySql, ct).ConfigureAwait(false);
        foreach (var row in rows)
        {
            // Cancellation is checked between rows, not inside a row.
            ct.ThrowIfCancellationRequested();
            await importer.StartRowAsync(ct).ConfigureAwait(false);
            for (var i = 0; i < columns.Count; i++)
            {
                var value = row.TryGetValue(columns[i], out var v) ? v : null;
                if (value is null or DBNull)
                {
                    await importer.WriteNullAsync(ct).ConfigureAwait(false);
                }
                else if (types[i] is { } pgType)
                {
                    await importer.WriteAsync(Coerce(value, pgType, sessionZone), pgType, ct).ConfigureAwait(false);
                }
                else
                {
                    await importer.WriteAsync(value, ct).ConfigureAwait(false);
                }
            }
        }

        await importer.CompleteAsync(ct).ConfigureAwait(false);
        // The returned count is the number of input rows, not a figure reported by the server.
        return rows.Count;
    }

    /// <summary>
    /// Trims and lower-cases the name before comparing, so padding and letter case do not matter.
    /// Names matching no entry return null, and those columns are written untyped.
    /// </summary>
    private static NpgsqlDbType? MapCopyType(string dataType)
    {
        var name = dataType.Trim().ToLowerInvariant();
        return name switch
        {
            _ when name == StringTable.Text171() || name == StringTable.StoredText445() || name == StringTable.StoredText447() || name == StringTable.StoredText456()
                => NpgsqlDbType.Integer,
            _ when name == StringTable.StoredText448() || name == StringTable.Text172() || name == StringTable.StoredText461()
                => NpgsqlDbType.Bigint,
            _ when name == StringTable.Text175() || name == StringTable.StoredText449() || name == StringTable.StoredText463()
                => NpgsqlDbType.Smallint,
            _ when name == StringTable.StoredText446() || name == StringTable.Text168() || name == StringTable.StoredText465()
                => NpgsqlDbType.Numeric,
            _ when name == StringTable.StoredText450() || name == StringTable.StoredText457()
                => NpgsqlDbType.Real,
            _ when name == StringTable.StoredText468() || name == StringTable.StoredText458()
                => NpgsqlDbType.Double,
            _ when name == StringTable.Text167() || name == StringTable.StoredText451()
                => NpgsqlDbType.Boolean,
            _ when name == StringTable.Text163()
                => NpgsqlDbType.Uuid,
            _ when name == StringTable.StoredText452()
                => NpgsqlDbType.Date,
            _ when name == StringTable.StoredText469() || name == StringTable.Text176()
                => NpgsqlDbType.Timestamp,
            _ when name == StringTable.StoredText470() || name == StringTable.StoredText464()
                => NpgsqlDbType.TimestampTz,
            _ when name == StringTable.StoredText471() || name == StringTable.StoredText453()
                => NpgsqlDbType.Time,
            _ when name == StringTable.StoredText454()
                => NpgsqlDbType.Json,
            _ when name == StringTable.StoredText466()
                => NpgsqlDbType.Jsonb,
            _ when name == StringTable.StoredText467()
                => NpgsqlDbType.Bytea,
            _ when name == StringTable.StoredText472() || name == StringTable.Text164() || name == StringTable.Text162()
                || name == StringTable.StoredText455() || name == StringTable.Text41() || name == StringTable.StoredText459()
                || name == StringTable.StoredText460() || name == StringTable.StoredText462()
                => NpgsqlDbType.Text,
            _ => null,
        };
    }

    /// <summary>
    /// Reads the session zone id with a stored query; a null result becomes StringTable.Text19().
    /// The id is resolved among the system's time zones. An id the machine does not know raises
    /// InvalidOperationException with the id in the message, which sends the bulk paths to their
    /// fallback.
    /// </summary>
    private async Task<TimeZoneInfo> GetSessionTimeZoneAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        using var cmd = CreateCommand(conn, StringTable.FetchString846(), null);
        var zoneId = (await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))?.ToString() ?? StringTable.Text19();
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(zoneId);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            throw new InvalidOperationException(string.Concat(StringTable.FetchString847(), zoneId, StringTable.FetchString848()));
        }
    }

    /// <summary>
    /// Rejects decimal, double or float values that have a fractional part. For example, 3.0 passes
    /// and 3.5 throws InvalidCastException. NaN also throws, because it never equals its
    /// truncation. Other types pass through for Convert to handle.
    /// </summary>
    private static object RequireIntegral(object value)
    {
        if ((value is decimal m && m != decimal.Truncate(m))
            || (value is double d && d != Math.Truncate(d))
            || (value is float f && f != Math.Truncate(f)))
        {
            throw new InvalidCastException(StringTable.StoredText473());
        }

        return value;
    }

    /// <summary>
    /// Converts one non-null value to the .NET type that matches the COPY type. Numbers use
    /// invariant-culture Convert, so the string "42" becomes 42 for Integer. Date and Timestamp
    /// drop the DateTimeKind, and Timestamp is also cut to whole microseconds. TimestampTz is
    /// converted to UTC first. Types with no case here pass through unchanged.
    /// </summary>
    public static object Coerce(object value, NpgsqlDbType pgType, System.TimeZoneInfo? sessionZone = null)
    {
        return pgType switch
        {
            NpgsqlDbType.Integer => Convert.ToInt32(RequireIntegral(value), CultureInfo.InvariantCulture),
            NpgsqlDbType.Bigint => Convert.ToInt64(RequireIntegral(value), CultureInfo.InvariantCulture),
            NpgsqlDbType.Smallint => Convert.ToInt16(RequireIntegral(value), CultureInfo.InvariantCulture),
            NpgsqlDbType.Numeric => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
            NpgsqlDbType.Real => Convert.ToSingle(value, CultureInfo.InvariantCulture),
            NpgsqlDbType.Double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            NpgsqlDbType.Boolean => ToBoolean(value),
            NpgsqlDbType.Uuid => value is Guid guid ? guid : Guid.Parse(value.ToString()!),
            NpgsqlDbType.Text or NpgsqlDbType.Json or NpgsqlDbType.Jsonb => value as string ?? value.ToString()!,
            NpgsqlDbType.Bytea => value,
            NpgsqlDbType.Date => DateTime.SpecifyKind(Convert.ToDateTime(value, CultureInfo.InvariantCulture), DateTimeKind.Unspecified),
            NpgsqlDbType.Timestamp => TruncateToMicroseconds(DateTime.SpecifyKind(Convert.ToDateTime(value, CultureInfo.InvariantCulture), DateTimeKind.Unspecified)),
            NpgsqlDbType.TimestampTz => TruncateToMicroseconds(ToUtcDateTime(value, sessionZone)),
            NpgsqlDbType.Time => ToTimeOfDay(value),
            _ => value,
        };
    }

    // PostgreSQL stores microseconds; drop the sub-microsecond ticks.
    internal static DateTime TruncateToMicroseconds(DateTime value)
        => value.AddTicks(-(value.Ticks % 10));

    /// <summary>
    /// Used on the batched path. It removes sub-microsecond ticks from DateTime and DateTimeOffset
    /// values: ticks ending in …1237 become …1230. All other values go to the base conversion.
    /// </summary>
    protected override object? CoerceValue(object? value)
    {
        return value switch
        {
            DateTime dateTime => TruncateToMicroseconds(dateTime),
            DateTimeOffset offset => offset.AddTicks(-(offset.Ticks % 10)),
            _ => base.CoerceValue(value),
        };
    }

    /// <summary>
    /// Strings count as true when their trimmed value is one of the listed single characters or
    /// parses as true. Any other string, such as "0" or text that cannot be parsed, gives false
    /// without throwing. Non-string values are converted to long, and any non-zero value is true.
    /// </summary>
    private static bool ToBoolean(object value)
    {
        if (value is bool b)
        {
            return b;
        }

        if (value is string s)
        {
            var isTrueFlag = s.Trim() switch
            {
                "1" or "S" or "T" or "Y" or "s" or "t" or "y" => true,
                _ => false,
            };
            return isTrueFlag || (bool.TryParse(s, out var parsed) && parsed);
        }

        return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// A DateTimeOffset is taken as its UTC instant, and a Local value is converted with the
    /// machine's zone. An Unspecified value is read in the session zone, or in UTC when none was
    /// fetched. For example, 10:00 in a UTC+2 session zone becomes 08:00 UTC.
    /// </summary>
    private static DateTime ToUtcDateTime(object value, TimeZoneInfo? sessionZone)
    {
        var dateTime = value is DateTimeOffset offset
            ? offset.UtcDateTime
            : Convert.ToDateTime(value, CultureInfo.InvariantCulture);

        return dateTime.Kind switch
        {
            DateTimeKind.Utc => dateTime,
            DateTimeKind.Local => dateTime.ToUniversalTime(),
            _ => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified), sessionZone ?? TimeZoneInfo.Utc),
        };
    }

    /// <summary>
    /// A TimeSpan is kept as it is, and a DateTime gives its time of day. Anything else is parsed
    /// as a TimeSpan with invariant culture, so "13:45:00" works. If that fails, the value is read
    /// as a DateTime and its time part is used; if both fail, the exception propagates.
    /// </summary>
    private static TimeSpan ToTimeOfDay(object value)
    {
        return value switch
        {
            TimeSpan span => span,
            DateTime dateTime => dateTime.TimeOfDay,
            _ => TimeSpan.TryParse(value.ToString(), CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : Convert.ToDateTime(value, CultureInfo.InvariantCulture).TimeOfDay,
        };
    }
}
