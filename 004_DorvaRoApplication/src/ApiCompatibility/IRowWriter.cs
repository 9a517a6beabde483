/*
 * Contract for asynchronous writers that take a column schema, rows as name-to-value dictionaries
 * and a flush, and are disposed asynchronously.
 */
namespace ApiCompatibility;

using global::System;
using global::System.Collections.Generic;
using global::System.Data;

using global::System.Threading;
using global::System.Threading.Tasks;

using DorvaRo.Domain.Entities;

internal interface IRowWriter : IAsyncDisposable
{
  Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct);

  Task WriteRowAsync(IDictionary<string, object> row, CancellationToken ct);

  Task FlushAsync(CancellationToken ct);

  /// <summary>
  /// Implementers report true unless they override this.
  /// </summary>
  bool NeedsRows => true;
}
