/*
 * Turns a table's column schema into a text document instead of exporting row values. The document
 * holds a column listing, SQL templates for whole-table and key-based select, insert, update and
 * delete, and a C# mapping. NeedsRows is false and WriteRowAsync does nothing, so
 * WriteColumnsAsync produces all of the output. It builds the whole text in memory through
 * BuildView and writes it in one call. Nothing reaches the stream until FlushAsync or DisposeAsync
 * runs.
 */
using System.Data.Common;
using System.IO;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;

namespace DataExport;

/// <summary>
/// Write-профиль, который вместо значений строк пишет документацию таблицы: список колонок,
/// SQL-шаблоны (SELECT / INSERT / UPDATE / DELETE по ключу) и маппинг колонок на C#.
/// </summary>
internal sealed class TableDocWriter : IRowWriter, IAsyncDisposable
{
    private readonly StreamWriter _writer;
    private readonly string _table;
    private readonly string _keyColumn;
    private readonly ExportManifest? _context;

    public bool NeedsRows => false;

    public TableDocWriter(Stream stream, string objectName, string keyColumn, ExportManifest? context = null)
    {
        // The encoder writes a UTF-8 byte order mark at the start of the stream.
        _writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)) { NewLine = "\n" };
        // A blank name becomes "(unknown)". The name goes into every SQL template verbatim,
        // without quoting.
        _table = string.IsNullOrWhiteSpace(objectName) ? "(unknown)" : objectName.Trim();
        // A null key column becomes an empty string, which BuildView treats as "no configured
        // key".
        _keyColumn = keyColumn?.Trim() ?? "";
        _context = context;
    }

    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
    {
        string content = BuildView(columns);
        await _writer.WriteAsync(content).ConfigureAwait(false);
    }

    private string BuildView(IReadOnlyList<ColumnSchema> columns)
    {
        List<string> fields = columns.Select(column => column.ColumnName).ToList();
        List<string> keyFields = columns
            .Where(column => column.IsPrimaryKey)
            .Select(column => column.ColumnName)
            .ToList();
        // Keys are chosen in this order: schema primary keys, then the configured key column, then
        // the first column. For example, columns Id and Name with no PK flags and an empty key
        // column give the key Id.
        if (keyFields.Count == 0 && !string.IsNullOrEmpty(_keyColumn))
            keyFields.Add(_keyColumn);
        if (keyFields.Count == 0 && fields.Count > 0)
            keyFields.Add(fields[0]);
        // The set ignores case, so a configured "id" still excludes column "Id" from UPDATE SET
        // and flags it PK.
        HashSet<string> keySet = new(keyFields, StringComparer.OrdinalIgnoreCase);
        // Колонки для INSERT: всё, кроме identity.
        List<string> insertFields = columns
            .Where(column => !column.IsIdentity)
            .Select(column => column.ColumnName)
            .ToList();
        // Колонки для UPDATE SET: не identity и не ключ.
        List<string> writableFields = columns
            .Where(column => !column.IsIdentity && !keySet.Contains(column.ColumnName))
            .Select(column => column.ColumnName)
            .ToList();
        // Max throws on an empty sequence, so the width falls back to 1 when there are no columns.
        int nameWidth = fields.Count == 0 ? 1 : fields.Max(field => field.Length);

        StringBuilder sb = new();
        ReportWriter.WriteSection(sb, "--", _context, "Table: " + _table, "Column list, SQL templates and C# mapping", true);
        sb.AppendLine();
        sb.AppendLine("-- Columns:");
        sb.AppendLine("-- " + new string('-', 66));
        foreach (ColumnSchema column in columns)
        {
            // Each flag is eight characters wide, which keeps the type column aligned.
            string flag = column.IsPrimaryKey || keySet.Contains(column.ColumnName) ? "PK      " : column.IsNullable ? "NULL    " : "NOT NULL";
            sb.AppendLine($"--   {column.ColumnName.PadRight(nameWidth)}  {flag}  {column.DisplayType}");
        }
        sb.AppendLine("-- " + new string('-', 66));
        sb.AppendLine();
        sb.AppendLine($"SELECT * FROM {_table};");
        sb.AppendLine($"SELECT COUNT(*) FROM {_table};");
        sb.AppendLine();

        // SELECT по ключу.
        sb.AppendLine("-- Select by key:");
        // With the prefix "SELECT ", later lines become five spaces plus ", ", so the commas line
        // up under the S of SELECT.
        WriteColumns(sb, fields, "SELECT ");
        sb.AppendLine($"  FROM {_table}");
        WriteKeyFilter(sb, keyFields);
        sb.AppendLine();

        // INSERT: список колонок и параметры; ';' дописывается к последней строке.
        sb.AppendLine("-- Insert:");
        sb.AppendLine($"INSERT INTO {_table}");
        WriteColumns(sb, insertFields, field => field);
        sb.AppendLine("VALUES");
        WriteColumns(sb, insertFields, field => "@" + field);
        // This removes the newline after the closing parenthesis, so the next line appends ";" to
        // "     ( @Name )".
        TrimTrailing(sb);
        sb.AppendLine(";");
        sb.AppendLine();

        // UPDATE по ключу.
        sb.AppendLine("-- Update by key:");
        sb.AppendLine($"UPDATE {_table}");
        // If every column is identity or key, only a placeholder comment is written, but the WHERE
        // clause still follows.
        if (writableFields.Count == 0)
        {
            sb.AppendLine("-- (no updatable columns)");
        }
        else
        {
            for (int i = 0; i < writableFields.Count; i++)
            {
                string prefix = i == 0 ? "   SET " : "     , ";
                sb.AppendLine($"{prefix}{writableFields[i].PadRight(nameWidth)} = @{writableFields[i]}");
            }
        }
        WriteKeyFilter(sb, keyFields);
        sb.AppendLine();

        // DELETE по ключу.
        sb.AppendLine("-- Delete by key:");
        sb.AppendLine($"DELETE FROM {_table}");
        WriteKeyFilter(sb, keyFields);
        sb.AppendLine();

        // Маппинг на C#.
        sb.AppendLine("-- C# mapping:");
        sb.AppendLine("-- " + new string('-', 66));
        // Column names are written as C# string literals, so names containing quotes stay valid in
        // the array.
        sb.AppendLine("-- string[] Columns = { " + string.Join(", ", fields.Select(field => ScriptWriter2.EscapeCSharpString(field))) + " };");
        sb.AppendLine("--");
        sb.AppendLine("-- Properties:");
        foreach (string field in fields)
            sb.AppendLine($"--   {field}  ->  {IdentifierNames.Sanitize(field)}");
        sb.AppendLine("--");
        sb.AppendLine("-- Reader:");
        foreach (ColumnSchema column in columns)
        {
            // Stripping '?' lets "int?" pick GetInt32 like "int". Any type outside the list falls
            // back to GetValue.
            string getter = ColumnTypeMapper.MapSqlType(column).TrimEnd('?') switch
            {
                "int" => "GetInt32",
                "long" => "GetInt64",
                "byte" => "GetByte",
                "bool" => "GetBoolean",
                "decimal" => "GetDecimal",
                "string" => "GetString",
                "DateTime" => "GetDateTime",
                "Guid" => "GetGuid",
                _ => "GetValue"
            };
            // Every line ends with a comma, in the shape of object-initializer assignments.
            sb.AppendLine($"--       {IdentifierNames.Sanitize(column.ColumnName)} = r.{getter}(r.GetOrdinal({ScriptWriter2.EscapeCSharpString(column.ColumnName)})),");
        }
        return sb.ToString();
    }

    /// <summary>
    /// An empty list yields a single "(none)" line after the prefix.
    /// </summary>
    private static void WriteColumns(StringBuilder sb, List<string> cols, string indentForFirst)
    {
        if (cols.Count == 0)
        {
            sb.AppendLine(indentForFirst + "  (none)");
            return;
        }
        for (int i = 0; i < cols.Count; i++)
        {
            // The prefix must be at least two characters long, otherwise the space count goes
            // negative and the string constructor throws.
            string indent = i == 0
                ? indentForFirst
                : new string(' ', indentForFirst.Length - 2) + ", ";
            sb.AppendLine(indent + cols[i]);
        }
    }

    /// <summary>
    /// Список в скобках: первая строка открывает скобку, остальные идут через запятую,
    /// последняя закрывает скобку; каждый элемент проходит через <paramref name="selector"/>.
    /// </summary>
    private static void WriteColumns(StringBuilder sb, List<string> cols, Func<string, string> selector)
    {
        // An empty list prints "(none)" without parentheses. For INSERT, TrimTrailing then turns
        // the second one into "  (none);".
        if (cols.Count == 0)
        {
            sb.AppendLine("  (none)");
            return;
        }
        for (int i = 0; i < cols.Count; i++)
        {
            string pre = i == 0 ? "     ( " : "     , ";
            // A single column gets both markers, giving "     ( Id )".
            string post = i == cols.Count - 1 ? " )" : "";
            sb.AppendLine(pre + selector(cols[i]) + post);
        }
    }

    /// <summary>WHERE по ключевым колонкам с параметрами; последняя строка завершается ';'.</summary>
    private static void WriteKeyFilter(StringBuilder sb, List<string> keys)
    {
        // This only happens when there are no columns and no configured key.
        if (keys.Count == 0)
        {
            sb.AppendLine("-- (no key columns)");
            return;
        }
        for (int i = 0; i < keys.Count; i++)
        {
            string pre = i == 0 ? " WHERE " : "   AND ";
            string post = i == keys.Count - 1 ? ";" : "";
            sb.AppendLine($"{pre}{keys[i]} = @{keys[i]}{post}");
        }
    }

    /// <summary>Strip trailing line breaks from a StringBuilder buffer,
    /// so the next AppendLine continues the last line.</summary>
    private static void TrimTrailing(StringBuilder sb)
    {
        // Both '\r' and '\n' are removed, so the trim works whichever newline AppendLine produced.
        while (sb.Length > 0 && (sb[sb.Length - 1] == '\n' || sb[sb.Length - 1] == '\r'))
            sb.Length--;
    }

    /// <summary>
    /// Rows are ignored because NeedsRows reports that none are needed.
    /// </summary>
    public Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// WriteColumnsAsync does not flush, so callers need this call or disposal to get the text out.
    /// </summary>
    public Task FlushAsync(CancellationToken ct) => _writer.FlushAsync(ct);

    public async ValueTask DisposeAsync()
    {
        // Disposing the StreamWriter flushes it and, by default, also closes the underlying
        // stream.
        await _writer.DisposeAsync().ConfigureAwait(false);
    }
}
