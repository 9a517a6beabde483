using System.Diagnostics;
using System.Text;
using DorvaRo.Domain.Entities;
using DorvaRo.Application.Presets;
using DorvaRo.Application.Services.Export;
using DorvaRo.Domain;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using Resources;

namespace DorvaRo.Application.Cli;

/// <summary>Lança a execução de uma <see cref="JobDefinition"/> e devolve um <see cref="JobReport"/>.</summary>
public sealed partial class JobRunner
{
    /// <summary>Exporta, tabela a tabela, o objeto de origem de <paramref name="job"/>. Nos formatos
    /// agrupados, cada tabela é gravada numa pasta temporária e depois junta num único ficheiro de saída,
    /// que só substitui o destino quando todas as tabelas correram bem.</summary>
    private async Task<JobReport> ExecuteSourceJobAsync(
        JobDefinition job, ConnectionProfile source, DateTime start, Action<string> line,
        CancellationToken ct)
    {
        // KeyedTablesAsync resolves job.Origem.Object into (table, key column) pairs. If no pair
        // is found, the job fails before any file or folder is created.
        IDatabaseProvider provider = _factory.GetProvider(source.Type);
        List<(string, string)> tables =
            await ReplicatorRun.KeyedTablesAsync(provider, source, job.Origem.Object, line, ct, false);
        if (tables.Count == 0)
            throw new JobException(Localizer.T(LocalizedStrings.acC()));

        // Bundled mode is chosen when IsAffirmativeValue accepts job.Format. The list is then
        // replaced by ReadTableListAsync's result, so progress numbering and the success count
        // follow that list.
        bool bundled = IsAffirmativeValue(job.Format);
        if (bundled)
            tables = await ReadTableListAsync(provider, source, tables, ct);

        List<JobReport> reports = new();
        int succeeded = 0;
        long rowsProcessed = 0L;
        // A new Guid makes the work folder unique per run. It is created only in bundled mode, but
        // the finally block removes it whenever it exists.
        string workDir = Path.Combine(WorkDirs.Temp,
            LocalizedStrings.GetStringEntry4290() + Guid.NewGuid().ToString(LocalizedStrings.IC()));
        Encoding encoding = ExportTextOptions.ResolveEncoding(job.Codificacao, new UTF8Encoding(false));
        // The staging file is the full output path plus a suffix, so it lives beside the target.
        // That lets the final move replace the target with overwrite enabled.
        string? stagingFile = bundled
            ? Path.GetFullPath(job.OutputPath) + LocalizedStrings.GetStringEntry4291()
            : null;
        StreamWriter? writer = null;

        try
        {
            if (bundled)
            {
                Directory.CreateDirectory(workDir);
                Directory.CreateDirectory(Path.GetDirectoryName(stagingFile)!);
                // The writer truncates any leftover staging file. It uses job.Codificacao, falling
                // back to UTF-8 without a BOM.
                writer = new StreamWriter(stagingFile!, false, encoding);
            }

            for (int i = 0; i < tables.Count; i++)
            {
                // Cancellation is checked before each table. The exception passes through the
                // finally block, which deletes the staging file, so a cancelled bundled run leaves
                // the existing output untouched.
                ct.ThrowIfCancellationRequested();
                (string tableName, string keyColumn) = tables[i];
                // The progress line shows a 1-based position, e.g. i = 2 of 10 tables is reported
                // as 3 of 10.
                line(LocalizedStrings.hd() + (i + 1) + LocalizedStrings.Kj() + tables.Count
                     + LocalizedStrings.cO() + tableName);

                DataOrigin origin = DataOrigin.Table(tableName);
                bool tableOk = true;
                // Bundled mode runs two passes per table with fixed formats. Otherwise one pass
                // runs with the job's own format.
                string[] formats = bundled
                    ? new[] { LocalizedStrings.GetStringEntry4292(), LocalizedStrings.GetStringEntry4293() }
                    : new[] { job.Format };

                foreach (string format in formats)
                {
                    // After a failed pass, the table's remaining passes are skipped.
                    if (!tableOk)
                        break;

                    JobDefinition tableJob = job.ForTable(tableName, keyColumn);
                    if (bundled)
                    {
                        tableJob.Directory = workDir;
                        // Files are named by table index plus the format with spaces turned into
                        // underscores. The index keeps each table's files distinct, e.g. table 0
                        // yields names starting with "0".
                        tableJob.File = i + LocalizedStrings.l() + format.Replace(' ', '_')
                                        + LocalizedStrings.GetStringEntry4294();
                        tableJob.Format = format;
                    }

                    IReadOnlyList<string>? maskedColumns;
                    IReadOnlyDictionary<string, string>? rules;
                    if (format == LocalizedStrings.GetStringEntry4292())
                    {
                        maskedColumns = null;
                        rules = null;
                    }
                    else
                    {
                        (maskedColumns, rules) = await LoadObfuscationScopeAsync(tableJob, source, origin, line, ct);
                    }

                    JobReport report = await ExecuteObfuscatedJobAsync(
                        tableJob, source, origin, maskedColumns, rules, start, line, ct);
                    reports.Add(report);
                    // Rows from that unmasked format are not counted. In bundled mode only the
                    // second pass adds each table's rows, so they are not counted twice.
                    if (format != LocalizedStrings.GetStringEntry4292())
                        rowsProcessed += report.RowsProcessed;
                    // The &= makes one failed pass mark the whole table as failed.
                    tableOk &= report.Success;

                    // Only successful passes are appended. Each file is read with BOM detection
                    // and copied in 81920-char chunks, so large files are never held whole. A
                    // newline separates consecutive pieces. When not bundled, writer is null and
                    // nothing is copied.
                    if (report.Success && writer != null)
                    {
                        using (StreamReader reader = new StreamReader(report.OutputPath, encoding, true))
                        {
                            char[] buffer = new char[81920];
                            int read;
                            while ((read = await reader.ReadAsync(buffer, ct)) > 0)
                                await writer.WriteAsync(buffer.AsMemory(0, read), ct);
                        }
                        await writer.WriteLineAsync();
                    }
                }

                if (tableOk)
                    succeeded++;
            }

            if (writer != null)
            {
                // Disposing first flushes and closes the staging file so it can be moved. Setting
                // writer to null stops the finally block from disposing it again. If any table
                // failed, the move is skipped and the staging file is deleted below.
                writer.Dispose();
                writer = null;
                if (succeeded == tables.Count)
                    File.Move(stagingFile!, Path.GetFullPath(job.OutputPath), true);
            }
        }
        finally
        {
            if (writer != null)
                writer.Dispose();

            // After a successful move the staging file no longer exists. Cleanup errors are
            // swallowed so they cannot replace the job's own result or exception.
            if (stagingFile != null && File.Exists(stagingFile))
            {
                try { File.Delete(stagingFile); }
                catch (Exception) { }
            }

            if (Directory.Exists(workDir))
            {
                try { Directory.Delete(workDir, true); }
                catch (Exception) { }
            }
        }

        // The summary receives succeeded, failed and a constant 0 as its third value.
        int failed = tables.Count - succeeded;
        string summary = Localizer.T(LocalizedStrings.GetStringEntry4295(), succeeded, failed, 0);
        line(summary);
        if (bundled)
            line(Localizer.T(LocalizedStrings.aPG(), LocalizedStrings.GetStringEntry4296(), job.OutputPath));

        // Success requires every table to succeed. Error lists failed passes one per line as
        // "object: error or summary". OutputPath is the bundled file, or else the output path's
        // directory. The size metric is the bundled file's length with integer division by 1024
        // (5000 bytes gives 4); otherwise it is the sum of each pass's KB metric.
        return new JobReport
        {
            Type = JobType.Export, Name = job.Nome,
            Source = job.Origem.DbName, ObjectName = job.Origem.Object,
            Success = failed == 0, StartUtc = start, EndUtc = DateTime.UtcNow,
            RowsProcessed = rowsProcessed, Summary = summary,
            Error = failed == 0
                ? null
                : string.Join(Environment.NewLine, reports.Where(ReportFailed).Select(ReportLine)),
            OutputPath = bundled
                ? Path.GetFullPath(job.OutputPath)
                : Path.GetDirectoryName(Path.GetFullPath(job.OutputPath)),
            Metrics = new Dictionary<string, long>
            {
                [Localizer.T(LocalizedStrings.GetStringEntry4288())] = succeeded,
                [Localizer.T(LocalizedStrings.GetStringEntry4297())] = failed,
                [Localizer.T(LocalizedStrings.aPA())] = bundled && File.Exists(job.OutputPath)
                    ? new FileInfo(job.OutputPath).Length / 1024L
                    : reports.Sum(ReportMetric),
            },
        };
    }

