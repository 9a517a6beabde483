/*
 * Moves rows into Oracle and inspects Oracle tables around an import, on top of the shared
 * provider base. Bulk insert and upsert build one single-row statement and run it with ODP.NET
 * array binding: each batch of rows becomes one command whose parameters each hold an array of
 * column values, and all batches share one transaction. When duplicate keys must be skipped, both
 * calls defer to the base per-row path instead. Identity re-basing and pre-import notices read
 * catalog metadata through string-table queries; the re-basing statements can be returned for
 * preview or executed.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Dialects;
using DorvaRo.Localization;
using Oracle.ManagedDataAccess.Client;

namespace DorvaRo.Infrastructure.Providers;

public sealed class OracleProvider : DatabaseProviderBase
{
    private readonly OracleDialect _dialect = new();
    /// <summary>
    /// Array bind batch size. COMMIT is issued only at the end of all batches.
    /// </summary>
    private const int ArrayBindBatch = 2000;

    public override DatabaseType SupportedType => DatabaseType.OracleDatabase;

    public override ISqlDialect GetDialect() => _dialect;

    public override string BuildConnectionString(ConnectionProfile profile)
    {
        // A raw connection string is trimmed and used as is, with only the extra parameters
        // appended; the host, port and credential fields are ignored.
        if (profile.UsesRaw) return AppendToCs(profile.RawConnectionString!.Trim(), profile.ExtraParams);
        // A port of zero or below falls back to the default for the profile's database type.
        int port = profile.Port > 0 ? profile.Port : DatabaseTypeInfo.DefaultPort(profile.Type);
        var builder = new OracleConnectionStringBuilder
        {
            DataSource = $"{profile.Host}{Sql.StringTable.Text101()}{port}{Sql.StringTable.Text44()}{profile.DatabaseName}",
            UserID = profile.Username ?? Sql.StringTable.Text19(),
            Password = profile.Password ?? Sql.StringTable.Text19(),
            ConnectionTimeout = 15
        };
        // Extra parameters are appended after the builder output in both branches, so they come
        // after the built keys.
        return AppendToCs(builder.ConnectionString, profile.ExtraParams);
    }

    public override DbConnection CreateConnection(ConnectionProfile profile) =>
        new OracleConnection(BuildConnectionString(profile));

    /// <summary>
    /// ODP.NET binds parameters positionally by default; enabling BindByName lets our
    /// duplicated parameters (e.g. :p0 twice in an UPSERT UPDATE SET) resolve correctly.
    /// </summary>
    protected override void OnCommandCreated(DbCommand command)
    {
        if (command is OracleCommand oc) oc.BindByName = true;
    }

    /// <summary>
    /// Guids are sent as text and booleans as 1 or 0; every other value goes through the base
    /// conversion. The array-bind path applies this to each cell before the bind type is chosen, so
    /// true arrives there as the int 1.
    /// </summary>
    protected override object? CoerceValue(object? value) => value switch
    {
        Guid guid => guid.ToString(),
        bool b => b ? 1 : 0,
        _ => base.CoerceValue(value)
    };

    /// <summary>ORA-00001 = unique constraint violated.</summary>
    protected override bool IsUniqueViolation(Exception ex) =>
        ex is OracleException oe && oe.Number == 1;

    /// <summary>
    /// Oracle array bind: one <c>OracleCommand</c>, <c>ArrayBindCount</c> = batch size and each
    /// parameter holds an array of values — a single round-trip per batch instead of one per row.
    /// </summary>
    public override async Task<long> BulkInsertAsync(ConnectionProfile profile, string tableName,
        IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows,
        bool keepIdentity = false, bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        CancellationToken ct = default)
    {
        // Array bind ignores duplicate keys per-row; only the per-row fallback can skip them.
        if (skipDuplicateKeyErrors)
            return await base.BulkInsertAsync(profile, tableName, columns, rows, keepIdentity,
                skipDuplicateKeyErrors, onRowSkipped, ct);
        // The SQL is built for a single row, so each placeholder receives one array per batch
        // instead of one statement per row.
        return await ArrayBindAsync(profile, columns, rows,
            (tbl, cols) => _dialect.BuildInsert(tbl, cols, 1), tableName, ct);
    }

    public override async Task<long> BulkUpsertAsync(ConnectionProfile profile, string tableName,
        string keyColumn, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows,
        bool updateOnMatch = true, bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object?>, string>? onRowSkipped = null, bool useTempStaging = false,
        CancellationToken ct = default)
    {
        if (skipDuplicateKeyErrors)
            return await base.BulkUpsertAsync(profile, tableName, keyColumn, columns, rows, updateOnMatch,
                skipDuplicateKeyErrors, onRowSkipped, useTempStaging: false, ct);
        return await ArrayBindAsync(profile, columns, rows,
            (tbl, cols) => _dialect.BuildUpsert(tbl, cols, keyColumn, 1, updateOnMatch), tableName, ct);
    }

    /// <summary>Array-bind engine shared by the INSERT and UPSERT fast paths.</summary>
    private async Task<long> ArrayBindAsync(ConnectionProfile profile, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        Func<string, IReadOnlyList<string>, string> sqlBuilder, string tableName, CancellationToken ct)
    {
        // With no rows or no columns, it returns 0 before any connection is opened.
        if (rows.Count == 0 || columns.Count == 0) return 0;
        string sql = sqlBuilder(tableName, columns);
        using var conn = (OracleConnection)await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        // All batches share this transaction. A failure in a later batch therefore also undoes the
        // batches already executed.
        using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            for (int offset = 0; offset < rows.Count; offset += ArrayBindBatch)
            {
                // Cancellation is checked only between batches. A throw here reaches the catch,
                // which rolls back everything done so far.
                ct.ThrowIfCancellationRequested();
                int count = Math.Min(ArrayBindBatch, rows.Count - offset);
                // Each batch gets a new command because ArrayBindCount and the parameter arrays
                // are sized to that batch.
                using var command = (OracleCommand)CreateCommand(conn, sql, tx);
                command.ArrayBindCount = count;
                for (int col = 0; col < columns.Count; col++)
                {
                    var values = new object?[count];
                    for (int i = 0; i < count; i++)
                    {
                        var row = rows[offset + i];
                        // A row that lacks a column key contributes null for that column rather
                        // than failing.
                        values[i] = CoerceValue(row.TryGetValue(columns[col], out var v) ? v : null);
                    }
                    var parameter = command.CreateParameter();
                    // Parameters are named by column position, so their order follows the columns
                    // list.
                    parameter.ParameterName = _dialect.ParamName(col);
                    parameter.OracleDbType = ArrayBindType(values); // derived BEFORE Value
                    parameter.Value = values;
                    command.Parameters.Add(parameter);
                }
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
            // The result is the number of input rows, not a count reported by the driver.
            return rows.Count;
        }
        catch (Exception)
        {
            // Rollback uses CancellationToken.None so a cancelled token cannot stop it. Any
            // rollback error is swallowed so the original exception is the one rethrown.
            try { await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            throw;
        }
    }

    /// <summary>Determines the Oracle bind type from the first non-null value (NULL -> Varchar2).</summary>
    public static OracleDbType ArrayBindType(object?[] values)
    {
        // Only the first non-null, non-DBNull value decides the type of the whole column. For
        // example, {null, 5, "x"} binds as Int32. An all-null column falls to the default case and
        // binds as Varchar2.
        var sample = values.FirstOrDefault(v => v != null && v is not DBNull);
        return sample switch
        {
            short => OracleDbType.Int16,
            int => OracleDbType.Int32,
            long => OracleDbType.Int64,
            // Unsigned/decimal must NOT go to Int64 (overflow) — Decimal covers the whole range.
            byte or sbyte or ushort or uint or ulong or decimal => OracleDbType.Decimal,
            float => OracleDbType.BinaryFloat,
            double => OracleDbType.BinaryDouble,
            DateTime => OracleDbType.TimeStamp,
            DateTimeOffset => OracleDbType.TimeStampTZ,
            TimeSpan => OracleDbType.IntervalDS,
            byte[] => OracleDbType.Blob,
            string when values.Any(v => v is string vs && vs.Length > 1000) => OracleDbType.Clob,
            string => OracleDbType.Varchar2,
            _ => OracleDbType.Varchar2
        };
    }

    /// <summary>
    /// Oracle identity = IDENTITY / SEQUENCE.NEXTVAL at column default. After a by-id import
    /// the generator doesn't move, and the next insert hits ORA-00001.
    /// Runs the statements that re-base the identity columns behind the imported data.
    /// </summary>
    public override async Task SyncIdentityAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
    {
        // Statements run one by one on a single connection, with no transaction around them.
        using var conn = (OracleConnection)await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        var statements = await BuildIdentityAdjustmentsAsync(conn, tableName, ct).ConfigureAwait(false);
        foreach (var statement in statements)
        {
            using var cmd = CreateCommand(conn, statement);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the statements that would re-base the table's identity columns, without running them.
    /// </summary>
    public override async Task<IReadOnlyList<string>> IdentityAdjustmentsAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default)
    {
        using var conn = (OracleConnection)await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        return await BuildIdentityAdjustmentsAsync(conn, tableName, ct).ConfigureAwait(false);
    }

    private async Task<List<string>> BuildIdentityAdjustmentsAsync(OracleConnection conn, string tableName, CancellationToken ct)
    {
        // For an unqualified name, the schema is null and the owner parameter is bound as DBNull.
        var (schema, bare) = SplitQualified(tableName);
        string qTable = _dialect.QuoteIdentifier(tableName);
        var statements = new List<string>();
        var identityColumns = new List<(string Column, bool IsSeq, decimal NextValue, decimal Increment)>();
        using (var cmd = CreateCommand(conn, Sql.StringTable.FetchString821()))
        {
            AddParam(cmd, Sql.StringTable.FetchString822(), (object?)(schema != null ? CatalogName(_dialect.QuoteIdentifier(schema)) : System.DBNull.Value));
            AddParam(cmd, Sql.StringTable.FetchString823(), (object?)CatalogName(_dialect.QuoteIdentifier(bare)));
            using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // Each catalog row is read by position: column name, a kind text compared against
                // a string-table value to mark sequence-backed columns, the next value, and the
                // increment.
                bool isSeq = r.GetString(1) == Sql.StringTable.FetchString824();
                identityColumns.Add((r.GetString(0), isSeq, r.GetDecimal(2), r.GetDecimal(3)));
            }
        }
        foreach (var (column, isSeq, nextValue, increment) in identityColumns)
        {
            // Columns whose increment is zero or negative are skipped.
            if (increment <= 0) continue;
            // The column name is wrapped in the string-table delimiter, and any embedded delimiter
            // is replaced before wrapping.
            string quotedColumn = Sql.StringTable.Text93() + column.Replace(Sql.StringTable.Text93(), Sql.StringTable.Text92()) + Sql.StringTable.Text93();
            using var cmd = CreateCommand(conn, Sql.StringTable.Text319() + quotedColumn
                + Sql.StringTable.Text320() + qTable);
            var r = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // A statement is produced only when the scalar result is non-null and the generator's
            // next value is not above it. For example, a next value of 50 against 120 emits a
            // statement. A next value of 121 against 120 skips the column, and so does an empty
            // result.
            if (r == null || r is DBNull || nextValue > Convert.ToDecimal(r)) continue;
            // Sequence-backed and identity columns get different statement fragments.
            string compare = isSeq ? Sql.StringTable.FetchString826() : Sql.StringTable.FetchString825();
            statements.Add(
                $"{Sql.StringTable.Text348()}{qTable}{Sql.StringTable.FetchString827()}{quotedColumn}{Sql.StringTable.FetchString828()}{compare}{Sql.StringTable.FetchString829()}");
        }
        return statements;
    }

    /// <summary>
    /// Advanced target guard: collects notices about the target table before an import.
    /// </summary>
    public override async Task<IReadOnlyList<TargetNotice>> TargetNoticesAsync(ConnectionProfile profile, string tableName, string? keyColumn, CancellationToken ct = default)
    {
        var (schema, bare) = SplitQualified(tableName);
        // Owner and name are computed once and bound to every catalog query issued by QueryAsync
        // below.
        object owner = schema != null ? CatalogName(_dialect.QuoteIdentifier(schema)) : System.DBNull.Value;
        string name = CatalogName(_dialect.QuoteIdentifier(bare));
        var notices = new List<TargetNotice>();
        using var conn = (OracleConnection)await OpenConnectionAsync(profile, ct).ConfigureAwait(false);

        // Every query passed in here must declare both the owner and the name parameters. Each
        // cell becomes a string so callers can index rows by position.
        async Task<List<string[]>> QueryAsync(string sql)
        {
            var rows = new List<string[]>();
            using var cmd = CreateCommand(conn, sql);
            AddParam(cmd, Sql.StringTable.FetchString822(), owner);
            AddParam(cmd, Sql.StringTable.FetchString823(), name);
            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var row = new string[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                    row[i] = reader.GetValue(i)?.ToString() ?? Sql.StringTable.Text19();
                rows.Add(row);
            }
            return rows;
        }

        var lobColumns = await QueryAsync(Sql.StringTable.FetchString830());
        // A single Lob notice lists every column from the first field of each row, joined with a
        // separator.
        if (lobColumns.Count > 0) notices.Add(new(TargetNoticeKind.Lob, string.Join(Sql.StringTable.Text331(), lobColumns.Select(c => c[0])), null));
        // The capacity check runs only when LOB columns exist and a key column was given.
        if (lobColumns.Count > 0 && !string.IsNullOrWhiteSpace(keyColumn))
        {
            using var spaceCommand = CreateCommand(conn,
                Sql.StringTable.Text319() + _dialect.QuoteIdentifier(keyColumn) + Sql.StringTable.Text320()
                + _dialect.QuoteIdentifier(tableName));
            var maxKeyValue = await spaceCommand.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // The scalar is normalised through invariant-culture text before parsing, so
            // non-numeric keys simply skip the capacity check.
            if (maxKeyValue is not null and not DBNull && decimal.TryParse(
                Convert.ToString(maxKeyValue, CultureInfo.InvariantCulture),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var maxSourceKey))
            {
                foreach (var column in await QueryAsync(Sql.StringTable.FetchString831()))
                {
                    // A row is skipped when its fourth field is zero or less, or when its third
                    // field is above the largest source key. For example, with a largest key of
                    // 500, a row with 300 and 1 produces a notice that carries 501.
                    if (decimal.Parse(column[3], CultureInfo.InvariantCulture) <= 0 ||
                        decimal.Parse(column[2], CultureInfo.InvariantCulture) > maxSourceKey) continue;
                    var qualifiedLob = _dialect.QuoteIdentifier(column[0]) + Sql.StringTable.Text86() + _dialect.QuoteIdentifier(column[1]);
                    notices.Add(new(TargetNoticeKind.LobCapacity, column[1],
                        $"{Sql.StringTable.FetchString832()}{qualifiedLob}{Sql.StringTable.FetchString833()}{maxSourceKey + decimal.One}"));
                }
            }
        }
        // Each returned row adds one Encryption notice, named by its first field.
        foreach (var encrypted in await QueryAsync(Sql.StringTable.FetchString834()))
            notices.Add(new(TargetNoticeKind.Encryption, encrypted[0], null));
        return notices;
    }
}
