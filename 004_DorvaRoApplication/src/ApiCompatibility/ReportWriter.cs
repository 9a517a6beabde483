/*
 * Writes plain-text guidance lines about an export into a StringBuilder: the artifact path,
 * generation time, source profile, origin, SQL dialect and run command. WriteSection puts the
 * lines between two identical dash rules, and WriteBlock puts them between a caller-supplied
 * header and footer. Both put the newline argument and a space before every body line. Both read
 * the same lazy iterator, which adds the connection and safety rules only when needsConnection is
 * true.
 */
using System.Globalization;
using System.Text;
using DorvaRo.Domain.Entities;

namespace ApiCompatibility;

internal static class ReportWriter
{
    public static void WriteSection(
        StringBuilder builder,
        string newline,
        ExportManifest context,
        string artifact,
        string runCommand,
        bool needsConnection)
    {
        // The same 76-dash rule both opens and closes the section.
        string rule = new('-', 76);
        builder.AppendLine($"{newline} {rule}");
        foreach (string line in BuildExploreSectionLines(context, artifact, runCommand, needsConnection))
        {
            builder.AppendLine($"{newline} {line}");
        }

        builder.AppendLine($"{newline} {rule}");
    }

    public static void WriteBlock(
        StringBuilder builder,
        string header,
        string newline,
        string footer,
        ExportManifest context,
        string artifact,
        string runCommand,
        bool needsConnection)
    {
        // The header and footer are appended as given, without the prefix that the body lines get.
        builder.AppendLine(header);
        foreach (string line in BuildExploreSectionLines(context, artifact, runCommand, needsConnection))
        {
            builder.AppendLine($"{newline} {line}");
        }

        builder.AppendLine(footer);
    }

    private static IEnumerable<string> BuildExploreSectionLines(
        ExportManifest context,
        string artifact,
        string runCommand,
        bool needsConnection)
    {
        // Read once, so that the display name, dialect and kind lines describe the same database
        // type.
        DatabaseType sourceDatabaseType = context.SourceDatabaseType;

        yield return $"Use exactly this artifact path: {Clean(artifact)}";
        // The "O" round-trip format with the invariant culture gives the same timestamp text on
        // any machine locale.
        yield return $"Generated: {context.GeneratedAt.ToString("O", CultureInfo.InvariantCulture)}.";
        yield return $"Source profile: {Clean(context.SourceProfile)}, environment {Clean(context.SourceEnvironment)}, database type {DatabaseTypeInfo.DisplayName(sourceDatabaseType)}.";
        yield return $"Source origin: {Clean(context.SourceOrigin)}";
        yield return $"Source dialect: this package came from {DatabaseTypeInfo.DisplayName(sourceDatabaseType)}, SQL dialect {SqlDialectName(sourceDatabaseType)}";
        if (needsConnection)
        {
            yield return $"Missing connection rule: if DorvaRo does not already have this database connected for this run, ask the user to provide or select a connection for {DatabaseKindName(sourceDatabaseType)}";
            // The trailing "\n" is not passed through Clean, so this line is followed by an empty
            // line that has no prefix.
            yield return "Safety rule: never change this JSON file. It is source evidence only and may contain unredacted prompt, SQL-body, or log text.\n";
        }

        yield return $"Run or use this exact command for DorvaRo CLI/Desktop workflows: {Clean(runCommand)}";
    }

    private static string SqlDialectName(DatabaseType databaseType)
    {
        // MariaDb shares the MySQL label, and any value not listed falls back to "standard SQL".
        return databaseType switch
        {
            DatabaseType.SqlServer => "T-SQL",
            DatabaseType.PostgreSql => "PostgreSQL SQL",
            DatabaseType.MySql or DatabaseType.MariaDb => "MySQL SQL",
            DatabaseType.OracleDatabase => "Oracle SQL",
            DatabaseType.Sqlite => "SQLite SQL",
            _ => "standard SQL"
        };
    }

    private static string DatabaseKindName(DatabaseType databaseType)
    {
        return databaseType switch
        {
            DatabaseType.SqlServer => "SQL Server",
            DatabaseType.PostgreSql => "PostgreSQL",
            DatabaseType.MySql or DatabaseType.MariaDb => "MySQL",
            DatabaseType.OracleDatabase => "Oracle",
            DatabaseType.Sqlite => "SQLite",
            _ => "the source database"
        };
    }

    private static string Clean(string value)
    {
        // Null becomes empty, and CR and LF become spaces, so a value cannot split its prefixed
        // line. For example, " a\r\nb " becomes "a  b".
        return (value ?? string.Empty)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
    }
}
