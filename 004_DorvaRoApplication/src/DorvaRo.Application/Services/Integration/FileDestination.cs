using System.Linq;
using System.Text;
using ApiCompatibility;
using DataExport;
using DorvaRo.Application.Services.Export;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// The Files destination: JSON Lines (one extraction-envelope object per line) or CSV. <c>replace</c>
/// truncates the file at the first batch of a run; <c>append</c> keeps whatever is there. CSV columns
/// are fixed by the first record — a later batch with an unknown column dead-letters that row.
///
/// A failed write does <b>not</b> truncate a partly written batch.
/// </summary>
public sealed class FileDestination : IIntegrationDestination, IAsyncDisposable
{
    public const string Csv = "csv", JsonLines = "jsonl", Replace = "replace", Append = "append";

    // Names are persisted in DestinationOptionsJson — must remain stable across releases.
    public static readonly DestinationField[] Fields =
    [
        new(IntegrationConfigKeys.Path, Strings.FieldPath, DestinationFieldKind.Text, "", null, Strings.FieldPathHelp, false, ""),
        new(IntegrationConfigKeys.Format, Strings.FieldFormat, DestinationFieldKind.Choice, Csv, [Csv, JsonLines], Strings.FieldFormatHelp, false, ""),
        new(IntegrationConfigKeys.FileMode, Strings.FieldFileMode, DestinationFieldKind.Choice, Replace, [Replace, Append], Strings.FieldFileModeHelp, false, ""),
        new(IntegrationConfigKeys.Delimiter, Strings.FieldDelimiter, DestinationFieldKind.Text, ",", null, Strings.FieldDelimiterHelp, false, ""),
        new(IntegrationConfigKeys.Neutralize, Strings.FieldNeutralize, DestinationFieldKind.Check, "true", null, Strings.FieldNeutralizeHelp, false, ""),
    ];

    private readonly string _path;
    private readonly bool           _csv, _append;
    private readonly char           _delimiter;
    private readonly bool           _neutralize;
    private FileStream?             _stream;
    private CsvWriter?              _csvWriter;
    private StreamWriter?           _jsonWriter;
    private HashSet<string>?        _columns;

    public FileDestination(IntegrationDestination config)
    {
        _path       = config.Get(IntegrationConfigKeys.Path);
        // Any value other than jsonl means CSV, even an invalid one. Validate reports invalid
        // values separately.
        _csv        = !config.Get(IntegrationConfigKeys.Format, Csv).Equals(JsonLines, StringComparison.OrdinalIgnoreCase);
        // Any value other than append means replace.
        _append     = config.Get(IntegrationConfigKeys.FileMode, Replace).Equals(Append, StringComparison.OrdinalIgnoreCase);
        // "\t" is the stable stored form for a tab — ResolveDelimiter maps it back.
        _delimiter  = ExportTextOptions.ResolveDelimiter(
            config.Get(IntegrationConfigKeys.Delimiter, ",") == "\\t" ? "tab" : config.Get(IntegrationConfigKeys.Delimiter, ","));
        _neutralize = config.GetBool(IntegrationConfigKeys.Neutralize, true);
    }

    public int PreferredBatchSize => 1000;
    public string Describe() => Localizer.T(Strings.DestinationFileDesc, _path, _csv ? "CSV" : "JSON Lines", _append ? Append : Replace);

    public static IReadOnlyList<string> Validate(IntegrationDestination config)
    {
        // All problems are collected instead of stopping at the first, so the user sees every one
        // at once.
        var problems = new List<string>();
        var path = config.Get(IntegrationConfigKeys.Path);

        if (path.Length == 0)
            problems.Add(Localizer.T(Strings.IntDestPathRequired));
        else if (!Path.IsPathRooted(path))
            problems.Add(Localizer.T(Strings.IntDestPathNotAbsolute));
        else
        {
            var dir = Path.GetDirectoryName(path);
            // GetDirectoryName returns null for a root path, so a path like a bare drive root is
            // reported as a missing directory.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                problems.Add(Localizer.T(Strings.IntDestPathDirMissing, Path.GetDirectoryName(path)!));
        }

        var format = config.Get(IntegrationConfigKeys.Format, Csv);
        if (!format.Equals(Csv, StringComparison.OrdinalIgnoreCase) && !format.Equals(JsonLines, StringComparison.OrdinalIgnoreCase))
            problems.Add(Localizer.T(Strings.IntDestFormatInvalid, Csv, JsonLines));

        var mode = config.Get(IntegrationConfigKeys.FileMode, Replace);
        if (!mode.Equals(Replace, StringComparison.OrdinalIgnoreCase) && !mode.Equals(Append, StringComparison.OrdinalIgnoreCase))
            problems.Add(Localizer.T(Strings.IntDestFileModeInvalid, Replace, Append));

        var delimiter = config.Get(IntegrationConfigKeys.Delimiter, ",");
        // Accepted values are one character, "tab", or the stored two-character form \t.
        if (delimiter.Length != 1 && !delimiter.Equals("tab", StringComparison.OrdinalIgnoreCase) && delimiter != "\\t")
            problems.Add(Localizer.T(Strings.IntDestDelimiterInvalid));

        return problems;
    }

