using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Data export service: SELECT only, does not write to the database.</summary>
public interface IExportService
{
    /// <summary>Reads data from the source database and writes it to the target file.</summary>
    Task<ExportResult> ExportAsync(
        ExportOperation operation,
        IProgress<ExportProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Generates the output text without writing any file.</summary>
    Task<string> GenerateAsync(
        ExportOperation operation,
        CancellationToken cancellationToken = default);
}
