/*
 * Declares the operations a data generator service offers: inferring column generation plans from
 * a schema or from model text, validating model text and requests, streaming generated rows as
 * string-keyed dictionaries through an async enumerable, and writing rows to a table or a file,
 * each write returning a long.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services.DataGen;

public interface IDataGeneratorService
{
    IReadOnlyList<ColumnGenPlan> InferFromSchema(IReadOnlyList<ColumnSchema> columns, IReadOnlyList<ForeignKeyRef> foreignKeys = null);

    ModelInference InferFromModel(string text, ModelFormat format);

    void ValidateModelText(string text, ModelFormat format);

    IReadOnlyList<GenWarning> Validate(DataGenRequest request);

    IAsyncEnumerable<IDictionary<string, object>> GenerateAsync(DataGenRequest request, IReadOnlyDictionary<string, IReadOnlyList<object>> fkPools = null, CancellationToken ct = default);

    IReadOnlyList<string> WritesIdentityColumns(DataGenRequest request);

    /// <summary>
    /// Progress and cancellation are optional here and in the file write; omitted, they default to
    /// null and CancellationToken.None.
    /// </summary>
    Task<long> WriteToTableAsync(ConnectionProfile target, string table, DataGenRequest request, IProgress<int> progress = null, CancellationToken ct = default);

    Task<long> WriteToFileAsync(string path, DataGenFileKind kind, string tableName, DataGenRequest request, ConnectionProfile fkSource = null, IProgress<int> progress = null, CancellationToken ct = default);
}
