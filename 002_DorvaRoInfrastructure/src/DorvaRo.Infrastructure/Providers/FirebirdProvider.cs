/*
 * Supplies Firebird-specific behaviour for the shared provider base: connection strings,
 * connections, recognising unique-key failures, turning Guid values into strings, and inspecting a
 * target table before writes. SyncIdentityAsync and IdentityAdjustmentsAsync each open a
 * connection and pass it to ComputeIncreasesAsync; the first executes the ALTER statements it
 * returns, the second only hands them back. TargetNoticesAsync collects warnings about triggers,
 * generators behind the key column and inbound foreign keys. The two Run helpers execute a query
 * on a connection the caller has already opened, and one dialect instance serves every call.
 */
using System.Data.Common;
using System.Threading.Tasks;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Dialects;
using FirebirdSql.Data.FirebirdClient;
using Sql;

namespace DorvaRo.Infrastructure.Providers;


public sealed class FirebirdProvider : DatabaseProviderBase
{
    /// <summary>
    /// One dialect instance, returned by GetDialect and also used here to quote table and
    /// key-column names.
    /// </summary>
    private readonly FirebirdDialect _dialect = new();

    public override DatabaseType SupportedType => DatabaseType.Firebird;

    public override ISqlDialect GetDialect() => _dialect;

    /// <summary>
    /// Only an FbException whose message contains the string-table text, compared
    /// case-insensitively, counts as a unique violation; any other exception type is never matched.
    /// </summary>
    protected override bool IsUniqueViolation(Exception ex)
        => ex is FbException && ex.Message.Contains(StringTable.StoredText434(), StringComparison.OrdinalIgnoreCase);

    public override string BuildConnectionString(ConnectionProfile profile)
    {
        // A raw string is trimmed and used as given, with only the extra parameters appended;
        // host, port and credentials are ignored in this branch.
        if (profile.UsesRaw)
            return AppendToCs(profile.RawConnectionString.Trim(), profile.ExtraParams);

        // A port of zero or below falls back to the type default, so Port 0 becomes
        // DatabaseTypeInfo.DefaultPort(profile.Type). Null user or password take string-table
        // fallbacks, and the charset, a 15-second timeout and pooling are fixed.
        var builder = new FbConnectionStringBuilder
        {
            DataSource = profile.Host,
            Port = profile.Port > 0 ? profile.Port : DatabaseTypeInfo.DefaultPort(profile.Type),
            Database = profile.DatabaseName,
            UserID = profile.Username ?? StringTable.StoredText435(),
            Password = profile.Password ?? StringTable.Text19(),
            Charset = StringTable.StoredText436(),
            ConnectionTimeout = 15,
            Pooling = true,
        };

        return AppendToCs(builder.ConnectionString, profile.ExtraParams);
    }

    public override DbConnection CreateConnection(ConnectionProfile profile)
        => new FbConnection(BuildConnectionString(profile));

    /// <summary>
    /// A Guid is passed to the database as its string form; every other value goes to the base
    /// conversion.
    /// </summary>
    protected override object? CoerceValue(object value)
        => value is Guid g ? g.ToString() : base.CoerceValue(value);

    public override async Task SyncIdentityAsync(
        ConnectionProfile profile, string tableName, CancellationToken ct = default)
    {
        using var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);

        // The statements run one at a time, in list order, on the same connection; if one throws,
        // the statements after it are not run.
        var adjustments = await ComputeIncreasesAsync(conn, tableName, ct).ConfigureAwait(false);

        foreach (var alter in adjustments)
        {
            using var alterCmd = CreateCommand(conn, alter);
            await alterCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs the same computation as SyncIdentityAsync but returns the statements without executing
    /// them.
    /// </summary>
    public override async Task<IReadOnlyList<string>> IdentityAdjustmentsAsync(
        ConnectionProfile profile, string tableName, CancellationToken ct = default)
    {
        using var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        return await ComputeIncreasesAsync(conn, tableName, ct).ConfigureAwait(false);
    }

    public override async Task<IReadOnlyList<TargetNotice>> TargetNoticesAsync(
        ConnectionProfile profile, string tableName, string keyColumn, CancellationToken ct = default)
    {
        // The quoted name goes straight into the MAX query, while the CatalogName form is bound as
        // a parameter to the metadata queries.
        var quotedTable = _dialect.QuoteIdentifier(tableName);
        var qualified = DatabaseProviderBase.CatalogName(quotedTable);
        var notices = new List<TargetNotice>();

        using var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);

        // Triggers on the table.
        var triggers = await RunStringListSqlAsync(conn, StringTable.FetchString810(), qualified, ct).ConfigureAwait(false);
        // All trigger names are joined with a separator into a single notice rather than one
        // notice per trigger.
        if (triggers.Count > 0)
            notices.Add(new TargetNotice(TargetNoticeKind.ActiveTriggers,
                string.Join(StringTable.Text331(), triggers), null));

        // Generators whose current value is behind MAX(key column).
        if (triggers.Count > 0 && !string.IsNullOrWhiteSpace(keyColumn))
        {
            // The generator check runs only when the table has triggers and a key column is given.
            object? rawMax;
            using (var maxCmd = CreateCommand(conn,
                StringTable.Text319() + _dialect.QuoteIdentifier(keyColumn) + StringTable.Text320() + quotedTable))
                rawMax = await maxCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // The maximum must be non-null and parse as a long under invariant culture; a key
            // whose maximum does not parse as a whole number skips the generator check.
            if (rawMax is not null and not DBNull &&
                long.TryParse(Convert.ToString(rawMax, System.Globalization.CultureInfo.InvariantCulture), out var maxKey))
            {
                var generators = await RunStringListSqlAsync(conn, StringTable.FetchString811(), qualified, ct).ConfigureAwait(false);
                foreach (var gname in generators)
                {
                    // The generator name is wrapped in the string-table delimiter, with each
                    // delimiter inside the name replaced first.
                    var quotedGen = StringTable.Text93() + gname.Replace(StringTable.Text93(), StringTable.Text92()) + StringTable.Text93();
                    object? genVal;
                    using (var genCmd = CreateCommand(conn, StringTable.FetchString812() + quotedGen + StringTable.FetchString813()))
                        genVal = await genCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    // For example, a generator at 90 with a key maximum of 100 produces a notice
                    // whose text ends with 100.
                    if (Convert.ToInt64(genVal) < maxKey)
                        notices.Add(new TargetNotice(TargetNoticeKind.TriggerGeneratorBehind, gname,
                            $"{StringTable.FetchString814()}{quotedGen}{StringTable.FetchString815()}{maxKey}"));
                }
            }
        }

        // The major version is the text before the first dot, so "3.0.10" gives 3; an unparsable
        // version skips the foreign-key check.
        var verScalar = (await RunScalarSqlAsync(conn, StringTable.FetchString803(), ct).ConfigureAwait(false))?.ToString();
        var verText = verScalar?.Split('.')[0];
        if (int.TryParse(verText, out var major) && major >= 3)
        {
            // Inbound foreign keys.
            var refs = await RunStringListSqlAsync(conn, StringTable.FetchString816(), qualified, ct).ConfigureAwait(false);
            foreach (var r in refs)
                notices.Add(new TargetNotice(TargetNoticeKind.InboundForeignKey, r, null));
        }

        // The list is empty when no check found anything.
        return notices;
    }