    /// <summary>Roda um layout de Geração de Dados como um <see cref="JobReport"/>: carrega o layout
    /// indicado pelo job, valida-o e grava as linhas geradas numa tabela de destino ou num ficheiro.</summary>
    private async Task<JobReport> RunDataGen(JobDefinition job, DateTime start, Action<string> line,
        CancellationToken ct)
    {
        // Without a data generator no layout can run, so the job fails up front.
        if (_dataGen is null)
            throw new JobException(Localizer.T(LocalizedStrings.GetStringEntry4298()));

        string genPath = job.ResolveDatagenPath();

        DataGenLayout layout;
        try { layout = DataGenLayoutRun.Load(genPath); }
        // Layout ilegível, inacessível ou inválido: falha só este job, como as outras falhas de execução.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            throw new JobException(Localizer.T(LocalizedStrings.GetStringEntry4299(), genPath, ex.Message));
        }
        line(Localizer.T(LocalizedStrings.aPc(), genPath));

        // A layout with no columns is rejected before validation.
        if (layout.Columns.Count == 0)
            throw new JobException(Localizer.T(LocalizedStrings.GetStringEntry4300()));

        DataGenRequest request = DataGenLayoutRun.Request(layout);
        // Only blocking warnings are kept. Each is logged with its column before a single
        // exception, so every blocking problem is reported together.
        List<GenWarning> warnings = _dataGen.Validate(request)
            .Where(WarningBlocking).ToList();
        foreach (GenWarning w in warnings) line(LocalizedStrings.GetStringEntry4301() + w.ColumnName + LocalizedStrings.gl() + w.Message);
        if (warnings.Count > 0)
            throw new JobException(Localizer.T(LocalizedStrings.GetStringEntry4302()));

