using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using System.Text.Json;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// Presents a file-import source - a CSV / Excel (.xlsx) / JSON / SQL-INSERT file, or a
/// SQL DataLink - as the read side of an integration mapping.
///
/// When a mapping/job uses a file source, its location (file path/DataLink plus any CSV
/// delimiter / sheet name / JSON array / link name) lives on the <see cref="IntegrationSource"/>,
/// NOT in the mapping's ConnectionProfile. These presentation overrides read from that
/// source. This lets the database executor / migration engine treat a file as an
/// ordinary, read-only source; every write or schema operation throws.
/// </summary>
public sealed partial class FileSourceProvider : IDatabaseProvider
{
    private readonly IntegrationSource _file;
    private readonly string _keyColumn;
    private readonly string? _connection;

    public FileSourceProvider(IntegrationSource file, string keyColumn, string? connection = null)
    {
        _file = file;
        _keyColumn = keyColumn;
        _connection = connection;
    }

    /// <summary>Dispatches to the record reader for a file <paramref name="source"/>'s format
    /// and yields its records in order, so the kind->reader switch lives in one place.</summary>
    public static IAsyncEnumerable<IDictionary<string, object?>> ReadRecordsAsync(IntegrationSource source, string? connection = null, CancellationToken ct = default)
        => source.Kind switch
        {
            IntegrationSourceKind.Odbc or IntegrationSourceKind.OleDb => DbLinkRecordReader.ReadAsync(source, connection ?? source.Connection, ct),
            IntegrationSourceKind.Csv => CsvRecordReader.ReadAsync(source, ct),
            IntegrationSourceKind.Excel => ExcelRecordReader.ReadAsync(source, ct),
            IntegrationSourceKind.Json => JsonRecordReader.ReadAsync(source, ct),
            IntegrationSourceKind.SqlInsert => SqlInsertRecordReader.ReadAsync(source, ct),
            _ => throw new InvalidOperationException($"Unsupported integration file-source kind '{source.Kind}")
        };

    /// <summary>Builds a synthetic (never persisted) SQLite profile from a source's own
    /// <c>FilePath</c>.</summary>
    public static ConnectionProfile SqliteProfile(IntegrationSource source) =>
        new()
        {
            Name = Path.GetFileName(source.FilePath),
            Type = DatabaseType.Sqlite,
            DatabaseName = source.FilePath,
            ExtraParams = "Pooling=False;Cache=Shared;"
        };

    /// <summary>All column names for a file <paramref name="source"/>, in order - the union of the
    /// keys of the first sampled records (for a DataLink, the link's own column list).</summary>
    public static async Task<List<string>> ReadColumnNamesAsync(IntegrationSource source, string? connection = null, CancellationToken ct = default)
    {
        // A DataLink reports its own column list, so no records are sampled for it.
        if (source.IsDbLink)
            return DbLinkRecordReader.Columns(source, connection ?? source.Connection);

        // Only the union of record keys is needed, so drain the reader inline.
        var names = new List<string>();
        // Names are matched case-insensitively, so "Id" and "ID" collapse into one column and the
        // first spelling seen is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sampled = 0;

        // No connection is passed because only the DataLink branch of ReadRecordsAsync uses one,
        // and that case has already returned.
        await foreach (var rec in ReadRecordsAsync(source, ct: ct).ConfigureAwait(false))
        {
            foreach (var key in rec.Keys)
                if (seen.Add(key)) names.Add(key);

            // Only the first SampleRecords records are read, so a key that first appears after
            // them is not listed as a column.
            if (++sampled >= SampleRecords)
                break;
        }
        return names;
    }

    private static readonly string[] Delimiters = [",", ";", "\t", "|"];

    /// <summary>Sniffs a CSV's delimiter: scans the first line for the separator candidates and
    /// takes whichever occurs most often; returns null when none occurs or the file cannot be
    /// read.</summary>
    public static string? DetectCsvDelimiter(string path)
    {
        try
        {
            using var reader = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
            var line = reader.ReadLine() ?? "";
            // MaxBy keeps the first of equal counts, so the order of Delimiters breaks ties:
            // "a,b;c" yields ",".
            var best = Delimiters
                .Select(d => (Delim: d, Count: line.Count(c => c == (d == "\t" ? '\t' : d[0])))) // Count() not Split(),
                .MaxBy(x => x.Count);                                                            // whose result length also counts trailing empty segments
            // An empty file reads as "", every count is 0, and null is returned.
            return best.Count > 0 ? best.Delim : null;
        }
        catch (IOException)
        {
            // Only an IOException, which includes a missing file, becomes null; other exceptions
            // propagate.
            return null;
        }
    }

    public DatabaseType SupportedType => DatabaseType.Sqlite;

    public bool IsSchemaless => false;

