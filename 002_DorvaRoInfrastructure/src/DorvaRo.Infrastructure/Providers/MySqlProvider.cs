/*
 * Connects the shared provider pipeline to MySQL and MariaDB by building connection strings,
 * reading cells and speeding up bulk inserts. BuildConnectionString feeds CreateConnection and
 * UsesLocalInfile. That flag decides whether BulkInsertAsync tries MySqlBulkCopy through
 * ToDataTable and BulkInsertCoreAsync or goes straight to the base insert. A failed bulk load
 * leaves a message in _bulkFallback, keyed by profile id and table name, which TargetNoticesAsync
 * turns into a notice once. Two server error numbers also mark that key in _bulkRefusedByServer,
 * so later calls skip the bulk path.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Dialects;
using MySqlConnector;
using Sql;

namespace DorvaRo.Infrastructure.Providers;

/// <summary>MySQL / MariaDB.</summary>
[SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "ToStringAndClear format uses int;")]
public class MySqlProvider : DatabaseProviderBase
{
    private readonly MySqlDialect _dialect;
    private readonly DatabaseType _type;

    /// <summary>
    /// Caps statements per batch by a parameter budget and by an absolute 200. For example, 500
    /// params per statement gives 60000/500 = 120, while 100 params gives 600, which is clamped to
    /// 200.
    /// </summary>
    protected override int MaxUpdateStatementsPerBatch(int paramsPerStatement) =>
        Math.Min(60_000 / paramsPerStatement, 200);

    public MySqlProvider() : this(DatabaseType.MySql, new MySqlDialect()) { }
    /// <summary>
    /// Lets a derived provider reuse this logic with another DatabaseType and its own MySqlDialect.
    /// </summary>
    protected MySqlProvider(DatabaseType type, MySqlDialect dialect) { _type = type; _dialect = dialect; }

    public override DatabaseType SupportedType => _type;
    public override ISqlDialect GetDialect() => _dialect;
    protected override bool IsUniqueViolation(Exception ex) => ex is MySqlException my && my.Number == 1062;

    public override string BuildConnectionString(ConnectionProfile profile)
    {
        string cs;
        if (profile.UsesRaw)
        {
            // Raw strings are trimmed before the extra parameters are appended.
            cs = AppendToCs(profile.RawConnectionString.Trim(), profile.ExtraParams);
        }
        else
        {
            var b = new MySqlConnectionStringBuilder
            {
                Server = profile.Host,
                Port = (uint)(profile.Port > 0 ? profile.Port : DatabaseTypeInfo.DefaultPort(profile.Type)),
                Database = profile.DatabaseName,
                UserID = profile.Username ?? StringTable.Text19(),
                Password = profile.Password ?? StringTable.Text19(),
                ConnectionTimeout = 15,
                Pooling = true,
            };
            cs = AppendToCs(b.ConnectionString, profile.ExtraParams);
        }
        // Reparsing the combined string lets the two settings below override anything the raw
        // string or extra parameters set. Tiny columns therefore never come back as booleans, and
        // zero dates reach ReadCell as DateTime.MinValue.
        var final = new MySqlConnectionStringBuilder(cs);

        final.TreatTinyAsBoolean = false;
        final.ConvertZeroDateTime = true;
        return final.ConnectionString;
    }

    /// <summary>
    /// With ConvertZeroDateTime the MySQL zero-date "0000-00-00" arrives as DateTime.MinValue;
    /// that value is mapped to null.
    /// </summary>
    protected override object? ReadCell(DbDataReader reader, int ordinal)
    {
        var cell = base.ReadCell(reader, ordinal);
        // Every DateTime equal to MinValue becomes null here, not only values that were zero dates
        // on the server.
        return cell is DateTime dt && dt == DateTime.MinValue ? null : cell;
    }
    public override DbConnection CreateConnection(ConnectionProfile profile) => new MySqlConnection(BuildConnectionString(profile));

    /// <summary>
    /// Bulk-loads through MySqlBulkCopy when the connection allows LOAD DATA LOCAL INFILE and
    /// duplicates are not to be skipped. Any failure falls back to the base insert; the reason is
    /// kept for <see cref="TargetNoticesAsync"/>, and a server refusing local infile is not tried again.
    /// </summary>
    public override async Task<long> BulkInsertAsync(
        ConnectionProfile profile, string tableName, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows, bool keepIdentity = false,
        bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        CancellationToken ct = default)
    {
        // Empty rows or columns return 0 without opening a connection.
        if (rows.Count == 0 || columns.Count == 0) return 0;
        var id = profile.Id;
        // The key joins profile id and table name, so fallback state is tracked per target table
        // of each profile. TargetNoticesAsync builds the same key.
        var k = string.Concat(id.ToString(), StringTable.StoredText509(), tableName);
        // The bulk copy cannot report single skipped rows, so skip-mode always goes
        // through the base insert that can.
        if (!skipDuplicateKeyErrors && UsesLocalInfile(profile) && !_bulkRefusedByServer.ContainsKey(k))
        {
            try
            {
                return await BulkInsertCoreAsync(profile, tableName, columns, rows, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
#pragma warning disable CA1031 // any LOCAL INFILE trouble falls back to the base insert
            catch (Exception ex)
#pragma warning restore CA1031
            {
                // Only the latest failure message per key is kept.
                _bulkFallback[k] = ex.Message;
                if (ex is MySqlException my && my.Number is 1148 or 3948)
                {
                    _bulkRefusedByServer[k] = true;
                }

                // Skip mode is known to be off on this path, so no row callback is passed.
                return await base.BulkInsertAsync(
                    profile, tableName, columns, rows, keepIdentity, false, null,
                    ct).ConfigureAwait(false);
            }
        }
        return await base.BulkInsertAsync(
            profile, tableName, columns, rows, keepIdentity, skipDuplicateKeyErrors,
            onRowSkipped, ct).ConfigureAwait(false);
    }

    public override async Task<IReadOnlyList<TargetNotice>> TargetNoticesAsync(
        ConnectionProfile profile, string tableName, string keyColumn, CancellationToken ct = default)
    {
        var notices = new
            List<TargetNotice>(
                await base.TargetNoticesAsync(
                    profile, tableName, keyColumn, ct).ConfigureAwait(false));
        var k = string.Concat(profile.Id.ToString(), StringTable.StoredText509(), tableName);
        // TryRemove reports a fallback reason only once; a later call without a new failure adds
        // no notice.
        if (_bulkFallback.TryRemove(k, out var reason))
        {
            notices.Add(new TargetNotice(TargetNoticeKind.BulkLoadFallback, reason, null));
        }

        return notices;
    }

    /// <summary>Whether the connection string allows LOAD DATA LOCAL INFILE.</summary>
    public bool UsesLocalInfile(ConnectionProfile profile)
    {
        // Builds the full connection string on each call, so the flag reflects raw strings and
        // extra parameters.
        var b = new MySqlConnectionStringBuilder(BuildConnectionString(profile));
        return b.AllowLoadLocalInfile;
    }

    /// <summary>
    /// Copies all rows with MySqlBulkCopy inside one transaction. If not every row was inserted
    /// or the server reported warnings, the transaction is rolled back and an exception thrown.
    /// </summary>
    private async Task<long> BulkInsertCoreAsync(
        ConnectionProfile profile, string tableName, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows,
        CancellationToken ct)
    {
        var dt = ToDataTable(columns, rows);
        // The bulk copy opens its own connection and transaction.
        await using var conn = (MySqlConnection)await OpenConnectionAsync(
            profile, ct).ConfigureAwait(false);
        await using var txn = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        var bulk = new MySqlBulkCopy(conn, txn)
        {
            DestinationTableName = _dialect.QuoteIdentifier(tableName),
        };
        for (var i = 0; i < columns.Count; i++)
        {
#pragma warning disable CA1305
            // Maps DataTable column i to the destination column of the same name, which relies on
            // ToDataTable adding columns in the same order.
            bulk.ColumnMappings.Add(new MySqlBulkCopyColumnMapping(i, columns[i], null));
#pragma warning restore CA1305
        }
        var r = await bulk.WriteToServerAsync(dt, ct).ConfigureAwait(false);
        // A partial insert or any warning counts as failure. Rolling back first means the fallback
        // insert in BulkInsertAsync starts from the table as it was before this copy.
        if (r.RowsInserted != rows.Count || r.Warnings.Count > 0)
        {
            await txn.RollbackAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"{StringTable.FetchString817()}{r.RowsInserted}{StringTable.FetchString818()}{rows.Count}{StringTable.FetchString819()}{r.Warnings.Count}{StringTable.FetchString820()}");
        }
        await txn.CommitAsync(ct).ConfigureAwait(false);
        return r.RowsInserted;
    }

    /// <summary>
    /// Copies the rows into a DataTable for MySqlBulkCopy; binary values are not supported.
    /// </summary>
    public static DataTable ToDataTable(IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows)
    {
        var dt = new DataTable();
        foreach (var c in columns)
        {
            // Columns are typed object, so each value keeps its runtime type for the bulk copy.
            dt.Columns.Add(c, typeof(object));
        }
        // One buffer is reused for every row; DataRowCollection.Add copies the values into the new
        // row, so overwriting the buffer on the next row does not change earlier rows.
        var arr = new object[columns.Count];
        foreach (var values in rows)
        {
            for (var i = 0; i < columns.Count; i++)
            {
                // Missing keys and null values both become DBNull.Value.
                var raw = values.TryGetValue(columns[i], out var r) ? r : null;
                if (raw is byte[]
                    or ReadOnlyMemory<byte>
                    or Memory<byte>
                    or ArraySegment<byte>)
                {
                    // When reached from BulkInsertCoreAsync, this exception is caught in
                    // BulkInsertAsync and leads to the base insert.
                    throw new NotSupportedException(StringTable.StoredText441() + columns[i] + StringTable.StoredText442());
                }
                arr[i] = raw ?? DBNull.Value;
            }
            dt.Rows.Add(arr);
        }
        return dt;
    }

    /// <summary>
    /// Holds the most recent bulk-failure message per profile and table until TargetNoticesAsync
    /// removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _bulkFallback = new();
    /// <summary>
    /// Nothing here removes entries, so once a key is set, that profile and table skip the bulk
    /// path for the lifetime of this provider instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _bulkRefusedByServer = new();
}
