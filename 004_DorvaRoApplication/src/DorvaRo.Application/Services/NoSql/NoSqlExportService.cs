using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Application.Services.NoSql;

/// <summary>
/// One collection → one CSV file, a JSON Lines file or a JSON array file. The license gate is
/// re-checked here, at the point of use.
/// </summary>
public sealed class NoSqlExportService
{
    private readonly INoSqlConnectorFactory _connectors;
    private readonly ILicenseGate? _license;

    public NoSqlExportService(INoSqlConnectorFactory connectors, ILicenseGate? license = null)
    {
        _connectors = connectors;
        _license    = license;
    }

    /// <summary>Row cap the CSV header set scans first.</summary>
    public const int CsvColumnSample = 1000;

    /// <summary>
    /// Streams <paramref name="collection"/> from <paramref name="profile"/> into <paramref name="path"/> via a
    /// .part file, renamed only on success. Throws InvalidOperationException without the license.
    /// </summary>
    public async Task<long> ExportAsync(ConnectionProfile profile, string collection,
        NoSqlExportFormat format, string path, IProgress<NoSqlProgress>? progress, CancellationToken ct)
    {
        if (!ExportRules.NoSqlAllowed(_license))
            throw new InvalidOperationException(ExportRules.NeedsText(Capability.NoSql));

        var connector = _connectors.Get(profile.Type);

        // Count first when the engine offers it; a failed count is not an error — progress
        // simply stays indeterminate. One tick per 1000 records.
        long? total = null;
        // Cancellation still propagates; any other exception leaves total null.
        try { total = await connector.CountAsync(profile, collection, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { /* indeterminate */ }
        void Tick(long done)
        {
            // Only multiples of 1000 report. For 2500 records that is 1000 and 2000, and the final
            // report below gives 2500.
            if (done % 1000 == 0)
                progress?.Report(new NoSqlProgress("nosql.progress.records", done, total));
        }

        var part = path + ".part";
        long written = 0;
        try
        {
            // Only CSV gets a UTF-8 byte order mark; the JSON and JSON Lines files are written
            // without one.
            using (var file = new StreamWriter(part, false,
                             new UTF8Encoding(encoderShouldEmitUTF8Identifier: format == NoSqlExportFormat.Csv)))
            {
                var docs = connector.ReadAsync(profile, collection, ct: ct);
                written = format == NoSqlExportFormat.Csv
                    ? await WriteCsvAsync(docs, file, Tick, ct).ConfigureAwait(false)
                    : await WriteJsonlAsync(docs, file, format == NoSqlExportFormat.Json, Tick, ct).ConfigureAwait(false);
            }
            // Runs only after the using block has flushed and closed the writer, so the rename
            // never moves an open or half-written file.
            File.Move(part, path, overwrite: true);
        }
        finally
        {
            // After a successful move the .part file is gone, so this delete only acts after a
            // failure or cancellation.
            if (File.Exists(part)) File.Delete(part); // never leave a partial file behind
        }

        // Passes written as the total, so the last report is determinate even when the count
        // failed.
        progress?.Report(new NoSqlProgress("nosql.progress.records", written, written));
        return written;
    }

    /// <summary>
    /// First <see cref="CsvColumnSample"/> rows fix the union'd column set; every later key not
    /// in it rides along as one JSON object in the RowJson tail, written with its row.
    /// </summary>
    private static async Task<long> WriteCsvAsync(IAsyncEnumerable<NoSqlDocument> docs,
        StreamWriter file, Action<long> tick, CancellationToken ct)
    {
        var buffer = new List<Dictionary<string, string?>>();
        List<string>? columns = null;

        async Task WriteRowAsync(Dictionary<string, string?> row)
        {
            // Keys outside the fixed column set go into the tail object. A row with no extra keys
            // gets a null tail.
            var cols = row.Keys.Where(k => !columns!.Contains(k)).ToList();
            // A column that this row lacks yields null.
            var values = columns!.Select(c => row.GetValueOrDefault(c)).ToList();
            values.Add(cols.Count == 0
                ? null
                : new JsonObject(cols.Select(k =>
                    KeyValuePair.Create(k, (JsonNode?)JsonValue.Create(row[k]))))
                  .ToJsonString());
            await file.WriteLineAsync(string.Join(';',
                values.Select(NoSqlDocuments.CsvCell))).ConfigureAwait(false);
        }

        long written = 0;
        await foreach (var doc in docs.WithCancellation(ct).ConfigureAwait(false))
        {
            var row = new Dictionary<string, string?>(StringComparer.Ordinal) { [NoSqlDocuments.KeyColumn] = doc.Key };
            NoSqlDocuments.Flatten(doc.Body, "", row);

            if (columns is null)
            {
                buffer.Add(row);
                // Up to CsvColumnSample rows are held in memory. At the 1000th row the header is
                // fixed, the buffer is flushed in order, and every later row is written directly.
                if (buffer.Count >= CsvColumnSample)
                {
                    columns = new List<string> { NoSqlDocuments.KeyColumn };
                    // The key column always comes first, the other keys follow in ordinal order,
                    // and the RowJson column is last.
                    columns.AddRange(buffer.SelectMany(r => r.Keys).Where(k => k != NoSqlDocuments.KeyColumn)
                        .Distinct().Order(StringComparer.Ordinal));
                    await file.WriteLineAsync(string.Join(';',
                        columns.Append(NoSqlDocuments.RowJsonColumn).Select(NoSqlDocuments.CsvCell))).ConfigureAwait(false);
                    foreach (var b in buffer) await WriteRowAsync(b).ConfigureAwait(false);
                    buffer.Clear();
                }
            }
            else await WriteRowAsync(row).ConfigureAwait(false);

            tick(++written);
        }

        // An empty collection also lands here, and gets a header of just the key and RowJson
        // columns.
        if (columns is null)   // fewer than CsvColumnSample records: sample = whole collection
        {
            columns = new List<string> { NoSqlDocuments.KeyColumn };
            columns.AddRange(buffer.SelectMany(r => r.Keys).Where(k => k != NoSqlDocuments.KeyColumn)
                .Distinct().Order(StringComparer.Ordinal));
            await file.WriteLineAsync(string.Join(';',
                columns.Append(NoSqlDocuments.RowJsonColumn).Select(NoSqlDocuments.CsvCell))).ConfigureAwait(false);
            foreach (var b in buffer) await WriteRowAsync(b).ConfigureAwait(false);
            buffer.Clear();
        }

        return written;
    }

    /// <summary>
    /// One document per line. Plain JSONL is strict — no commas, no array markers; the JSON
    /// variant fences the records with [ ] and separates them with ','.
    /// </summary>
    private static async Task<long> WriteJsonlAsync(IAsyncEnumerable<NoSqlDocument> docs,
        StreamWriter file, bool array, Action<long> tick, CancellationToken ct)
    {
        long written = 0;
        if (array) await file.WriteAsync("[").ConfigureAwait(false);
        await foreach (var doc in docs.WithCancellation(ct).ConfigureAwait(false))
        {
            // Every record but the first gets a comma. Two records give "[", "{a},", "{b}", "]" on
            // separate lines.
            if (array && written > 0) await file.WriteAsync(",").ConfigureAwait(false);
            await file.WriteAsync(array ? Environment.NewLine : "").ConfigureAwait(false);
            await file.WriteAsync(NoSqlDocuments.WithKey(doc).ToJsonString()).ConfigureAwait(false);
            // Plain JSON Lines ends each record with its own line break.
            if (!array) await file.WriteLineAsync().ConfigureAwait(false);
            tick(++written);
        }
        if (array) await file.WriteAsync(Environment.NewLine + "]" + Environment.NewLine).ConfigureAwait(false);
        return written;
    }
}
