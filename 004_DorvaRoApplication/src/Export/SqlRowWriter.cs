using System.Data.Common;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace Export;

/// <summary>
/// Writes extracted rows out as a .sql script (an export target in its own
/// right). Every statement ends with the configured terminator (a semicolon
/// by default).
/// </summary>
internal sealed class SqlRowWriter : IRowWriter, IAsyncDisposable
{
    private readonly StreamWriter _writer;
    private readonly WriteMode _mode;
    private readonly string _objectName;
    private readonly string _keyColumn;
    private readonly string _terminator;

    // Bulk inserts go out in extended-insert batches: one multi-row VALUES
    // statement every BulkRowsPerStatement rows rather than thousands of
    // single-row statements (which makes the dump many times slower to load).
    public const int BulkRowsPerStatement = 1000;

    private string[] _columns = Array.Empty<string>();
    private string[] _nonKeyColumns = Array.Empty<string>();
    private long _rowsSeen;

    // MySQL honours backslash as an escape character inside string literals,
    // so a literal backslash has to be doubled too — unlike SQL Server, Oracle
    // and PostgreSQL, where only the quote needs doubling.
    private readonly bool _backslash;
    private readonly DatabaseType? _target;
    // Identifiers are quoted by the dialect where needed; a null dialect
    // quotes nothing.
    private readonly Func<string, string> _id;
    private string[] _quotedColumns = Array.Empty<string>();
    private string[] _quotedNonKey = Array.Empty<string>();
    private readonly string _quotedKey;

    public SqlRowWriter(
        Stream stream,
        WriteMode mode,
        string objectName,
        string keyColumn,
        ISqlDialect? dialect = null,
        string terminator = ";",
        Encoding? encoding = null)
    {
        _writer = new StreamWriter(stream, encoding ?? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        {
            NewLine = "\n"
        };
        _terminator = terminator;
        _mode = mode;
        _backslash = dialect?.TargetType is DatabaseType.MySql or DatabaseType.MariaDb;
        _target = dialect?.TargetType;
        _id = dialect == null ? static s => s : dialect.QuoteIfNeeded;
        _objectName = _id(objectName);
        _keyColumn = keyColumn;
        _quotedKey = _id(keyColumn);
    }

    public Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
    {
        _columns = columns.Select(static c => c.ColumnName).ToArray();
        _nonKeyColumns = _columns.Where(c => !c.Equals(_keyColumn, StringComparison.OrdinalIgnoreCase)).ToArray();
        _quotedColumns = _columns.Select(_id).ToArray();
        _quotedNonKey = _nonKeyColumns.Select(_id).ToArray();
        return Task.CompletedTask;
    }

    private string Lit(object? v) => SqlLiteral.FormatLiteral(v, _backslash, _target);

    public async Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken ct)
    {
        object? Value(string column) => row.TryGetValue(column, out var v) ? v : null;

        _rowsSeen++;

        switch (_mode)
        {
            case WriteMode.Update:
            {
                var assignments = string.Join(", ",
                    _nonKeyColumns.Select((c, i) => $"{_quotedNonKey[i]} = {Lit(Value(c))}"));
                var where = Lit(Value(_keyColumn));
                await _writer.WriteLineAsync($"UPDATE {_objectName} SET {assignments} WHERE {_quotedKey} = {where}{_terminator}").ConfigureAwait(false);
                break;
            }
            case WriteMode.InIdList:
            {
                var value  = Lit(Value(_keyColumn));
                var prefix = _rowsSeen == 1 ? _quotedKey + " IN (" : ", ";
                await _writer.WriteAsync(prefix + value).ConfigureAwait(false);
                break;
            }
            case WriteMode.BulkInsert:
            {
                // Extended insert: emit `INSERT ... VALUES (..)` once per batch
                // and stream the rest as `, (..)` rows. Close the open statement
                // when a batch fills so the next row starts a fresh one.
                var tuple = string.Join(", ", _columns.Select(c => Lit(Value(c))));
                if ((_rowsSeen - 1) % BulkRowsPerStatement == 0)
                {
                    if (_rowsSeen > 1)
                    {
                        await _writer.WriteLineAsync(_terminator).ConfigureAwait(false);
                    }
                    await _writer.WriteLineAsync($"INSERT INTO {_objectName} ({string.Join(", ", _quotedColumns)}) VALUES").ConfigureAwait(false);
                }
                else
                {
                    await _writer.WriteLineAsync(",").ConfigureAwait(false);
                }
                await _writer.WriteAsync($"({tuple})").ConfigureAwait(false);
                break;
            }
            case WriteMode.Insert:
            {
                var cols   = string.Join(", ", _quotedColumns);
                var values = string.Join(", ", _columns.Select(c => Lit(Value(c))));
                await _writer.WriteLineAsync(
                    $"INSERT INTO {_objectName} ({cols}) VALUES ({values}){_terminator}").ConfigureAwait(false);
                break;
            }
        }
    }

    public async Task FlushAsync(CancellationToken ct)
    {
        // IdList and BulkInsert statements span multiple rows, so they only
        // close once every row has been written.
        if (_mode == WriteMode.InIdList)
        {
            await _writer.WriteAsync(_rowsSeen == 0
                ? _quotedKey + Resources.LocalizedStrings.GetStringEntry4540()
                : ")").ConfigureAwait(false);
        }
        if (_mode == WriteMode.BulkInsert && _rowsSeen > 0)
        {
            await _writer.WriteLineAsync(_terminator).ConfigureAwait(false);
        }
        await _writer.FlushAsync(ct).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await _writer.DisposeAsync().ConfigureAwait(false);
    }
}
