// .NET Framework 4.8's ADO.NET base classes have no asynchronous transaction, disposal and schema
// members. These extensions give the calls the code makes their synchronous work, completed.
using System.Collections.ObjectModel;

namespace System.Data.Common;

public static class AdoNetAsync
{
    public static Task<DbTransaction> BeginTransactionAsync(this DbConnection connection, CancellationToken ct = default)
        => Task.FromResult(connection.BeginTransaction());

    public static Task<DbTransaction> BeginTransactionAsync(this DbConnection connection, IsolationLevel level, CancellationToken ct = default)
        => Task.FromResult(connection.BeginTransaction(level));

    public static Task CommitAsync(this DbTransaction transaction, CancellationToken ct = default)
    {
        transaction.Commit();
        return Task.CompletedTask;
    }

    public static Task RollbackAsync(this DbTransaction transaction, CancellationToken ct = default)
    {
        transaction.Rollback();
        return Task.CompletedTask;
    }

    public static ValueTask DisposeAsync(this IDisposable disposable)
    {
        disposable.Dispose();
        return default;
    }

    public static Task<ReadOnlyCollection<DbColumn>> GetColumnSchemaAsync(this DbDataReader reader, CancellationToken ct = default)
        => Task.FromResult(reader.GetColumnSchema());
}
