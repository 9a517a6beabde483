/*
 * Runs an export from a stored source profile to a file and records how it went. ExportAsync first
 * asks the optional licence gate whether the run may proceed. It then checks the source and loads
 * its schema through ValidateAndLoadSchemaAsync and narrows the columns with SelectColumns. After
 * that it reads rows page by page, using the key column as a cursor, and masks the configured
 * columns. The rows go either into a fresh SQLite file through a second provider, or through the
 * format-specific writer built by CreateWriter. Progress reports, a telemetry span and a
 * sync-history entry follow each run, and a cancelled or failed run deletes any output it created.
 * GenerateAsync reuses the schema load and writer selection but writes only the column list into
 * memory and returns it as text.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using ApiCompatibility;
using DataExport;
using DorvaRo.Application.Services.Export;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Domain.Observability;
using DorvaRo.Localization;
using Export;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorvaRo.Application.Services;

/// <summary>
/// Holds only injected collaborators; every counter, cursor and flag used by an export lives in
/// locals of ExportAsync, so each call starts from a clean state.
/// </summary>
public sealed class ExportService : IExportService
{
    /// <summary>
    /// Resolves profile ids to connection profiles; read for the quota exemption check, for the
    /// connecting message and again in ValidateAndLoadSchemaAsync.
    /// </summary>
    private readonly IProfileRepository _repo;
    /// <summary>
    /// Maps a database type to its provider; used for the source and, for SQLite-file exports, for
    /// the target as well.
    /// </summary>
    private readonly IProviderFactory _factory;
    private readonly ILogger<ExportService> _log;

    /// <summary>
    /// The sync history — the durable record of every run. Optional: a bare construction
    /// keeps the service fully functional without it, just unrecorded.
    /// </summary>
    private readonly ISyncHistory? _history;

    /// <summary>
    /// The usage-quota gate. Optional so code that builds an <see cref="ExportService"/> directly
    /// keeps the no-limit behaviour; when wired, every export is checked against the plan's
    /// quota before any work happens.
    /// </summary>
    private readonly ILicenseGate? _license;

    /// <summary>
    /// Create an export service, falling back to a null logger and no history sink so a bare
    /// construction keeps working.
    /// </summary>
    public ExportService(IProfileRepository repo, IProviderFactory factory, ILogger<ExportService>? logger = null, ISyncHistory? history = null, ILicenseGate? license = null)
    {
        _repo = repo;
        _factory = factory;
        // The fallback means _log is never null, so the rest of the class logs without null
        // checks.
        _log = logger ?? NullLogger<ExportService>.Instance;
        _history = history;
        _license = license;
    }

    /// <summary>
    /// Runs one export: reads the source page by page in key order, writes it in the chosen
    /// format, reports progress and records the run in the sync history.
    /// </summary>
    public async Task<ExportResult> ExportAsync(
        ExportOperation operation,
        IProgress<ExportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Taken before the quota check so even a refused run carries a start time; the refused
        // result reuses it as its end time, giving a zero duration.
        var started = DateTime.UtcNow;

        // The plan's quota comes first — before the file is created.
        var sourceProfile = _license is null ? null : await _repo.GetByIdAsync(operation.SourceProfileId, cancellationToken);
        // With no licence gate, sourceProfile is null, so exempt is false and neither GetProvider
        // nor the exemption check runs; a profile id that does not resolve also leaves exempt
        // false.
        var exempt = sourceProfile is not null && await DemoFiles.ExportExemptAsync(operation, sourceProfile,
            _factory.GetProvider(sourceProfile.Type), cancellationToken);

        // A non-null refusal text stops the run before any file, progress report, telemetry span
        // or history entry exists, so nothing needs cleaning up.
        if (ExportRules.Refusal(_license, operation, exempt) is { } refusal)
        {
            var blocked = new ExportResult
            {
                Success = false,
                DestinationPath = operation.DestinationPath,
                StartTime = started,
                EndTime = started,
                Message = refusal,
            };

            return blocked;
        }

        // Started after the quota check, so rates and durations cover only the actual export work.
        var sw = Stopwatch.StartNew();
        long totalRows = 0;
        long writtenRows = 0;
        // Guards cleanup: the catch blocks delete the destination only when this run has already
        // opened or replaced it, so a run that fails during validation leaves an existing file
        // alone.
        var outputCreated = false;

        // Placeholder so the history entry has a source name even when failure comes before the
        // schema load sets the real one.
        var srcName = "source database";

        // Snapshots the current counters and stopwatch on every call; the zero-elapsed guard
        // avoids a division by zero, and 5,000 rows after 2.5 s reports 2,000 rows per second.
        void Report(ExportPhase phase, string message, bool isError = false)
        {
            if (progress is null) return;

            progress.Report(new ExportProgress
            {
                Phase = phase,
                Message = message,
                IsError = isError,
                Total = totalRows,
                Written = writtenRows,
                RowsPerSecond = sw.Elapsed.TotalSeconds > 0 ? writtenRows / sw.Elapsed.TotalSeconds : 0,
            });
        }

        // Opened before the try so both catch blocks can mark it cancelled or failed; the using
        // disposes it when the method returns.
        using var span = DorvaRoTelemetry.Start(DorvaRoTelemetry.OperationExport)
            .To(DatabaseType.Sqlite)
            .Mode(operation.Format.ToString())
            .BatchSize(operation.PageSize);

        try
        {
            // Inside the try, so an invalid operation ends as a failed result with a history entry
            // rather than an exception to the caller.
            operation.Validate();
            _log.LogInformation("Export: {Source} -> {Destination} (format {Format})", operation.SourceOrigin, operation.DestinationPath, operation.Format);

            // Only feeds the connecting message, falling back to a generic name on null; the
            // lookup that throws on a missing profile happens in ValidateAndLoadSchemaAsync.
            var source = await _repo.GetByIdAsync(operation.SourceProfileId, cancellationToken);
            Report(ExportPhase.Connecting, Localizer.T("Export.Phase.ConnectingToSource", source?.Name ?? "source database"));

            // Missing profile, unreachable source, empty column list or missing key column all
            // throw here and become a failed result through the general catch.
            var (src, srcProvider, allCols) = await ValidateAndLoadSchemaAsync(operation, cancellationToken);
            var cols = SelectColumns(allCols, operation.Columns);
            // From here on the history entry names the real profile instead of the placeholder.
            srcName = src.Name;
            span.From(src.Type).Names(src.Name, null, objectName: operation.EffectiveObjectName);

            Report(ExportPhase.PreparingSchema, Localizer.T("Export.Phase.CountingRows"));

            // The list of column names passed to FetchPageAsync and, for SQLite files, to
            // BulkInsertAsync.
            var columnMap = cols.Select(c => c.ColumnName).ToList();

            // Paging needs the key value in every fetched row to advance the cursor, so a key left
            // out of the chosen columns is still fetched; text formats keep their column list
            // unchanged, while the SQLite table also gains the key column so the created table and
            // inserted columns match.
            if (!columnMap.Contains(operation.KeyColumn, StringComparer.OrdinalIgnoreCase))
            {
                // First cannot fail here because ValidateAndLoadSchemaAsync already confirmed the
                // key exists, case-insensitively; taking keyCol.ColumnName uses the source's
                // spelling.
                var keyCol = allCols.First(c => c.ColumnName.Equals(operation.KeyColumn, StringComparison.OrdinalIgnoreCase));

                columnMap.Add(keyCol.ColumnName);

                if (operation.Format == ExportFormat.SqliteDatabase)
                {
                    var extended = new List<ColumnSchema>(1 + cols.Count);
                    extended.AddRange(cols);
                    extended.Add(keyCol);
                    cols = extended;
                }
            }

            // GetFullPath resolves a relative destination against the working directory before its
            // folder is created, so the file can be opened afterwards.
            var destDir = Path.GetDirectoryName(Path.GetFullPath(operation.DestinationPath));

            if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

            // SQLiteDb is a separate export class: it builds a real .db via a second provider,
            // rather than rendering rows into one text stream.
            if (operation.Format == ExportFormat.SqliteDatabase)
            {
                // Set before the delete: from this point any failure removes whatever is at the
                // destination path.
                outputCreated = true;

                if (File.Exists(operation.DestinationPath)) File.Delete(operation.DestinationPath);

                // Points the SQLite provider at the destination file as its database.
                var target = CreateExportTargetProfile(operation.DestinationPath);
                var targetProvider = _factory.GetProvider(DatabaseType.Sqlite);

                var fileTable = Presets.CloneTableRun.ShortName(operation.EffectiveObjectName);
                await targetProvider.CreateTableAsync(target, fileTable, cols, operation.KeyColumn, cancellationToken);
                Report(ExportPhase.Counting, Localizer.T("Export.Phase.CountingRows"));
                // The count only supplies the progress total; the loop stops on page results, not
                // on this number.
                totalRows = await srcProvider.CountAsync(src, operation.SourceOrigin, operation.EffectiveWhere, cancellationToken);
                Report(ExportPhase.Counting, Localizer.T("Export.Phase.RowsTotal", totalRows.ToString("N0")));

                var obfuscateColumns = new HashSet<string>(operation.ObfuscateColumns ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

                // The key is never masked because lastKey is read from the page after masking; a
                // masked key would move the cursor to a wrong position.
                obfuscateColumns.Remove(operation.KeyColumn);

                // Copies the rules into a case-insensitive dictionary; null or empty rules pass
                // null to the masker.
                var obfuscateRules = operation.ObfuscateRules is { Count: > 0 } rules
                    ? rules.ToDictionary(r => r.Key, r => r.Value, StringComparer.OrdinalIgnoreCase)
                    : null;

                // Null asks for the first page; afterwards it holds the last key seen, and each
                // fetch returns rows after it in key order.
                object? lastKey = null;

                while (true)
                {
                    // Checked once per page; the resulting OperationCanceledException is handled
                    // by the cancelled catch.
                    cancellationToken.ThrowIfCancellationRequested();

                    var page = await srcProvider.FetchPageAsync(
                        src, operation.SourceOrigin, operation.KeyColumn, lastKey,
                        operation.PageSize, operation.EffectiveWhere, columnMap, cancellationToken);

                    // An empty page ends the run; with zero matching rows the table still exists
                    // and writtenRows stays 0.
                    if (page.Count == 0) break;

                    foreach (var row in page)
                        ObfuscationMask.ApplyToRow(row, obfuscateColumns, obfuscateRules, operation.KeyColumn);

                    // Counts what BulkInsertAsync reports as inserted; the identity flag is true
                    // when any written column is an identity column.
                    writtenRows += await targetProvider.BulkInsertAsync(target, fileTable, columnMap, page,
                        cols.Any(c => c.IsIdentity), false, null, cancellationToken);
                    span.Progress(writtenRows);

                    var last = page[^1];

                    // Because pages come back in key order, the last row holds the highest key so
                    // far and becomes the next cursor.
                    lastKey = last.TryGetValue(operation.KeyColumn, out var lv) ? lv : null;

                    Report(ExportPhase.Writing, Localizer.T("Export.Phase.ExportingRows", writtenRows.ToString("N0"), totalRows.ToString("N0")));

                    // A short page means the source is exhausted: with PageSize 1,000 and 2,350
                    // rows the pages hold 1,000, 1,000 and 350 and no fourth query is made. A
                    // missing key also stops the loop, since a null cursor would restart from the
                    // first page.
                    if (page.Count < operation.PageSize || lastKey is null) break;
                }
            }

            else
            {
                // FileMode.Create replaces an existing file; FileShare.None blocks other writers;
                // 64 KiB buffer with asynchronous I/O.
                using var fs = new FileStream(operation.DestinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);

                await using var writer = CreateWriter(operation, fs, srcProvider.GetDialect(), ExportManifest.Create(src, operation));
                // Set once both the stream and the writer exist.
                outputCreated = true;
                // Columns are always written first, including by formats that never receive rows.
                await writer.WriteColumnsAsync(cols, cancellationToken);

                // Formats that need no rows skip counting and fetching entirely, leaving
                // writtenRows at 0.
                if (writer.NeedsRows)
                {
                    Report(ExportPhase.Counting, Localizer.T("Export.Phase.CountingRows"));
                    totalRows = await srcProvider.CountAsync(src, operation.SourceOrigin, operation.EffectiveWhere, cancellationToken);

                    Report(ExportPhase.Counting, Localizer.T("Export.Phase.RowsTotal", totalRows.ToString("N0")));

                    var obfuscateColumns = new HashSet<string>(operation.ObfuscateColumns ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

                    obfuscateColumns.Remove(operation.KeyColumn);

                    var obfuscateRules = operation.ObfuscateRules is { Count: > 0 } rules
                        ? rules.ToDictionary(r => r.Key, r => r.Value, StringComparer.OrdinalIgnoreCase)
                        : null;

                    object? lastKey = null;

                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var page = await srcProvider.FetchPageAsync(src, operation.SourceOrigin, operation.KeyColumn, lastKey, operation.PageSize, operation.EffectiveWhere, columnMap, cancellationToken);

                        if (page.Count == 0) break;

                        foreach (var row in page)
                        {
                            // Masking happens on each row just before it reaches the writer.
                            ObfuscationMask.ApplyToRow(row, obfuscateColumns, obfuscateRules, operation.KeyColumn);

                            await writer.WriteRowAsync(row, cancellationToken);

                            // Counts rows handed to the writer, one at a time.
                            writtenRows++;
                        }

                        span.Progress(writtenRows);

                        Report(ExportPhase.Writing, Localizer.T("Export.Phase.ExportingRows", writtenRows.ToString("N0"), totalRows.ToString("N0")));

                        var last = page[^1];

                        lastKey = last.TryGetValue(operation.KeyColumn, out var lv) ? lv : null;

                        // Same stop rule as the SQLite loop; an exact multiple of PageSize ends on
                        // the empty page check instead.
                        if (page.Count < operation.PageSize || lastKey is null) break;
                    }
                }

                // The stream and writer are disposed when this block ends, so the file is closed
                // before its size is read below.
                await writer.FlushAsync(cancellationToken);
            }

            sw.Stop();
            // Read from the file on disk, so it works for both the SQLite and the stream branches.
            var fileSize = new FileInfo(operation.DestinationPath).Length;
            // Sizes are shown in KB, e.g. 153,600 bytes appear as 150.
            var msg = Localizer.T("Export.Phase.Completed", writtenRows.ToString("N0"), (fileSize / 1024.0).ToString("N0"), sw.Elapsed.TotalSeconds.ToString("N2"));

            _log.LogInformation("Export completed: {Rows} rows, {SizeKb} KB in {Seconds:N1}s", writtenRows, fileSize / 1024, sw.Elapsed.TotalSeconds);

            Report(ExportPhase.Completed, msg);

            var result = new ExportResult
            {
                Success = true,
                RowsWritten = writtenRows,
                DestinationPath = operation.DestinationPath,
                FileSizeBytes = fileSize,
                StartTime = started,
                EndTime = DateTime.UtcNow,
                Message = msg
            };

            span.Succeeded(writtenRows);

            // Recorded after the span is closed as a success; RecordAsync swallows its own errors,
            // so the success result still returns.
            await RecordAsync(operation, srcName, result, sw.Elapsed.TotalSeconds);

            return result;
        }
        catch (OperationCanceledException)
        {
            // Removes the partial output only when outputCreated is set; RowsWritten below still
            // reports rows written before the deletion.
            CleanupCancelledExport(operation.DestinationPath, outputCreated);

            _log.LogWarning("Export cancelled after {Rows} rows.", writtenRows);

            span.WasCancelled(writtenRows);

            Report(ExportPhase.Cancelled, Localizer.T("Export.Phase.Cancelled"));

            var cancelledResult = new ExportResult
            {
                Success = false,
                RowsWritten = writtenRows,
                DestinationPath = operation.DestinationPath,
                StartTime = started,
                EndTime = DateTime.UtcNow,
                Message = Localizer.T("Export.Phase.Cancelled")
            };

            // The cancelled flag marks this entry apart from ordinary failures, which share
            // Success false.
            await RecordAsync(operation, srcName, cancelledResult, sw.Elapsed.TotalSeconds, cancelled: true);

            return cancelledResult;
        }
        catch (Exception ex)
        {
            // No exception escapes ExportAsync; failures reach callers only through Success false,
            // the message and the Exception property.
            CleanupCancelledExport(operation.DestinationPath, outputCreated);

            _log.LogError(ex, "Export failed for '{Source}'.", operation.SourceOrigin);

            span.Failed(writtenRows, ex);

            Report(ExportPhase.Error, Localizer.T("Export.Phase.Failed", ex.Message), true);

            var failedResult = new ExportResult
            {
                Success = false,
                RowsWritten = writtenRows,
                DestinationPath = operation.DestinationPath,
                Exception = ex,
                StartTime = started,
                EndTime = DateTime.UtcNow,
                Message = ex.Message
            };

            await RecordAsync(operation, srcName, failedResult, sw.Elapsed.TotalSeconds);

            return failedResult;
        }
    }

    /// <summary>
    /// Writes the run to the durable sync history, tolerating its failure: a broken
    /// history file must cost the user a log line, never a completed export.
    /// </summary>
    private async Task RecordAsync(
        ExportOperation operation,
        string srcName,
        ExportResult result,
        double seconds,
        bool cancelled = false)
    {
        // Without a history sink the run goes unrecorded and nothing else changes.
        if (_history is null) return;

        try
        {
            // CancellationToken.None lets a cancelled export still be written to the history.
            await _history.AppendAsync(new SyncRunRecord
            {
                // A CLI invocation was never an interactive export — the kind says who asked.
                Kind = operation.FromCli ? RunKind.CliJob : RunKind.Export,
                TimestampUtc = result.StartTime,
                SourceProfile = srcName,
                SourceTable = operation.SourceKind == SourceKind.Query ? "(custom query)" : operation.EffectiveObjectName ?? operation.SourceTableName,
                Success = result.Success,
                Cancelled = cancelled,
                TotalRecords = result.RowsWritten,
                DurationSeconds = seconds,
                Message = result.Message,
                OutputPath = operation.DestinationPath,
                Metrics = $"{operation.Format}, {result.FileSizeBytes / 1024.0:N0} KB",
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only a warning: the export result already decided is returned unchanged.
            _log.LogWarning(ex, "Could not record the export run in the sync history.");
        }
    }

    /// <summary>
    /// Renders a schema-only format into memory — same validation, connection check and
    /// schema resolution as an export, but no rows are read — and returns the text.
    /// </summary>
    public async Task<string> GenerateAsync(
        ExportOperation operation,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the schema-format check, so an invalid operation reports its
        // validation error first.
        operation.Validate();

        // Formats that write rows are refused here; they need ExportAsync and a destination file.
        if (!operation.IsSchemaOnly)
            throw new InvalidOperationException(Localizer.T("Export.RequiresSchemaFormat"));

        var (src, provider, allCols) = await ValidateAndLoadSchemaAsync(operation, cancellationToken);
        var cols = SelectColumns(allCols, operation.Columns);

        // The writer is disposed by the inner using block before ToArray, so all its buffered
        // output has reached the stream.
        using var ms = new MemoryStream();

        await using (var writer = CreateWriter(operation, ms, provider.GetDialect(), ExportManifest.Create(src, operation)))
        {
            await writer.WriteColumnsAsync(cols, cancellationToken);
            await writer.FlushAsync(cancellationToken);
        }

        // A writer may open with a byte-order mark; the returned text drops it.
        return new UTF8Encoding(false).GetString(ms.ToArray()).TrimStart('\uFEFF');
    }

    /// <summary>
    /// Narrows the source columns to the chosen ones, in the chosen order and without
    /// duplicates; no choice means every column.
    /// </summary>
    public static List<ColumnSchema> SelectColumns(List<ColumnSchema> all, IReadOnlyList<string>? chosen)
    {
        // No selection returns the same list instance, not a copy, and keeps the source order.
        if (chosen is null || chosen.Count <= 0) return all;

        // If the source reports two column names differing only by case, ToDictionary throws an
        // ArgumentException.
        var byName = all.ToDictionary(c => c.ColumnName, StringComparer.OrdinalIgnoreCase);
        // Every unknown name is gathered so the error lists all of them, e.g. chosen Id and Nmae
        // reports Nmae.
        var unknown = chosen.Where(name => !byName.ContainsKey(name)).ToList();

        if (unknown.Count > 0)
            throw new InvalidOperationException(Localizer.T("Export.UnknownColumns", string.Join(", ", unknown)));

        // Distinct keeps the first occurrence in the chosen order: b, A, a gives columns B and A,
        // with the source's spelling.
        return chosen.Distinct(StringComparer.OrdinalIgnoreCase).Select(name => byName[name]).ToList();
    }

    /// <summary>
    /// Checks preconditions, connects to the source, and pulls its columns — the steps
    /// every export and every preview runs identically before rendering a single row.
    /// </summary>
    /// <returns>
    /// The source profile with its <see cref="ConnectionProfile.Type"/> resolved, the
    /// provider that handles it, and that provider's columns for the source table/view.
    /// </returns>
    private async Task<(ConnectionProfile Source, IDatabaseProvider Provider, List<ColumnSchema> Columns)> ValidateAndLoadSchemaAsync(
        ExportOperation operation,
        CancellationToken ct)
    {
        // A missing profile is an error here, unlike the lookup used for the connecting message.
        var source = await _repo.GetByIdAsync(operation.SourceProfileId, ct)
            ?? throw new InvalidOperationException(Localizer.T("Export.SourceNotFound"));

        var provider = _factory.GetProvider(source.Type);
        // Testing the connection first turns an unreachable source into a message carrying the
        // provider's error text.
        var test = await provider.TestConnectionAsync(source, ct);

        if (!test.Success)
            throw new InvalidOperationException(Localizer.T("Export.CannotReachSource", source.Name, test.Error));

        var allCols = await provider.GetColumnsAsync(source, operation.SourceOrigin, ct);

        // An empty column list is taken to mean the table or view does not exist.
        if (allCols.Count == 0)
            throw new InvalidOperationException(Localizer.T("Export.SourceNotFoundInDatabase", operation.SourceTableName));

        // ExportAsync relies on this check when it appends the key column without a null test.
        if (!allCols.Any(c => c.ColumnName.Equals(operation.KeyColumn, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(Localizer.T("Export.KeyNotFound", operation.KeyColumn));

        // Runs before any output exists, so an error it raises leaves nothing to clean up.
        await KeysetNullGuard.EnsureNoNullKeysAsync(
            provider, source, operation.SourceOrigin, operation.EffectiveWhere,
            allCols, [operation.KeyColumn], ct);

        return (source, provider, allCols);
    }

    /// <summary>
    /// Picks the writer for the chosen format. SqliteDatabase has no arm because ExportAsync
    /// handles it on its own path, and any other unmapped format throws NotSupportedException.
    /// </summary>
    private static IRowWriter CreateWriter(ExportOperation op, Stream stream, ISqlDialect dialect, ExportManifest quoter)
    {
        var obj = op.EffectiveObjectName;

        // Encoding and SQL terminator are Create-time, text-format-only knobs;
        // a blank encoding name passes null.
        var encoding = string.IsNullOrWhiteSpace(op.EncodingName) ? null : ExportTextOptions.ResolveEncoding(op.EncodingName, new UTF8Encoding(false));
        // Resolved for every format but passed only to the SqlRowWriter arms.
        var terminator = ExportTextOptions.ResolveSqlTerminator(op.SqlTerminator);

        // The CsvIdList arm writes only the key column, with formula neutralising off regardless
        // of the operation setting.
        return op.Format switch
        {
            ExportFormat.SqlMerge => new TableScriptWriter(stream, ScriptKind.Merge, dialect, obj, op.KeyColumn, quoter),
            ExportFormat.SqlDdl => new TableScriptWriter(stream, ScriptKind.Ddl, dialect, obj, op.KeyColumn, quoter),
            ExportFormat.CSharpRepository => new global::DataExport.SqlScriptWriter(stream, dialect, obj, op.KeyColumn, quoter),
            ExportFormat.CSharpMinimalApi => new ScriptWriter(stream, dialect, obj, op.KeyColumn, quoter),
            ExportFormat.PhpRepository => new ScriptWriter3(stream, TemplateKind.Php, obj, op.KeyColumn, dialect, quoter),
            ExportFormat.NodeRepository => new ScriptWriter3(stream, TemplateKind.Node, obj, op.KeyColumn, dialect, quoter),
            ExportFormat.HtmlCrud => new ScriptWriter3(stream, TemplateKind.Html, obj, op.KeyColumn, dialect, quoter),
            ExportFormat.HtmlForm => new ScriptWriter3(stream, TemplateKind.HtmlForm, obj, op.KeyColumn, dialect, quoter),
            ExportFormat.Csv => new CsvWriter(stream, ExportTextOptions.ResolveDelimiter(op.CsvDelimiter), null, op.NeutralizeFormulas, encoding, true),
            ExportFormat.Json => new JsonRowWriter(stream, op.JsonCompact),
            ExportFormat.Xml => new global::Export.XmlRowWriter(stream, obj),
            ExportFormat.Markdown => new CsvRowWriter(stream, obj, encoding),
            ExportFormat.Html => new HtmlTableWriter(stream, obj, encoding),
            ExportFormat.PhpArray => new ScriptWriter2(stream, SourceLanguage.Php, obj),
            ExportFormat.CSharpArray => new ScriptWriter2(stream, SourceLanguage.CSharp, obj),
            ExportFormat.NodeArray => new ScriptWriter2(stream, SourceLanguage.NodeJs, obj),
            ExportFormat.JavaArray => new ScriptWriter2(stream, SourceLanguage.Java, obj),
            ExportFormat.DbUnitXml => new global::DataExport.XmlRowWriter(stream, obj),
            ExportFormat.Excel => new XlsxExportWriter(stream, obj),
            ExportFormat.SqlInsert => new SqlRowWriter(stream, WriteMode.Insert, obj, op.KeyColumn, dialect, terminator, encoding),
            ExportFormat.SqlBulkInsert => new SqlRowWriter(stream, WriteMode.BulkInsert, obj, op.KeyColumn, dialect, terminator, encoding),
            ExportFormat.SqlUpdate => new SqlRowWriter(stream, WriteMode.Update, obj, op.KeyColumn, dialect, terminator, encoding),
            ExportFormat.SqlInIdList => new SqlRowWriter(stream, WriteMode.InIdList, obj, op.KeyColumn, dialect, terminator, encoding),
            ExportFormat.CsvIdList => new CsvWriter(stream, ExportTextOptions.ResolveDelimiter(op.CsvDelimiter), [op.KeyColumn], false, encoding, true),
            ExportFormat.CSharpDto => new RecordWriter(stream, MappingKind.Dto, obj, op.KeyColumn, quoter),
            ExportFormat.CSharpModel => new RecordWriter(stream, MappingKind.Model, obj, op.KeyColumn, quoter),
            ExportFormat.RustModel => new global::Export.SqlScriptWriter(stream, obj, op.KeyColumn, dialect, quoter),
            ExportFormat.GoModel => new SqlTableWriter(stream, obj, op.KeyColumn, dialect, quoter),
            ExportFormat.IrisClass => new SqlScriptWriter2(stream, obj, op.KeyColumn, quoter),
            ExportFormat.CSharpMapper => new RecordWriter(stream, MappingKind.Mapper, obj, op.KeyColumn, quoter),
            ExportFormat.CSharpUtil => new TableDocWriter(stream, obj, op.KeyColumn, quoter),
            _ => throw new NotSupportedException(Localizer.T("Export.Unexpected.UnsupportedFormat", op.Format)),
        };
    }

    private static ConnectionProfile CreateExportTargetProfile(string path)
    {
        // The file name without extension names the profile, e.g. orders.db gives orders; an empty
        // result falls back to export.
        var name = Path.GetFileNameWithoutExtension(path);

        // The full destination path goes in as the database name; host, port and credentials stay
        // empty.
        return ConnectionProfile.Create(
            name: name is { Length: > 0 } ? name : "export",
            type: DatabaseType.Sqlite,
            host: string.Empty,
            port: 0,
            databaseName: path,
            username: null,
            password: null,
            environment: "Export");
    }

    /// <summary>
    /// Removes a partly written output file after a cancelled or failed run, best effort.
    /// </summary>
    private static void CleanupCancelledExport(string path, bool outputCreated)
    {
        // A run that never created output leaves any existing file at the path untouched.
        if (!outputCreated) return;

        try
        {
            // Errors are swallowed so cleanup never replaces the cancellation or failure being
            // reported.
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // A file that cannot be removed is left behind.
        }
    }
}
