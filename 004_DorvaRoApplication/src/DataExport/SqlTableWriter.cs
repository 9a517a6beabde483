/*
 * Writes a SQL script generated from a table's column schema to a stream instead of row data.
 * WriteColumnsAsync builds the whole script in one call with CrudScriptBuilder, using the dialect,
 * table, key column and manifest passed to the constructor. Row writes do nothing, while flushing
 * and disposing pass through to the StreamWriter.
 */
using System.Data.Common;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DataExport;

/// <summary>
/// Export writer that writes a generated SQL script for a table instead of row data.
/// </summary>
internal sealed class SqlTableWriter : IRowWriter, IAsyncDisposable
{
    private readonly StreamWriter _writer;
    private readonly string _table;
    private readonly string _keyColumn;
    private readonly ISqlDialect _dialect;
    private readonly ExportManifest _context;

    /// <summary>
    /// False, so callers may skip supplying rows; any rows given to WriteRowAsync are discarded.
    /// </summary>
    public bool NeedsRows => false;

    public SqlTableWriter(Stream stream, string objectName, string keyColumn, ISqlDialect dialect, ExportManifest context)
    {
        // Output is UTF-8 without a byte order mark, with LF newlines.
        _writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            NewLine = "\n",
        };
        _table = objectName;
        _keyColumn = keyColumn;
        _dialect = dialect;
        _context = context;
    }

    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
    {
        var script = new CrudScriptBuilder(_dialect, _table, _keyColumn, columns, _context).GenerateScript();
        // CRLF pairs become LF, so "a\r\nb" is written as "a\nb"; a lone "\r" is kept.
        await _writer.WriteAsync(script.Replace("\r\n", "\n")).ConfigureAwait(false);
    }

    public Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken ct) => Task.CompletedTask;

    public Task FlushAsync(CancellationToken ct) => _writer.FlushAsync(ct);

    public async ValueTask DisposeAsync()
    {
        // The StreamWriter is created without leaveOpen, so disposing it also closes the stream
        // passed to the constructor.
        await _writer.DisposeAsync().ConfigureAwait(false);
    }
}
