/*
 * Turns a table's column schema into C# source text and writes it to the given stream as UTF-8
 * with a byte order mark and "\n" line endings. The caller hands the columns over once through
 * WriteColumnsAsync. For MappingKind.Mapper that call emits a mapper class; for MappingKind.Dto it
 * emits an annotated record with a Dto suffix; for any other kind it emits a plain record with a
 * Record suffix. NeedsRows is false and WriteRowAsync does nothing, so row data never reaches the
 * output. FlushAsync and DisposeAsync then push the buffered text out through the single
 * StreamWriter.
 */
using System.Data.Common;
using System.Text;
using ApiCompatibility;
using DorvaRo.Application.Services.Export;
using DorvaRo.Domain.Entities;

namespace DataExport;

/// <summary>
/// Scrive in un file .cs il record C# (o il mapper) ricavato dallo schema della tabella.
/// Le righe della tabella non vengono scritte.
/// </summary>
internal sealed class RecordWriter : IRowWriter, IAsyncDisposable
{
    private readonly StreamWriter    _writer;
    private readonly MappingKind     _kind;
    private readonly string          _objectName;
    private readonly string          _keyColumn;
    private readonly ExportManifest? _context;

    public bool NeedsRows => false;

    /// <summary>
    /// The StreamWriter takes over the stream, so disposing this writer also closes it. The object
    /// name is sanitized once here so that every generated type name (Record, Dto, Mapper) shares
    /// the same base. The key column stays raw because it is compared against raw column names.
    /// </summary>
    public RecordWriter(Stream stream, MappingKind kind, string objectName, string keyColumn, ExportManifest? context)
    {
        _writer     = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)) { NewLine = "\n" };
        _kind       = kind;
        _objectName = IdentifierNames.Sanitize(objectName);
        _keyColumn  = keyColumn;
        _context    = context;
    }

    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
    {
        var header = _kind switch
        {
            MappingKind.Mapper => BuildMapperClass(columns),
            _                  => BuildTableRecord(columns, _kind == MappingKind.Dto),
        };
        await _writer.WriteAsync(header).ConfigureAwait(false);
    }

    private string BuildTableRecord(IReadOnlyList<ColumnSchema> columns, bool isDto)
    {
        var className = isDto ? $"{_objectName}Dto" : $"{_objectName}Record";
        var sb = new StringBuilder();
        ReportWriter.WriteSection(sb, Messages.Get("CSHARP_GENERATE_BY"), _context, $"{(isDto ? "Dto" : "Record")} {_objectName}", "C# record", false);
        sb.AppendLine("// <summary>Generated record code. ACTION: delete if not needed.</summary>");
        if (isDto)
        {
            sb.AppendLine("// <summary>KEY Column is a #primary key columns. Annotation.</summary>");
            sb.AppendLine("// <summary>Null column value flattened to string.Empty. Not null. Annotation.</summary>");
        }
        sb.AppendLine();
        if (isDto) { sb.AppendLine($"/// <summary>Record {_objectName} for API/Frontend DTO.</summary>"); }
        sb.AppendLine($"public sealed record {className}");
        sb.AppendLine("(");
        // Every type is padded to the longest mapped type so the parameter names line up; for
        // example, int and string give a width of 6, so int is written followed by three spaces.
        // With no columns the width is 4, the loop writes nothing and the result is an empty
        // record ().
        var typeWidth = columns.Count == 0 ? 4 : columns.Max(c => ColumnTypeMapper.MapSqlType(c).Length);
        foreach (var column in columns)
        {
            var propType = ColumnTypeMapper.MapSqlType(column);
            var propName = IdentifierNames.Sanitize(column.ColumnName);
            // A column counts as a key when the schema marks it as primary or its name matches the
            // configured key column, ignoring case.
            var isKey    = column.IsPrimaryKey || column.ColumnName.Equals(_keyColumn, StringComparison.OrdinalIgnoreCase);
            if (isDto)
            {
                // For a DTO the key note takes priority over the not-null note, so a non-nullable
                // key column gets only the key annotation.
                if (isKey)               sb.AppendLine("    /// <summary>Primary key column annotation.</summary>");
                else if (!column.IsNullable) sb.AppendLine("    /// <summary>Not nullable value; null flattened.</summary>");
                sb.AppendLine($"    /// <summary>Original: {ScriptWriter2.EscapeCSharpString(column.ColumnName)}</summary>");
            }
            // The reference check leaves the comma off the last column so the parameter list
            // closes cleanly before ");".
            sb.AppendLine($"    {propType.PadRight(typeWidth)} {propName}{(ReferenceEquals(column, columns[columns.Count - 1]) ? "" : ",")}");
            if (isDto)
            {
                sb.AppendLine();
            }
        }
        sb.AppendLine(");");
        return sb.ToString();
    }

    private string BuildMapperClass(IReadOnlyList<ColumnSchema> columns)
    {
        // The Record and Dto types are both generated from the same sanitized column names, so one
        // list serves as parameters and properties in both directions.
        var paramNames = columns.Select(c => IdentifierNames.Sanitize(c.ColumnName)).ToList();
        var schemaParam = _objectName + "Record";
        var resultType  = _objectName + "Dto";
        var sb = new StringBuilder();
        ReportWriter.WriteSection(sb, Messages.Get("CSHARP_GENERATE_BY"), _context, $"Mapper {_objectName}", "C# mapper", false);
        sb.AppendLine("using System.Collections.Generic;");
        sb.AppendLine();
        sb.AppendLine($"/// <summary> Extension mapper: {schemaParam} to {resultType} </summary>");
        sb.AppendLine($"public static class {_objectName}Mapper");
        sb.AppendLine("{");
        // Two extension methods are emitted, Record to Dto and then Dto back to Record, with their
        // method names taken from the message table.
        AppendParamList(sb, Messages.Get("CSHARP_MAPPER_TO_DTO"), resultType, schemaParam, paramNames);
        sb.AppendLine();
        AppendParamList(sb, Messages.Get("CSHARP_MAPPER_TO_ENTITY"), schemaParam, resultType, paramNames);
        sb.AppendLine();
        sb.AppendLine("    /// <summary>Collection helper.</summary>");
        sb.AppendLine($"    public static bool IsEmpty(this IReadOnlyCollection<{schemaParam}> items) => items.Count == 0;");
        sb.AppendLine("}");
        return sb.ToString();
    }

    private static void AppendParamList(StringBuilder sb, string methodNameAttr, string resultType, string selfType, IReadOnlyList<string> paramNames)
    {
        // Each method has an expression body that uses target-typed new with one named argument
        // per column, e.g. "Id: self.Id, Name: self.Name". The last argument has no comma, and
        // with no columns the body becomes "new ()".
        sb.AppendLine($"    public static {resultType} {methodNameAttr}(this {selfType} self)");
        sb.AppendLine("        => new (");
        for (var i = 0; i < paramNames.Count; i++)
        {
            sb.AppendLine($"                {paramNames[i]}: self.{paramNames[i]}{(i < paramNames.Count - 1 ? "," : "")}");
        }
        sb.AppendLine("        );");
    }

    /// <summary>
    /// Rows are accepted and discarded, which matches NeedsRows being false.
    /// </summary>
    public Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken ct) => Task.CompletedTask;
    public Task FlushAsync(CancellationToken ct) => _writer.FlushAsync(ct);

    public async ValueTask DisposeAsync()
    {
        await _writer.DisposeAsync().ConfigureAwait(false);
    }
}
