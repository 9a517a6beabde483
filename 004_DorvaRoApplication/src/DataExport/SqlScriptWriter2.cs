using System.Data.Common;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using Resources;

namespace DataExport;

internal sealed class SqlScriptWriter2 : IRowWriter, IAsyncDisposable
{
    private readonly StreamWriter _writer;
    private readonly string _objectName;
    private readonly string _keyColumn;
    private readonly ExportManifest _context;

    public bool NeedsRows => false;

    public SqlScriptWriter2(
        Stream stream,
        string objectName,
        string keyColumn,
        ExportManifest context)
    {
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = LocalizedStrings.GetLineTerminator() };
        _objectName = objectName ?? LocalizedStrings.GetDefaultName();
        _keyColumn = keyColumn ?? LocalizedStrings.GetDefaultName();
        _context = context;
    }

    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken cancel)
    {
        var (schemaName, shortName, constraintName) = IdentifierNaming.SplitQualifiedName(_objectName);
        var keyColumns = columns.Where(c => c.IsPrimaryKey).ToList();
        if (keyColumns.Count == 0) keyColumns = columns.Where(c => c.ColumnName.Equals(_keyColumn, StringComparison.OrdinalIgnoreCase)).ToList();
        var rowId = keyColumns.Count == 1 && keyColumns[0].IsIdentity && SqlTypeMapper.IsPlainSqlType(keyColumns[0])
            ? keyColumns[0] : null;
        var otherColumns = columns.Where(c => !ReferenceEquals(c, rowId)).ToList();

        var constraints = new List<string>();
        if (constraintName != null) constraints.Add(LocalizedStrings.GetStringEntry4506() + constraintName);
        if (rowId != null && IdentifierNaming.IsValidIdentifier(rowId.ColumnName))
            constraints.Add(LocalizedStrings.GetStringEntry4507() + rowId.ColumnName);
        else if (otherColumns.Any(c => c.ColumnName.Equals(LocalizedStrings.GetStringEntry4505(), StringComparison.OrdinalIgnoreCase)))
            constraints.Add(LocalizedStrings.GetStringEntry4507() + IdentifierNaming.CreateUniqueColumnName(otherColumns));

        var plain = SqlTypeMapper.IsBooleanDatabaseType(_context.SourceDatabaseType);
        var names = IdentifierNaming.AssignUniqueColumnNames(otherColumns);

        var sb = new StringBuilder();
        ReportWriter.WriteSection(sb, LocalizedStrings.GetStringEntry4508(), _context,
            LocalizedStrings.GetStringEntry4509() + schemaName + LocalizedStrings.GetNameSeparator() + shortName,
            $"{LocalizedStrings.GetStringEntry4510()}{schemaName.Replace('.', '/')}{LocalizedStrings.GetCommentNameSeparator()}{shortName}{LocalizedStrings.GetStringEntry4511()}",
            false);
        var batchScript = SqlBatchBuilder.BuildScript(schemaName, shortName, otherColumns.Select(c => names[c]).ToList());
        sb.AppendLine(batchScript == null ? LocalizedStrings.GetStringEntry4512() : LocalizedStrings.GetStringEntry4514());
        sb.AppendLine(LocalizedStrings.GetStringEntry4515());
        sb.Append(LocalizedStrings.GetStringEntry4513()).Append(schemaName).Append(LocalizedStrings.GetNameSeparator()).Append(shortName).Append(LocalizedStrings.GetStringEntry4516());
        if (constraints.Count > 0) sb.Append(LocalizedStrings.GetNoteListPrefix()).Append(string.Join(LocalizedStrings.GetListSeparator(), constraints)).Append(LocalizedStrings.GetStringEntry4517());
        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.GetBlockStart());
        sb.AppendLine();

        if (rowId != null)
        {
            sb.Append(LocalizedStrings.GetStringEntry4518()).Append(rowId.ColumnName.ReplaceLineEndings(LocalizedStrings.GetEscapedLineEnding())).Append(LocalizedStrings.GetStringEntry4519()).Append(rowId.DataType).AppendLine(LocalizedStrings.GetStringEntry4520());
            sb.AppendLine();
        }

        foreach (var column in otherColumns)
        {
            var notes = new List<string>();
            if (!column.IsNullable && !SqlTypeMapper.IsTypeWithPrefix(column, plain)) notes.Add(LocalizedStrings.GetStringEntry4521());
            if (IdentifierNaming.IsValidIdentifier(column.ColumnName) && !column.ColumnName.Equals(names[column], StringComparison.Ordinal))
                notes.Add(LocalizedStrings.GetStringEntry4522() + column.ColumnName);
            sb.Append(LocalizedStrings.GetStringEntry4523()).Append(names[column]).Append(LocalizedStrings.GetStringEntry4524()).Append(SqlTypeMapper.BuildSqlTypeDeclaration(column, plain));
            if (notes.Count > 0) sb.Append(LocalizedStrings.GetNoteListPrefix()).Append(string.Join(LocalizedStrings.GetListSeparator(), notes)).Append(LocalizedStrings.GetStringEntry4517());
            sb.AppendLine(LocalizedStrings.GetColumnTerminator());
            sb.AppendLine();
        }

        var omitted = keyColumns.Where(c =>
            !ReferenceEquals(c, rowId) && !SqlTypeMapper.IsTypeWithPrefix(c, plain)).ToList();
        if (omitted.Count > 0)
        {
            var omittedName = omitted.Count == 1 ? names[omitted[0]] : LocalizedStrings.GetListOpening() + string.Join(LocalizedStrings.GetListSeparator(),
                omitted.Select(c => names[c])) + LocalizedStrings.GetListClosing();
            sb.Append(LocalizedStrings.GetStringEntry4525()).Append(IdentifierNaming.CreateUniqueName(names.Values))
                .Append(LocalizedStrings.GetStringEntry4526()).Append(omittedName).AppendLine(LocalizedStrings.GetStringEntry4527());
            sb.AppendLine();
        }

        if (batchScript != null) sb.Append(batchScript).AppendLine();

        sb.AppendLine(LocalizedStrings.GetBlockEnd());
        await _writer.WriteAsync(sb.ToString()).ConfigureAwait(false);
    }

    public Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken cancel) => Task.CompletedTask;

    public Task FlushAsync(CancellationToken cancel) => _writer.FlushAsync(cancel);

    public async ValueTask DisposeAsync() => await _writer.DisposeAsync().ConfigureAwait(false);
}