    // Writes a hidden probe file and deletes it — proves the process can actually write here.
    public Task TestAsync(CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(_path)!;
        // The GUID keeps concurrent tests from colliding. Any write or delete failure throws out
        // of this method.
        var probe = Path.Combine(dir, $".dorvaro-write-test-{Guid.NewGuid():N}");
        File.WriteAllText(probe, "");
        File.Delete(probe);
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<DeliveryResult>> SendAsync(IReadOnlyList<DeliveryEnvelope> batch, CancellationToken ct)
    {
        var results = new DeliveryResult[batch.Count];
        // Indexes of rows written to the writer but not yet flushed.
        var confirmed = new List<int>(batch.Count);

        try
        {
            // Opened lazily so a run whose every extraction matched nothing never touches the file,
            // and a run with no extractions at all is a clean no-op.
            if (_stream is null)
            {
                // One stream lives for the whole run, so Create truncates only on the first batch
                // and later batches keep appending. FileShare.Read lets others read the file while
                // it is being written.
                _stream = new FileStream(_path, _append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
                if (!_csv)
                    _jsonWriter = new StreamWriter(_stream, new UTF8Encoding(false)) { NewLine = "\n" };
            }

            for (var i = 0; i < batch.Count; i++)
            {
                var payload = batch[i].Payload;

                if (!_csv)
                {
                    // The stored envelope is UTF-8 JSON. Newlines inside string values are escaped
                    // by the serializer, so one record is always exactly one line.
                    await _jsonWriter!.WriteLineAsync(Encoding.UTF8.GetString(payload)).ConfigureAwait(false);
                    confirmed.Add(i);
                    continue;
                }

                System.Collections.Generic.Dictionary<string, object?> fields;
                try { fields = JsonDictionaries.ParseToDictionary(payload); }
                catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException)
                {
                    // A payload that cannot be parsed fails only its own row, and the rest of the
                    // batch goes on.
                    results[i] = DeliveryResult.NotSent(ex.Message);
                    continue;
                }

                // Column discipline, same idea as the table destinations: the first record defines
                // the CSV header; a row carrying columns it doesn't have would be misread downstream.
                if (_csvWriter is null)
                {
                    // In append mode the stream starts at the existing end of the file, so
                    // Position is 0 only when the file is new or empty.
                    _csvWriter = new CsvWriter(_stream, _delimiter, fields.Keys.ToList(), _neutralize, null, _stream.Position == 0);
                    await _csvWriter.WriteColumnsAsync([], ct).ConfigureAwait(false);
                    // Column names are matched case-insensitively, so a key that differs only in
                    // case counts as a known column.
                    _columns = new HashSet<string>(fields.Keys, StringComparer.OrdinalIgnoreCase);
                }

                // Only extra keys are rejected. A row that lacks some header columns is still
                // written.
                var unknown = fields.Keys.Where(k => !_columns!.Contains(k)).ToList();
                if (unknown.Count > 0)
                {
                    results[i] = DeliveryResult.NotSent(Localizer.T(Strings.IntDestFileCsvColumnSet, string.Join(", ", unknown)));
                    continue;
                }

                await _csvWriter.WriteRowAsync(fields, ct).ConfigureAwait(false);
                confirmed.Add(i);
            }

            if (_csvWriter is not null) await _csvWriter.FlushAsync(ct).ConfigureAwait(false);
            if (_jsonWriter is not null) await _jsonWriter.FlushAsync(ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);

            // Rows count as confirmed only after every flush succeeds. If a flush throws, the rows
            // already written are reported as Unknown instead.
            foreach (var i in confirmed) results[i] = DeliveryResult.Confirmed(Strings.IntDestWrittenToFile);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Rows handed to the writer before the failure may or may not have reached the disk,
            // so their outcome is Unknown.
            foreach (var i in confirmed)
                results[i] = DeliveryResult.Unknown(Localizer.T(Strings.IntDestFileWriteFailed, JsonDictionaries.TruncateText(ex.Message)));

            // The ??= keeps earlier per-row results, such as parse or column rejections. Every
            // other row is marked NotSent.
            for (var i = 0; i < batch.Count; i++)
                results[i] ??= DeliveryResult.NotSent(Localizer.T(Strings.IntDestFileWriteFailed, JsonDictionaries.TruncateText(ex.Message)));
        }

        return results.Select(r => r)
                      .ToList();
    }

    public async ValueTask DisposeAsync()
    {
        if (_csvWriter is not null) await _csvWriter.DisposeAsync().ConfigureAwait(false);
        else if (_jsonWriter is not null) _jsonWriter.Dispose();
        else if (_stream is not null) await _stream.DisposeAsync().ConfigureAwait(false);
    }
}
