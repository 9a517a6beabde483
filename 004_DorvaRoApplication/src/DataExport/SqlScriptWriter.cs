/*
 * Generates one block of text from a column list and writes it to a stream; row data is never
 * used, which NeedsRows reports as false and WriteRowAsync ignores. The constructor fixes the
 * object name, a class name derived from it and an optional key column. WriteColumnsAsync then
 * builds the whole text in memory through BuildSource and writes it in one call. The active
 * ISqlDialect supplies the parameter prefix, the identifier quote characters and the target
 * database type, which MapProvider turns into namespace, connection, command and package names.
 * FlushAsync or DisposeAsync must follow to push the buffered text out.
 */
using System.Data.Common;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Resources;

namespace DataExport;

/// <summary>
/// Export writer that produces a C# source file for the exported object. The client
/// library, connection and command types follow the dialect's target database.
/// Only the column list is needed; rows are ignored.
/// </summary>
internal sealed class SqlScriptWriter : IRowWriter, IAsyncDisposable
{
    /// <summary>
    /// Owned by this writer; DisposeAsync disposes it, which also closes the stream passed to the
    /// constructor.
    /// </summary>
    private readonly StreamWriter _writer;
    private readonly ISqlDialect _dialect;
    private readonly string _table;
    private readonly string _class;
    private readonly string _keyColumn;
    private readonly ExportManifest? _context;

    public bool NeedsRows => false;

    public SqlScriptWriter(Stream stream, ISqlDialect dialect, string objectName, string keyColumn, ExportManifest? context = null)
    {
        // Passing true to UTF8Encoding makes the writer emit a byte order mark before the first
        // text written.
        _writer = new StreamWriter(stream, new UTF8Encoding(true)) { NewLine = "\n" };
        _dialect = dialect;
        // A null, empty or whitespace object name falls back to "Query"; any other name is
        // trimmed.
        _table = string.IsNullOrWhiteSpace(objectName) ? "Query" : objectName.Trim();
        // Only the part after the last dot becomes the class name, so "sales.orders" passes
        // "orders" to Pascal, and "Data" is appended to the result.
        _class = Pascal(_table.Contains('.') ? _table[(_table.LastIndexOf('.') + 1)..] : _table) + "Data";
        // A null key column is stored as an empty string, so BuildSource can test Length without a
        // null check.
        _keyColumn = keyColumn?.Trim() ?? string.Empty;
        _context = context;
    }

    /// <summary>
    /// The text is fully built before anything is written; the token is not passed on to the write.
    /// </summary>
    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
        => await _writer.WriteAsync(BuildSource(columns)).ConfigureAwait(false);

    private string BuildSource(IReadOnlyList<ColumnSchema> columns)
    {
        // Picks the key in order: the first column flagged IsPrimaryKey, then the configured key
        // column, then the first column's name, then "Id" when the list is empty. For columns (a,
        // b) with no key flag and no configured key, the result is "a".
        var keyName = columns.FirstOrDefault(c => c.IsPrimaryKey)?.ColumnName
            ?? (_keyColumn.Length > 0 ? _keyColumn : columns.Count > 0 ? columns[0].ColumnName : "Id");

        var prefix = _dialect.ParameterPrefix;
        // The tuple's names are spliced into the connection and command lines of the generated
        // blocks, and the package name into the header section.
        var (ns, connectionType, commandType, package) = MapProvider(_dialect.TargetType);

        // Quoting a sample two-part name and taking its first and last characters yields the
        // dialect's opening and closing quote characters. QuoteIdentifier must return a non-empty
        // string, or the indexing throws.
        var leftBracket = ToCSharpChar(_dialect.QuoteIdentifier("Schema.Obj")[0]);
        var rightBracket = ToCSharpChar(_dialect.QuoteIdentifier("Schema.Obj")[^1]);
        // Escapes a double quote or backslash so the character can sit inside a C# string literal;
        // any other character is returned unchanged.
        static string ToCSharpChar(char c)
        {
            return c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                _ => c.ToString(),
            };
        }
        var sb = new StringBuilder();