    /// <summary>For each IDENTITY column of the table whose generator is behind
    /// MAX(col), return an <c>ALTER TABLE … RESTART WITH …</c>. Restart-only — never
    /// decreases the generator. Shared by <see cref="SyncIdentityAsync"/> (executes) and
    /// <see cref="IdentityAdjustmentsAsync"/> (only reports).</summary>
    private async Task<List<string>> ComputeIncreasesAsync(DbConnection conn, string tableName, CancellationToken ct)
    {
        var quotedTable = _dialect.QuoteIdentifier(tableName);
        var alters = new List<string>();

        // Server major version — identity columns need FB3+; the restart value differs on FB4+.
        var verScalar = (await RunScalarSqlAsync(conn, StringTable.FetchString803(), ct).ConfigureAwait(false))?.ToString();
        var verText = verScalar?.Split('.')[0];
        // An unreadable version or a major below 3 yields an empty list, so nothing is altered.
        if (!int.TryParse(verText, out var major) || major < 3) return alters;

        // Identity columns for this table: column, generator, increment.
        var columns = new List<(string Column, string Generator, long Increment)>();
        // Each row gives column name, generator name and increment for one identity column of the
        // table.
        using (var cmd = CreateCommand(conn, StringTable.FetchString804()))
        {
            AddParam(cmd, StringTable.FetchString805(), DatabaseProviderBase.CatalogName(quotedTable));
            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                columns.Add((reader.GetString(0), reader.GetString(1), Convert.ToInt64(reader.GetValue(2))));
        }

        foreach (var (colName, genName, increment) in columns)
        {
            // A zero or negative increment is skipped.
            if (increment <= 0) continue;

            var quotedCol = StringTable.Text93() + colName.Replace(StringTable.Text93(), StringTable.Text92()) + StringTable.Text93();
            var maxScalar = await RunScalarSqlAsync(conn, StringTable.Text319() + quotedCol + StringTable.Text320() + quotedTable, ct).ConfigureAwait(false);
            if (maxScalar is null or DBNull) continue; // empty table
            var maxVal = Convert.ToInt64(maxScalar);

            // Reads the generator's current value by its escaped name.
            var genScalar = await RunScalarSqlAsync(conn,
                StringTable.FetchString806() + genName.Replace(StringTable.Text93(), StringTable.Text92()) + StringTable.FetchString807(), ct).ConfigureAwait(false);

            // Only re-issue when the generator is behind the column.
            if (Convert.ToInt64(genScalar) < maxVal)
            {
                // With a maximum of 100 and an increment of 1, the restart target is 101 on major
                // 4 or later and 100 on major 3.
                var newTarget = major >= 4 ? maxVal + increment : maxVal;
                alters.Add($"ALTER TABLE {quotedTable} ALTER COLUMN {quotedCol} RESTART WITH {newTarget}");
            }
        }

        return alters;
    }

    /// <summary>
    /// Binds the relation to the single string-table parameter name and collects the first column
    /// of every row as a string.
    /// </summary>
    private async Task<List<string>> RunStringListSqlAsync(
        DbConnection conn, string sql, string? relation, CancellationToken ct)
    {
        var list = new List<string>();
        using var cmd = CreateCommand(conn, sql);
        AddParam(cmd, StringTable.FetchString805(), relation);
        using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Returns the first column of the first row as the provider gives it, including null or
    /// DBNull.
    /// </summary>
    private async Task<object?> RunScalarSqlAsync(
        DbConnection conn, string sql, CancellationToken ct)
    {
        using var cmd = CreateCommand(conn, sql);
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
    }
}
