/*
 * Validates SQL by executing it against a profile's connection, and fetches one keyset page of
 * rows that follow a last-seen key, for either a single key column or a composite key. Each method
 * opens its own connection and disposes its command before returning. The paging methods prepare
 * the data origin, have the dialect build the page SQL, bind the origin's parameters and then the
 * key values, and read the rows as column-to-value dictionaries. String key values are passed on
 * to TypeKeyParametersAsync together with their key column names.
 */
using System.Data.Common;
using System.Runtime.ExceptionServices;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Dialects;

namespace DorvaRo.Infrastructure.Providers;

/// <summary>
/// Common plumbing shared by every relational provider.
/// </summary>
public abstract partial class DatabaseProviderBase : IDatabaseProvider
{
    /// <inheritdoc />
    public async Task ValidateSqlAsync(ConnectionProfile profile, string sql, CancellationToken ct)
    {
        using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        DbCommand? command = null;
        Exception? failure = null;

        try
        {
            command = CreateCommand(connection, sql);
            // Validation runs the statement for real through ExecuteNonQueryAsync, so any side
            // effects of the SQL take place.
            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The exception is held rather than thrown here so the command can be disposed first.
            failure = ex;
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }

        if (failure is not null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the original exception and its stack
            // trace instead of starting a new trace at this line.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <inheritdoc />
    public virtual async partial Task<List<IDictionary<string, object?>>> FetchPageAsync(
        ConnectionProfile profile,
        DataOrigin source,
        string keyColumn,
        object? lastKey,
        int pageSize,
        string? whereClause,
        IReadOnlyList<string>? columns,
        CancellationToken ct)
    {
        var dialect = GetDialect();
        // A null lastKey means the first page: the dialect builds SQL without a seek predicate and
        // no key parameter is bound.
        var hasKey = lastKey is not null;
        var (prepared, originParams) = PrepareOrigin(source);
        var sql = dialect.BuildSelectPage(prepared, keyColumn, hasKey, whereClause, pageSize, columns);

        using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        var command = CreateCommand(connection, sql);
        try
        {
            AddOriginParams(command, originParams);
            if (hasKey)
            {
                // Only string keys are sent on to TypeKeyParametersAsync, paired with the key
                // column name; any other key value is bound as it is.
                if (lastKey is string)
                {
                    var param = AddParamAndGetLast(command, dialect.ParameterPrefix + "lastKey", lastKey);
                    await TypeKeyParametersAsync(
                        profile, source,
                        [(param, keyColumn)],
                        ct).ConfigureAwait(false);
                }
                else
                {
                    AddParam(command, dialect.ParameterPrefix + "lastKey", lastKey!);
                }
            }
            return await ReadRowsAsync(command, ct).ConfigureAwait(false);
        }
        finally
        {
            // The command is disposed even if binding or reading throws, and the using declaration
            // then disposes the connection.
            await command.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public virtual async partial Task<List<IDictionary<string, object?>>> FetchPageAsync(
        ConnectionProfile profile,
        DataOrigin source,
        IReadOnlyList<string> keyColumns,
        IReadOnlyList<object?>? lastKey,
        int pageSize,
        string? whereClause,
        IReadOnlyList<string>? columns,
        CancellationToken ct)
    {
        var dialect = GetDialect();
        // An empty tuple counts as no key, just like null, so the first page is fetched.
        var hasKey = lastKey is not null && lastKey.Count > 0;
        var (prepared, originParams) = PrepareOrigin(source);
        var sql = dialect.BuildSelectPage(prepared, keyColumns, hasKey, whereClause, pageSize, columns);

        using var connection = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        var command = CreateCommand(connection, sql);
        try
        {
            AddOriginParams(command, originParams);
            if (hasKey)
            {
                // One bound parameter per key column, in the same order the SQL
                // references them, so the seek predicate lines up with its
                // compares. String tuple values take the same type fix as
                // the single-column path.
                var stringParams = new List<(DbParameter Param, string Column)>();
                // Position i in indices gets its own parameter named ParamName(i) and holds the
                // value of key column indices[i], so a column that appears at several positions is
                // bound once for each.
                var indices = SqlDialectBase.ExpandSeekColumns(lastKey!.Count);
                for (var i = 0; i < indices.Count; i++)
                {
                    var column = indices[i];
                    var param = AddParamAndGetLast(command, dialect.ParamName(i), lastKey[column]!);
                    if (lastKey[column] is string)
                    {
                        stringParams.Add((param, keyColumns[column]));
                    }
                }
                // The typing call is skipped when no tuple value is a string.
                if (stringParams.Count > 0)
                {
                    await TypeKeyParametersAsync(profile, source, stringParams, ct).ConfigureAwait(false);
                }
            }
            return await ReadRowsAsync(command, ct).ConfigureAwait(false);
        }
        finally
        {
            await command.DisposeAsync().ConfigureAwait(false);
        }
    }
}
