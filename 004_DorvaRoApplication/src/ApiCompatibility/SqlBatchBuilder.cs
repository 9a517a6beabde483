using System.Globalization;
using System.Text;
using Resources;

namespace ApiCompatibility;

internal static class SqlBatchBuilder
{
    private const int MaxGlobalNameLength = 31;

    public static string? BuildScript(string schemaName, string tableName, IReadOnlyList<string> columnNames)
    {
        var globalName = schemaName + LocalizedStrings.GetNameSeparator() + tableName;
        if (globalName.Length + 1 > MaxGlobalNameLength) return null;

        var helperName = tableName + LocalizedStrings.GetHelperNameSuffix();
        var sb = new StringBuilder();
        sb.AppendLine(LocalizedStrings.GetBatchHeader());
        sb.AppendLine(LocalizedStrings.GetBlockStart());
        sb.Append(LocalizedStrings.GetBatchDeclarationPrefix()).Append(helperName).AppendLine(LocalizedStrings.GetStatementEnd());

        var index = 1;
        foreach (var columnName in columnNames.Prepend(LocalizedStrings.GetFirstBatchItem()))
        {
            sb.Append(LocalizedStrings.GetItemIndexPrefix()).Append(index.ToString(CultureInfo.InvariantCulture)).AppendLine(LocalizedStrings.GetStatementEnd());
            sb.Append(LocalizedStrings.GetItemValuePrefix()).Append(columnName).AppendLine(LocalizedStrings.GetItemValueSuffix());
            sb.AppendLine(LocalizedStrings.GetItemValueSuffix());
            index++;
        }

        sb.AppendLine(LocalizedStrings.GetBatchBodyStart());
        sb.Append(LocalizedStrings.GetGlobalNamePrefix()).Append(globalName).AppendLine(LocalizedStrings.GetGlobalNameSuffix());
        sb.Append(LocalizedStrings.GetHelperReferencePrefix()).Append(helperName).AppendLine(LocalizedStrings.GetHelperReferenceSuffix());
        sb.Append(LocalizedStrings.GetGlobalReferencePrefix()).Append(globalName).AppendLine(LocalizedStrings.GetGlobalReferenceSuffix());
        sb.Append(LocalizedStrings.GetGlobalAssignmentPrefix()).Append(globalName).AppendLine(LocalizedStrings.GetGlobalAssignmentSuffix());
        sb.Append(LocalizedStrings.GetGlobalCleanupPrefix()).Append(globalName).AppendLine(LocalizedStrings.GetGlobalCleanupSuffix());
        sb.AppendLine(LocalizedStrings.GetBatchBodyEnd());
        sb.AppendLine(LocalizedStrings.GetBlockEnd());
        return sb.ToString();
    }
}