    public Task<ConnectionTestResult> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        // A DataLink always reports Ok here without being contacted, and for a file only its
        // existence is checked.
        return Task.FromResult(_file.IsDbLink || File.Exists(_file.FilePath) ? ConnectionTestResult.Ok() : ConnectionTestResult.Fail(Localizer.T("filesource.error_not_found_or_unreadable", _file.FilePath)));
    }

    /// <summary>
    /// Every column is reported as nullable TEXT with a 1-based ordinal. It is the primary key when
    /// it matches the key column case-insensitively.
    /// </summary>
    private ColumnSchema Column(string name, int ordinal) => new()
    {
        ColumnName = name,
        DataType = "TEXT",
        IsNullable = true,
        OrdinalPosition = ordinal + 1,
        IsPrimaryKey = name.Equals(_keyColumn, StringComparison.OrdinalIgnoreCase)
    };

    /// <summary>
    /// Columns come from the source in _file, not from the profile or origin.
    /// </summary>
    public async Task<List<ColumnSchema>> GetColumnsAsync(
        ConnectionProfile profile,
        DataOrigin source,
        CancellationToken ct = default)
    {
        var names = await ReadColumnNamesAsync(_file, _connection, ct).ConfigureAwait(false);
        return names.Select(Column).ToList();
    }

    /// <summary>
    /// -1 means the count is unknown to the caller.
    /// </summary>
    public Task<long> CountAsync(
        ConnectionProfile profile,
        DataOrigin source,
        string? whereClause,
        CancellationToken ct = default)
    {
        // A file source's record count is not known without a full pass.
        return Task.FromResult(-1L);
    }

    public async IAsyncEnumerable<List<IDictionary<string, object?>>> StreamPagesAsync(
        ConnectionProfile profile,
        DataOrigin source,
        int pageSize,
        string? whereClause,
        IReadOnlyList<string>? columns = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Keys are compared ordinally after KeyText normalises them. "A" and "a" are therefore
        // distinct, but int 42 and string " 42 " both become "42" and count as duplicates.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A negative pageSize makes this constructor throw on the first MoveNext. A pageSize of 0
        // yields one record per page.
        var page = new List<IDictionary<string, object?>>(pageSize);
        long position = 0;

        await foreach (var rec in ReadRecordsAsync(_file, _connection, ct).ConfigureAwait(false))
        {
            // Position is the 1-based record number used in the error messages.
            position++;
            var key = KeyText(rec.TryGetValue(_keyColumn, out var k) ? k : null);
            // A record whose key is absent, null or blank stops the whole stream rather than being
            // skipped.
            if (key is null)
                throw new InvalidDataException(Localizer.T("filesource.error_missing_override_key", position, _keyColumn));
            if (!seen.Add(key))
                throw new InvalidDataException(Localizer.T("filesource.error_duplicate_override_key", _keyColumn, key, position));

            page.Add(rec);
            // A fresh list is allocated after each yield because the consumer keeps the one it
            // received.
            if (page.Count >= pageSize) { yield return page; page = new List<IDictionary<string, object?>>(pageSize); }
        }

        // The trailing partial page is emitted. An empty source yields no pages at all.
        if (page.Count > 0) yield return page;
    }

    /// <summary>A record's key value as text - a string trimmed, a formattable value in the
    /// invariant culture, anything else via ToString - or null for an absent/empty key.</summary>
    public static string? KeyText(object? value) => value switch
    {
        null or DBNull => null,
        string s => s.Trim() is { Length: > 0 } text ? text : null,
        IFormattable { } formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    /// <summary>
    /// This returns the exception rather than throwing it, so each member below can throw it from
    /// an expression body.
    /// </summary>
    private static NotSupportedException NotAFileSourceOperation() =>
        new NotSupportedException(Localizer.T("filesource.error_not_file_operation"));

    public ISqlDialect GetDialect() => throw NotAFileSourceOperation();
    public string BuildConnectionString(ConnectionProfile profile) => throw NotAFileSourceOperation();
    public DbConnection CreateConnection(ConnectionProfile profile) => throw NotAFileSourceOperation();
    public Task<List<TableInfo>> GetTablesAsync(ConnectionProfile profile, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task<bool> TableExistsAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task<HashSet<string>> GetForeignKeyColumnsAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task<List<ForeignKeyRef>> GetForeignKeyReferencesAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task CreateTableAsync(ConnectionProfile profile, string tableName, IReadOnlyList<ColumnSchema> columns, string keyColumn, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task<List<IDictionary<string, object?>>> FetchPageAsync(ConnectionProfile profile, DataOrigin source, string keyColumn, object? lastKey, int pageSize, string? whereClause, IReadOnlyList<string>? columns = null, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task<List<IDictionary<string, object?>>> FetchPageAsync(ConnectionProfile profile, DataOrigin source, IReadOnlyList<string> keyColumns, IReadOnlyList<object?>? lastKey, int pageSize, string? whereClause, IReadOnlyList<string>? columns = null, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task<List<IDictionary<string, object?>>> FetchRowsByKeysAsync(ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<object?> keys, IReadOnlyList<string>? columns = null, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task<long> BulkInsertAsync(ConnectionProfile profile, string tableName, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, bool keepIdentity = false, bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object?>, string>? onRowSkipped = null, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task<long> BulkUpsertAsync(ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, bool updateOnMatch = true, bool skipDuplicateKeyErrors = false, Action<IDictionary<string, object?>, string>? onRowSkipped = null, bool useTempStaging = false, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task<long> BulkUpdateAsync(ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task TruncateAsync(ConnectionProfile profile, string tableName, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task<List<RoutineInfo>> GetRoutinesAsync(ConnectionProfile profile, CancellationToken ct = default) => throw NotAFileSourceOperation();
    public Task<IRoutineCall> OpenRoutineCallAsync(ConnectionProfile profile, RoutineInfo routine, CancellationToken ct = default) => throw NotAFileSourceOperation();
}