        List<ConnectionProfile> profiles = await _profiles.GetAllAsync(ct);

        // Destino: uma conexão-de-saída (módulo-Tabelas) ou um ficheiro (módulo-Ficheiro), nunca os dois.
        ConnectionProfile? target = null;
        string? filePath = null;
        string targetLabel;

        // Table mode needs both a connection and a table name. The profile is looked up by
        // environment and connection name, and a missing profile throws.
        if (layout.ToTable)
        {
            if (string.IsNullOrWhiteSpace(layout.TargetConnection) || string.IsNullOrWhiteSpace(layout.TargetTable))
                throw new JobException(Localizer.T(LocalizedStrings.GetStringEntry4303()));

            target = FindProfileOrThrow(profiles, layout.TargetEnvironment, layout.TargetConnection,
                Localizer.T(LocalizedStrings.aDm()));
            targetLabel = layout.TargetTable.Trim();

            line(Localizer.T(LocalizedStrings.aDm()) + LocalizedStrings.gl() + target.Name
                 + LocalizedStrings.cn() + DatabaseTypeInfo.DisplayName(target.Type)
                 + LocalizedStrings.aPF() + targetLabel);

            // Identity columns the generator will write are only logged and do not stop the job.
            IReadOnlyList<string>? idCols = _dataGen.WritesIdentityColumns(request);
            if (idCols is { Count: > 0 })
                line(LocalizedStrings.GetStringEntry4304() + string.Join(LocalizedStrings.j(), idCols));
        }
        else
        {
            // File mode needs a non-blank FilePath. For example, layout C:\jobs\gen.json with
            // FilePath out\rows.csv resolves to C:\jobs\out\rows.csv.
            if (string.IsNullOrWhiteSpace(layout.FilePath))
                throw new JobException(Localizer.T(LocalizedStrings.GetStringEntry4305()));
            // O caminho grava como o campo está — absoluto mantém-se, relativo resolve contra a pasta
            // do ficheiro do layout
            filePath = Path.IsPathRooted(layout.FilePath)
                ? layout.FilePath
                : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(genPath)!, layout.FilePath));
            targetLabel = filePath;
        }

        // Conexão de origem do modelo vivo: só com o modelo em branco — um modelo explícito manda
        // e dispensa a conexão de origem.
        ConnectionProfile? source = string.IsNullOrWhiteSpace(layout.ModelText) && !string.IsNullOrWhiteSpace(layout.SourceConnection)
            ? FindProfileOrThrow(profiles, layout.SourceEnvironment, layout.SourceConnection,
                Localizer.T(LocalizedStrings.aDl()))
            : null;

        // The announcement text differs by destination kind; both show the requested row count and
        // the target label.
        line(layout.ToTable
            ? Localizer.T(LocalizedStrings.GetStringEntry4307(), request.RowCount.ToString(LocalizedStrings.v()), targetLabel)
            : Localizer.T(LocalizedStrings.GetStringEntry4306(), request.RowCount.ToString(LocalizedStrings.v()), targetLabel));

        // The stopwatch times only the write itself. Progress is passed as null, so no per-row
        // progress is reported.
        Stopwatch sw = Stopwatch.StartNew();
        long rowsWritten = await DataGenLayoutRun.WriteAsync(_dataGen, layout, request, target, filePath, source, progress: null, ct);
        sw.Stop();

        string summary = Localizer.T(LocalizedStrings.GetStringEntry4308(), rowsWritten.ToString(LocalizedStrings.v()),
            sw.Elapsed.TotalSeconds.ToString(LocalizedStrings.BS()));
        line(Localizer.T(LocalizedStrings.adm()) + LocalizedStrings.md() + summary);

        // Success is always true here, because every failure above throws instead of returning.
        // Target is the profile name in table mode or the file path otherwise. OutputPath stays
        // null in table mode.
        return new JobReport
        {
            Type = JobType.Generate, Name = job.Nome,
            Source = Path.GetFileName(genPath), Target = target?.Name ?? filePath,
            ObjectName = targetLabel, Success = true, StartUtc = start, EndUtc = DateTime.UtcNow,
            RowsProcessed = rowsWritten, Summary = summary, OutputPath = filePath,
            Metrics = new Dictionary<string, long> { [Localizer.T(LocalizedStrings.GetStringEntry4309())] = rowsWritten },
        };
    }

    /// <summary>
    /// Used to pick the failed per-table reports that make up the export's Error text.
    /// </summary>
    private static bool ReportFailed(JobReport report) => !report.Success;

    /// <summary>
    /// Falls back to the summary when a report carries no error message.
    /// </summary>
    private static string ReportLine(JobReport report) => report.ObjectName + ": " + (report.Error ?? report.Summary);

    /// <summary>The size in KB of the file one table's export wrote.</summary>
    private static long ReportMetric(JobReport report)
        => report.Metrics.TryGetValue(Localizer.T(Str.Job_FileSizeKb), out var kb) ? kb : 0L;

    /// <summary>
    /// Keeps only warnings marked Blocking; other warnings do not stop the job and are not logged.
    /// </summary>
    private static bool WarningBlocking(GenWarning warning) => warning.Blocking;
}