        // Writes the header section through ReportWriter; the manifest may be null, and the class
        // and package names go into its text.
        ReportWriter.WriteSection(sb, LocalizedStrings.uH(), _context, LocalizedStrings.akK() + _class, LocalizedStrings.akk() + package + LocalizedStrings.akL(), true);

        sb.AppendLine(LocalizedStrings.akl());
        sb.AppendLine(LocalizedStrings.akM());
        sb.AppendLine(LocalizedStrings.akm());
        sb.AppendLine(LocalizedStrings.akN());
        sb.AppendLine(LocalizedStrings.akn() + ns + LocalizedStrings.BF());
        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.akO() + _class);
        sb.AppendLine(LocalizedStrings.gT());
        // The table and key names go through EscapeCSharpString so that quotes or backslashes in
        // them keep the generated literals well formed.
        sb.AppendLine(LocalizedStrings.ako() + ScriptWriter2.EscapeCSharpString(_table) + LocalizedStrings.BF());
        sb.AppendLine(LocalizedStrings.akP() + ScriptWriter2.EscapeCSharpString(keyName) + LocalizedStrings.BF());
        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.akp());
        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.tG() + _class + LocalizedStrings.akQ());
        sb.AppendLine();

        // Each following group, separated by blank lines, is fixed text with the connection type,
        // command type or parameter prefix spliced in at set points; several groups reuse the same
        // fragments.
        sb.AppendLine(LocalizedStrings.akq());
        sb.AppendLine(LocalizedStrings.akR());
        sb.AppendLine(LocalizedStrings.akr());
        sb.AppendLine(LocalizedStrings.akS());
        sb.AppendLine(LocalizedStrings.aks());
        sb.AppendLine(LocalizedStrings.akT());
        // The dialect's parameter prefix is inserted wherever a parameter name appears, so the
        // generated text matches the target database's placeholder syntax.
        sb.AppendLine(LocalizedStrings.akt() + prefix + LocalizedStrings.akU());
        sb.AppendLine(LocalizedStrings.aku());
        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.akV());
        sb.AppendLine(LocalizedStrings.akv() + connectionType + LocalizedStrings.akW());
        sb.AppendLine(LocalizedStrings.akw());
        sb.AppendLine(LocalizedStrings.akX());
        sb.AppendLine(LocalizedStrings.akx());
        sb.AppendLine(LocalizedStrings.akY() + commandType + LocalizedStrings.aky());
        sb.AppendLine(LocalizedStrings.akZ());
        sb.AppendLine(LocalizedStrings.akz());
        sb.AppendLine(LocalizedStrings.aKE());
        sb.AppendLine(LocalizedStrings.aLA());
        sb.AppendLine(LocalizedStrings.xS());
        sb.AppendLine();

        sb.AppendLine(LocalizedStrings.aLa());
        sb.AppendLine(LocalizedStrings.aLB());
        sb.AppendLine(LocalizedStrings.akr());
        sb.AppendLine(LocalizedStrings.aLb());
        sb.AppendLine(LocalizedStrings.aLC());
        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.akv() + connectionType + LocalizedStrings.akW());
        sb.AppendLine(LocalizedStrings.akw());
        sb.AppendLine(LocalizedStrings.aLc() + commandType + LocalizedStrings.aky());
        sb.AppendLine(LocalizedStrings.aLD());
        sb.AppendLine(LocalizedStrings.aLd());
        sb.AppendLine(LocalizedStrings.aLE());
        sb.AppendLine(LocalizedStrings.xS());
        sb.AppendLine();

        sb.AppendLine(LocalizedStrings.aLe());
        sb.AppendLine(LocalizedStrings.aLF());
        sb.AppendLine(LocalizedStrings.akr());
        sb.AppendLine(LocalizedStrings.aLf());
        sb.AppendLine(LocalizedStrings.aLb());
        sb.AppendLine(LocalizedStrings.aLG() + prefix + LocalizedStrings.aLg());
        sb.AppendLine(LocalizedStrings.akv() + connectionType + LocalizedStrings.akW());
        sb.AppendLine(LocalizedStrings.akw());
        sb.AppendLine(LocalizedStrings.aLc() + commandType + LocalizedStrings.aky());
        sb.AppendLine(LocalizedStrings.aLH() + prefix + LocalizedStrings.aLh());
        sb.AppendLine(LocalizedStrings.aLI());
        sb.AppendLine(LocalizedStrings.xS());
        sb.AppendLine();

        sb.AppendLine(LocalizedStrings.aLi());
        sb.AppendLine(LocalizedStrings.aLJ());
        sb.AppendLine(LocalizedStrings.akr());
        sb.AppendLine(LocalizedStrings.akS());
        sb.AppendLine(LocalizedStrings.aLj());
        sb.AppendLine(LocalizedStrings.aLK());
        sb.AppendLine(LocalizedStrings.aLk() + prefix + LocalizedStrings.aLL());
        sb.AppendLine(LocalizedStrings.aLl());
        sb.AppendLine(LocalizedStrings.aLM() + prefix + LocalizedStrings.aLm());
        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.akV());
        sb.AppendLine(LocalizedStrings.akv() + connectionType + LocalizedStrings.akW());
        sb.AppendLine(LocalizedStrings.akw());
        sb.AppendLine(LocalizedStrings.akX());
        sb.AppendLine(LocalizedStrings.akx());
        sb.AppendLine(LocalizedStrings.akY() + commandType + LocalizedStrings.aky());
        sb.AppendLine(LocalizedStrings.akZ());
        sb.AppendLine(LocalizedStrings.akz());
        sb.AppendLine(LocalizedStrings.aKE());
        sb.AppendLine(LocalizedStrings.aLA());
        sb.AppendLine(LocalizedStrings.xS());
        sb.AppendLine();

        sb.AppendLine(LocalizedStrings.aLN());
        sb.AppendLine(LocalizedStrings.aLn());
        sb.AppendLine(LocalizedStrings.akr());
        sb.AppendLine(LocalizedStrings.akS());
        sb.AppendLine(LocalizedStrings.aLO() + prefix + LocalizedStrings.aLm());
        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.akV());
        sb.AppendLine(LocalizedStrings.akv() + connectionType + LocalizedStrings.akW());
        sb.AppendLine(LocalizedStrings.akw());
        sb.AppendLine(LocalizedStrings.akX());
        sb.AppendLine(LocalizedStrings.akx());
        sb.AppendLine(LocalizedStrings.akY() + commandType + LocalizedStrings.aky());
        sb.AppendLine(LocalizedStrings.aLo());
        sb.AppendLine(LocalizedStrings.aLP() + prefix + LocalizedStrings.aLp());
        sb.AppendLine(LocalizedStrings.aLQ());
        sb.AppendLine(LocalizedStrings.aLq());
        sb.AppendLine(LocalizedStrings.akz());
        sb.AppendLine(LocalizedStrings.aKE());
        sb.AppendLine(LocalizedStrings.aLA());
        sb.AppendLine(LocalizedStrings.xS());
        sb.AppendLine();

        sb.AppendLine(LocalizedStrings.aLR());
        sb.AppendLine(LocalizedStrings.akr());
        sb.AppendLine(LocalizedStrings.aLr());
        sb.AppendLine(LocalizedStrings.akx());
        sb.AppendLine(LocalizedStrings.aLS());
        sb.AppendLine(LocalizedStrings.aLs() + prefix + LocalizedStrings.aLT());
        sb.AppendLine(LocalizedStrings.aLt());
        sb.AppendLine(LocalizedStrings.aLU());
        sb.AppendLine(LocalizedStrings.aKE());
        sb.AppendLine(LocalizedStrings.xS());
        sb.AppendLine();

        sb.AppendLine(LocalizedStrings.aLu());
        // Splices in the escaped quote characters found at the top of this method.
        sb.AppendLine(LocalizedStrings.aLV() + leftBracket + LocalizedStrings.aLv() + rightBracket + LocalizedStrings.aLW());
        sb.AppendLine();

        sb.AppendLine(LocalizedStrings.aLw());
        sb.AppendLine(LocalizedStrings.akr());
        sb.AppendLine(LocalizedStrings.aLX());
        sb.AppendLine(LocalizedStrings.aLx());
        sb.AppendLine(LocalizedStrings.aLY());
        sb.AppendLine(LocalizedStrings.aLy());
        sb.AppendLine(LocalizedStrings.aLZ());
        sb.AppendLine(LocalizedStrings.aLz());
        sb.AppendLine(LocalizedStrings.alA());
        sb.AppendLine(LocalizedStrings.ala());
        sb.AppendLine(LocalizedStrings.xS());
        sb.AppendLine();

        // Lists every column name in schema order, joined by a separator; key-flagged columns get
        // an extra marker after the name.
        sb.AppendLine(LocalizedStrings.alB() + string.Join(LocalizedStrings.j(),
            columns.Select(c => c.ColumnName + (c.IsPrimaryKey ? LocalizedStrings.GetStringEntry4492() : string.Empty))));
        // Closes the text opened in the header before the whole builder is returned as one string.
        sb.AppendLine(LocalizedStrings.gU());
        return sb.ToString();
    }

    // ------------------------------------------------------------------ provider mapping

    private static (string Namespace, string ConnectionType, string CommandType, string Package) MapProvider(DatabaseType type)
        => type switch
        {
            DatabaseType.PostgreSql => (LocalizedStrings.alD(), LocalizedStrings.ald(), LocalizedStrings.alE(), LocalizedStrings.alD()),
            DatabaseType.MySql or DatabaseType.MariaDb => (LocalizedStrings.ale(), LocalizedStrings.alF(), LocalizedStrings.alf(), LocalizedStrings.ale()),
            DatabaseType.Sqlite => (LocalizedStrings.alG(), LocalizedStrings.alg(), LocalizedStrings.alH(), LocalizedStrings.alG()),
            DatabaseType.OracleDatabase => (LocalizedStrings.alh(), LocalizedStrings.alI(), LocalizedStrings.ali(), LocalizedStrings.alJ()),
            DatabaseType.Firebird => (LocalizedStrings.alj(), LocalizedStrings.alK(), LocalizedStrings.alk(), LocalizedStrings.alj()),
            DatabaseType.Iris or DatabaseType.Cache => (LocalizedStrings.alL(), LocalizedStrings.all(), LocalizedStrings.alM(), LocalizedStrings.alL()),
            _ => (LocalizedStrings.alb(), LocalizedStrings.alC(), LocalizedStrings.alc(), LocalizedStrings.alb()),
        };

    /// <summary>
    /// Converts a SQL identifier to PascalCase: <c>order_id</c> becomes
    /// <c>OrderId</c>. Used as the data type name.
    /// </summary>
    private static string Pascal(string name)
    {
        // Pascal sanitizes the name, then uppercases only its first character; the rest keeps its
        // case, so a sanitized "orders" becomes "Orders". An empty sanitized result gives "Query".
        var word = IdentifierNames.Sanitize(name);

        return word.Length == 0
            ? "Query"
            : char.ToUpperInvariant(word[0]) + word[1..];
    }

    /// <inheritdoc />
    public Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Passes the token to the writer's flush, unlike the write in WriteColumnsAsync.
    /// </summary>
    public Task FlushAsync(CancellationToken ct) => _writer.FlushAsync(ct);
    /// <summary>
    /// Flushes before disposing so buffered text reaches the stream before it is closed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _writer.FlushAsync().ConfigureAwait(false);
        _writer.Dispose();
    }
}
