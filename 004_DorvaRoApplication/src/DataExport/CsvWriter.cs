/*
 * Writes rows as delimited text to a stream. WriteColumnsAsync fixes the column order and can
 * write a header, then each WriteRowAsync writes one line with the row's values looked up by
 * column name in that order. Lines end with "\n", and the default encoding is UTF-8 with a byte
 * order mark.
 */
using System.Data.Common;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;

namespace DataExport;

internal sealed class CsvWriter : IRowWriter, IAsyncDisposable
{
    private readonly StreamWriter _writer;
    private readonly char _delimiter;
    private readonly IReadOnlyList<string>? _onlyColumns;
    private readonly bool _neutralizeFormulas;
    private readonly bool _writeHeader;
    private string[] _columns = [];

    public CsvWriter(
        Stream stream,
        char delimiter = ',',
        IReadOnlyList<string>? onlyColumns = null,
        bool neutralizeFormulas = false,
        Encoding? encoding = null,
        bool writeHeader = true)
    {
        _writeHeader = writeHeader;
        _neutralizeFormulas = neutralizeFormulas;
        _writer = new StreamWriter(stream, encoding ?? new UTF8Encoding(encoderShouldEmitUTF8Identifier: true))
        {
            NewLine = "\n"
        };
        _delimiter = delimiter;
        _onlyColumns = onlyColumns;
    }

    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken cancellationToken)
    {
        // A given column subset replaces the schema's list outright, so its order rules the
        // output, and names a row lacks come out as null values. This must run before any row,
        // because while _columns is empty every row is written as an empty line.
        _columns = (_onlyColumns ?? columns.Select(x => x.ColumnName).ToList()).ToArray();
        if (_writeHeader)
            await _writer.WriteLineAsync(string.Join(_delimiter, _columns.Select(EscapeField))).ConfigureAwait(false);
    }

    public async Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken cancellationToken)
    {
        var values = new StringBuilder();
        for (var i = 0; i < _columns.Length; i++)
        {
            if (i > 0)
                values.Append(_delimiter);

            var rawValue = row.TryGetValue(_columns[i], out var value) ? value : null;
            var valueString = ValueFormatter2.FormatValue(rawValue);
            var isFormulaSensitiveString = _neutralizeFormulas && rawValue is string && valueString is { Length: > 0 } && valueString[0] is '\t' or '\r' or '+' or '-' or '=' or '@';
            if (isFormulaSensitiveString)
                valueString = "\u200b" + valueString;

            values.Append(EscapeField(valueString));
        }

        await _writer.WriteLineAsync(values.ToString()).ConfigureAwait(false);
    }

    public Task FlushAsync(CancellationToken cancellationToken)
    {
        return _writer.FlushAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        await _writer.DisposeAsync().ConfigureAwait(false);
    }

    private string EscapeField(string field)
    {
        if (string.IsNullOrEmpty(field))
            return field ?? "";

        // A field is quoted only when it holds the delimiter, a quote or a line break, and inner
        // quotes are doubled, so a"b becomes "a""b".
        if (!field.Contains(_delimiter) && !field.Contains('"') && !field.Contains('\n') && !field.Contains('\r'))
            return field;

        return $"\"{field.Replace("\"", "\"\"")}\"";
    }
}
