/*
 * Builds one SQL script per table from the column schema alone: either a CREATE TABLE statement
 * followed by a commented field listing, or a parameterized upsert template whose syntax depends
 * on the dialect's target database. The whole script is assembled in memory and written once, when
 * WriteColumnsAsync receives the columns; rows are not needed. Text sits in the StreamWriter
 * buffer until FlushAsync or DisposeAsync runs, and disposing also closes the given stream.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace Export;

internal sealed class TableScriptWriter : IRowWriter, IAsyncDisposable
{
    private readonly StreamWriter _writer;
    private readonly ScriptKind _kind;
    private readonly ISqlDialect _dialect;
    private readonly string _table;
    private readonly string _keyColumn;
    private readonly ExportManifest _context;

    /// <summary>
    /// Returns false because the output depends only on the schema; WriteRowAsync discards anything
    /// passed to it.
    /// </summary>
    public bool NeedsRows => false;

    public TableScriptWriter(Stream stream, ScriptKind kind, ISqlDialect dialect, string? objectName, string? keyColumn, ExportManifest context)
    {
        // UTF8Encoding(true) writes a byte order mark at the start, and NewLine is fixed to "\n"
        // so AppendLine output has the same line endings on every platform.
        _writer = new StreamWriter(stream, new UTF8Encoding(true)) { NewLine = "\n" };
        _kind = kind;
        _dialect = dialect;
        // A null, empty or whitespace name falls back to a fixed table name; any other name is
        // trimmed.
        _table = string.IsNullOrWhiteSpace(objectName) ? "TablaGenerada" : objectName.Trim();
        // A null key becomes "Id", but a whitespace-only key trims to "", which ResolveKeyColumn
        // then skips.
        _keyColumn = keyColumn?.Trim() ?? "Id";
        _context = context;
    }

    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken cancellationToken)
    {
        await _writer.WriteAsync(BuildHeader(columns)).ConfigureAwait(false);
    }

    private string BuildHeader(IReadOnlyList<ColumnSchema> columns)
    {
        // The key is resolved once here because both the DDL and the data paths use it.
        var keyColumn = ResolveKeyColumn(columns);
        var builder = new StringBuilder();
        // The section label reads "TableData" only for Merge, yet every kind other than Ddl goes
        // to WriteData below.
        ReportWriter.WriteSection(builder, "--", _context, $"{(_kind == ScriptKind.Merge ? "TableData" : "TableDdl")}:{_table}", "Generated SQL table", true);
        builder.AppendLine();

        if (_kind == ScriptKind.Ddl)
        {
            WriteDdl(builder, columns, keyColumn);
        }
        else
        {
            WriteData(builder, columns, keyColumn);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Precedence is: the first column flagged as primary key, then the configured key, then the
    /// first column, then "Id" for an empty list. For example, columns (Code, Name) with no flag
    /// and a configured key of "" give "Code".
    /// </summary>
    private string ResolveKeyColumn(IReadOnlyList<ColumnSchema> columns)
    {
        var pk = columns.FirstOrDefault(column => column.IsPrimaryKey)?.ColumnName;
        if (!string.IsNullOrEmpty(pk))
        {
            return pk;
        }

        if (!string.IsNullOrEmpty(_keyColumn))
        {
            return _keyColumn;
        }

        return columns.Count > 0 ? columns[0].ColumnName : "Id";
    }

    private void WriteDdl(StringBuilder builder, IReadOnlyList<ColumnSchema> columns, string keyColumn)
    {
        builder.AppendLine($"-- Generated DDL for {_dialect.QuoteIdentifier(_table)};");
        builder.AppendLine();
        builder.Append(_dialect.BuildCreateTable(_table, columns, keyColumn));
        builder.AppendLine(";");
        builder.AppendLine();

        builder.AppendLine("/* FIELD MODEL");
        builder.AppendLine(" * " + new string('-', 66));

        // Names are padded to the longest one so the separators line up; an empty list uses 1
        // because Max throws on an empty sequence.
        var maxNameLength = columns.Count == 0 ? 1 : columns.Max(column => column.ColumnName.Length);
        foreach (var column in columns)
        {
            // PK takes precedence over nullability, so a nullable key column is still shown as PK.
            var pkLabel = column.IsPrimaryKey ? "PK" : column.IsNullable ? "NULL" : "NOT NULL";
            builder.AppendLine($" * {column.ColumnName.PadRight(maxNameLength)} | {pkLabel} | {column.DisplayType} -> {_dialect.MapDataType(column)}");
        }
        builder.AppendLine(" */");
    }

    private void WriteData(StringBuilder builder, IReadOnlyList<ColumnSchema> columns, string keyColumn)
    {
        var columnNames = columns.Select(column => column.ColumnName).ToList();
        // The key is removed case-insensitively so the update part never reassigns it: key "id"
        // with columns (Id, Name) gives (Name).
        var dataColumns = columnNames.Where(name => !name.Equals(keyColumn, StringComparison.OrdinalIgnoreCase)).ToList();
        var prefix = _dialect.ParameterPrefix;

        // This comment line lists the key first, while the VALUES lists below follow schema order.
        builder.AppendLine($"-- Parameters: ({prefix}{keyColumn}, " + string.Join(", ", dataColumns.Select(name => prefix + name)) + ")");
        builder.AppendLine();

        switch (_dialect.TargetType)
        {
            case DatabaseType.MySql:
            case DatabaseType.MariaDb:
                builder.AppendLine($"INSERT INTO {_dialect.QuoteIdentifier(_table)} (" + string.Join(", ", columnNames.Select(name => _dialect.QuoteIdentifier(name))) + ")");
                builder.AppendLine("VALUES (" + string.Join(", ", columnNames.Select(name => prefix + name)) + ")");
                // With only the key column there is nothing to update, so the key is assigned to
                // itself to keep the clause valid.
                if (dataColumns.Count == 0)
                {
                    builder.AppendLine("ON DUPLICATE KEY UPDATE " + _dialect.QuoteIdentifier(keyColumn) + " = " + _dialect.QuoteIdentifier(keyColumn) + ";");
                }
                else
                {
                    builder.AppendLine("ON DUPLICATE KEY UPDATE " + string.Join(", ", dataColumns.Select(name => _dialect.QuoteIdentifier(name) + " = VALUES(" + _dialect.QuoteIdentifier(name) + ")")) + ";");
                }
                break;

            case DatabaseType.PostgreSql:
            case DatabaseType.Sqlite:
                builder.AppendLine($"INSERT INTO {_dialect.QuoteIdentifier(_table)} (" + string.Join(", ", columnNames.Select(name => _dialect.QuoteIdentifier(name))) + ")");
                builder.AppendLine("VALUES (" + string.Join(", ", columnNames.Select(name => prefix + name)) + ")");
                // When the only column is the key, the conflict branch becomes DO NOTHING.
                builder.Append("ON CONFLICT (" + _dialect.QuoteIdentifier(keyColumn) + ") DO ");
                if (dataColumns.Count == 0)
                {
                    builder.AppendLine("NOTHING;");
                }
                else
                {
                    builder.AppendLine("UPDATE SET");
                    for (var index = 0; index < dataColumns.Count; index++)
                    {
                        // Each assignment but the last ends with a comma; the last one ends the
                        // statement with a semicolon.
                        builder.AppendLine($"    {_dialect.QuoteIdentifier(dataColumns[index])} = EXCLUDED.{_dialect.QuoteIdentifier(dataColumns[index])}{(index < dataColumns.Count - 1 ? "," : ";")}");
                    }
                }
                break;

            // Any other target gets a MERGE whose source is a single row selected from the
            // parameters.
            default:
                builder.AppendLine($"MERGE INTO {_dialect.QuoteIdentifier(_table)} AS dest");
                builder.AppendLine("USING (SELECT " + string.Join(", ", columnNames.Select(name => $"{prefix}{name} AS {_dialect.QuoteIdentifier(name)}")) + ") AS src");
                builder.AppendLine("   ON dest." + _dialect.QuoteIdentifier(keyColumn) + " = src." + _dialect.QuoteIdentifier(keyColumn));
                // With only the key column, the WHEN MATCHED branch is omitted, so existing rows
                // stay unchanged.
                if (dataColumns.Count > 0)
                {
                    builder.AppendLine("WHEN MATCHED THEN UPDATE SET");
                    for (var index = 0; index < dataColumns.Count; index++)
                    {
                        builder.AppendLine($"    dest.{_dialect.QuoteIdentifier(dataColumns[index])} = src.{_dialect.QuoteIdentifier(dataColumns[index])}{(index < dataColumns.Count - 1 ? "," : string.Empty)}");
                    }
                }
                builder.AppendLine("WHEN NOT MATCHED THEN INSERT (" + string.Join(", ", columnNames.Select(name => _dialect.QuoteIdentifier(name))) + ")");
                builder.AppendLine("    VALUES (" + string.Join(", ", columnNames.Select(name => "src." + _dialect.QuoteIdentifier(name))) + ");");
                break;
        }
    }

    /// <summary>
    /// Nothing is written per row; the task completes at once.
    /// </summary>
    public Task WriteRowAsync(IDictionary<string, object> row, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task FlushAsync(CancellationToken cancellationToken)
    {
        return _writer.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Disposing the writer flushes any remaining buffered text before closing the stream.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _writer.DisposeAsync().ConfigureAwait(false);
    }
}
