using System.Globalization;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using Npgsql;
using NpgsqlTypes;
using Sql;

namespace DorvaRo.Infrastructure.Providers;

/// <summary>
/// Connection provider for TimescaleDB — packaged as a PostgreSQL extension, spoken
/// over the standard PostgreSQL wire protocol, so the data paths are inherited from
/// <see cref="PostgreSqlProvider"/> via Npgsql.
/// </summary>
public sealed class TimescaleDbProvider : PostgreSqlProvider
{
    public TimescaleDbProvider() : base(DatabaseType.TimescaleDb) { }

    public override async Task<long> BulkUpsertAsync(ConnectionProfile profile, string tableName,
        string keyColumn, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object>> rows, bool updateOnMatch = true,
        bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object>, string>? onRowSkipped = null,
        bool useTempStaging = false, CancellationToken ct = default)
    {
        try
        {
            return await base.BulkUpsertAsync(profile, tableName, keyColumn, columns, rows, updateOnMatch,
                skipDuplicateKeyErrors, onRowSkipped, useTempStaging, ct).ConfigureAwait(false);
        }
        catch (PostgresException ex)
        {
            // Re-wrap the failure with an explanation when the catalog lookup confirms it;
            // otherwise the original error propagates unchanged.
            Exception wrapped = await WrapTimescaleError(profile, tableName, keyColumn, ex, ct)
                .ConfigureAwait(false);
            throw wrapped;
        }
    }

    /// <summary>
    /// Returns a localized <see cref="InvalidOperationException"/> wrapping <paramref name="ex"/>
    /// when the catalog lookup for the table reports any rows. Otherwise, or when the lookup
    /// itself fails, returns the original <paramref name="ex"/> unchanged.
    /// </summary>
    private async Task<Exception> WrapTimescaleError(ConnectionProfile profile, string tableName,
        string keyColumn, PostgresException ex, CancellationToken ct)
    {
        try
        {
            long existing = await CountViewRowsAsync(profile, tableName, StringTable.FetchString902(),
                StringTable.Text19(), ct).ConfigureAwait(false);
            // Zero rows means the catalog gives no reason to explain the error, so the original
            // one is returned.
            if (existing > 0)
            {
                var message = Localizer.T(StringTable.FetchString903(), tableName, keyColumn);
                return new InvalidOperationException(message, ex);
            }
        }
        catch (Exception lookupError) when (lookupError is not OperationCanceledException)
        {
            // Lookup failed — keep the original error.
        }

        return ex;
    }

    public override async Task<long?> BulkUpsertCountingAsync(ConnectionProfile profile, string tableName,
        string keyColumn, IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object>> rows, bool useTempStaging = false,
        CancellationToken ct = default)
    {
        try
        {
            return await base.BulkUpsertCountingAsync(profile, tableName, keyColumn, columns, rows,
                useTempStaging, ct).ConfigureAwait(false);
        }
        catch (PostgresException ex)
        {
            Exception wrapped = await WrapTimescaleError(profile, tableName, keyColumn, ex, ct)
                .ConfigureAwait(false);
            throw wrapped;
        }
    }

    /// <summary>
    /// Adds to the inherited PostgreSQL notices a partial-bulk-load notice carrying the row count
    /// reported by the catalog lookup for the table, when that count is above zero.
    /// </summary>
    public override async Task<IReadOnlyList<TargetNotice>> TargetNoticesAsync(
        ConnectionProfile profile, string tableName, string keyColumn, CancellationToken ct = default)
    {
        // The inherited notices are copied into a new list so this method can append to it.
        var notices = new List<TargetNotice>(await base.TargetNoticesAsync(profile, tableName, keyColumn, ct)
            .ConfigureAwait(false));

        // Unlike the lookup in WrapTimescaleError, this one is unguarded, so a lookup failure
        // fails the whole call.
        long chunkUnload = await CountViewRowsAsync(profile, tableName, StringTable.FetchString904(),
            StringTable.FetchString905(), ct).ConfigureAwait(false);
        if (chunkUnload > 0)
        {
            notices.Add(new TargetNotice(TargetNoticeKind.BulkLoadFallback,
                chunkUnload.ToString(CultureInfo.InvariantCulture), null));
        }
        return notices;
    }

    /// <summary>
    /// Runs a scalar count against the given catalog view for the (schema, table) of
    /// <paramref name="tableName"/>, with <paramref name="extra"/> appended to the query.
    /// </summary>
    private async Task<long> CountViewRowsAsync(ConnectionProfile profile, string tableName, string view,
        string extra, CancellationToken ct)
    {
        var (schema, table) = SplitQualified(tableName);

        // The catalog lookup opens its own connection, independent of the connection used by the
        // failed bulk operation.
        using var cn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        using var cmd = CreateCommand(cn,
            StringTable.FetchString898() + view + StringTable.FetchString899() + extra, null);
        cmd.Parameters.Add(new NpgsqlParameter(StringTable.FetchString900(), table));
        cmd.Parameters.Add(new NpgsqlParameter(StringTable.FetchString901(), NpgsqlDbType.Text)
        {
            Value = (object?)schema ?? DBNull.Value
        });
        var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // A null scalar converts to 0, so a lookup with no result counts as zero rows.
        return Convert.ToInt64(o, CultureInfo.InvariantCulture);
    }
}
