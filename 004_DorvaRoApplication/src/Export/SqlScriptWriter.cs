/*
 * Produces a SQL script for one exported object instead of row data: NeedsRows is false and
 * WriteRowAsync ignores rows, so all output comes from WriteColumnsAsync. That method builds the
 * whole script in a StringBuilder and writes it to the StreamWriter in one call. The script holds
 * a report section header, a type definition with one line per column, and then routine bodies.
 * MapDatabaseType, applied to the dialect's target type, picks between the CRUD and repository
 * generators. Callers flush through FlushAsync and release the writer, and with it the stream, by
 * disposing.
 */
using System.Data.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace Export;

/// <summary>
/// Writes a SQL script with a type definition for the object's columns
/// and generated routines for the target dialect; rows are not written.
/// </summary>
internal sealed class SqlScriptWriter : ApiCompatibility.IRowWriter, IAsyncDisposable
{
    private readonly StreamWriter _writer;
    private readonly string _typeName;
    private readonly string _table;
    private readonly string _keyColumn;
    private readonly ISqlDialect _dialect;
    private readonly ApiCompatibility.ExportManifest _context;

    public bool NeedsRows => false;

    public SqlScriptWriter(Stream stream, string objectName, string keyColumn, ISqlDialect dialect, ApiCompatibility.ExportManifest context)
    {
        // Passing true to UTF8Encoding makes the writer emit a byte order mark before the first
        // character.
        _writer = new StreamWriter(stream, new UTF8Encoding(true)) { NewLine = Resources.LocalizedStrings.Bi() };
        _typeName = ApiCompatibility.IdentifierFormatter.ToPascalCase(objectName);
        _table = objectName;
        _keyColumn = keyColumn;
        _dialect = dialect;
        _context = context;
    }

    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
    {
        // A null result means the target type is not listed in MapDatabaseType. The same value
        // sets the header label, the header flag and the choice of generator below.
        string sys = MapDatabaseType(_dialect.TargetType);

        var sb = new StringBuilder();
        ApiCompatibility.ReportWriter.WriteSection(sb, Resources.LocalizedStrings.uH(), _context, Resources.LocalizedStrings.GetStringEntry4532() + _typeName, sys == null ? Resources.LocalizedStrings.GetStringEntry4534() : Resources.LocalizedStrings.GetStringEntry4533(), sys != null);

        sb.AppendLine(Resources.LocalizedStrings.GetStringEntry4535());
        sb.AppendLine(Resources.LocalizedStrings.GetStringEntry4536());
        sb.AppendLine(Resources.LocalizedStrings.GetStringEntry4537());
        sb.AppendLine(Resources.LocalizedStrings.GetStringEntry4538());

        sb.AppendLine($"{Resources.LocalizedStrings.GetStringEntry4539()}{_typeName}{Resources.LocalizedStrings.xo()}");
        // Each column becomes one line, with its name passed through ToSafeIdentifier and its type
        // taken from MapColumnType.
        foreach (var col in columns)
            sb.AppendLine($"{Resources.LocalizedStrings.xQ()}{ApiCompatibility.IdentifierFormatter.ToSafeIdentifier(col.ColumnName)}{Resources.LocalizedStrings.gl()}{ApiCompatibility.ColumnTypeMapper2.MapColumnType(col)}{Resources.LocalizedStrings.CV()}");
        sb.AppendLine(Resources.LocalizedStrings.gU());

        // Only generate routine bodies when there are columns
        if (columns.Count > 0)
        {
            var generator = new ApiCompatibility.CrudScriptBuilder2(_dialect, _table, _keyColumn, _typeName, columns);
            sb.AppendLine();

            // For example, PostgreSql and TimescaleDb map to a value and get the CRUD script,
            // while any unlisted type gets the repository script.
            if (sys == null)
            {
                generator.AppendRepositoryScript(sb);
            }
            else
            {
                generator.AppendCrudScript(sb);
            }
        }

        // StreamWriter buffers this text, so it may not reach the stream until FlushAsync or
        // disposal.
        await _writer.WriteAsync(sb.ToString()).ConfigureAwait(false);
    }

    /// <summary>
    /// Rows are discarded, which matches NeedsRows being false.
    /// </summary>
    public Task WriteRowAsync(IDictionary<string, object> row, CancellationToken ct) => Task.CompletedTask;

    public Task FlushAsync(CancellationToken ct) => _writer.FlushAsync(ct);

    public async ValueTask DisposeAsync() => await _writer.DisposeAsync().ConfigureAwait(false);

    /// <summary>
    /// Returns null for every database type without a case.
    /// </summary>
    internal static string MapDatabaseType(DatabaseType databaseType)
    {
        return databaseType switch
        {
            DatabaseType.OracleDatabase => Resources.LocalizedStrings.anz(),
            DatabaseType.SqlServer => Resources.LocalizedStrings.aOA(),
            DatabaseType.PostgreSql or DatabaseType.TimescaleDb => Resources.LocalizedStrings.uC(),
            DatabaseType.MySql => Resources.LocalizedStrings.aOa(),
            DatabaseType.Sqlite => Resources.LocalizedStrings.uD(),
            _ => null,
        };
    }
}
