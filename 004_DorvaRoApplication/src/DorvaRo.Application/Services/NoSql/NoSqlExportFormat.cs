using System.Runtime.CompilerServices;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services.NoSql;

/// <summary>The format a document collection is exported as (for `NoSqlExportService`).</summary>
public enum NoSqlExportFormat
{
    /// <summary>Newline-delimited JSON — one document per line (needs `System.Text.Json`). The default.</summary>
    Jsonl,
    /// <summary>A single JSON array of documents (needs `System.Text.Json`).</summary>
    Json,
    /// <summary>RFC-4180 CSV with a header row — one column per distinct key across the (bounded) sample.</summary>
    Csv,
}
