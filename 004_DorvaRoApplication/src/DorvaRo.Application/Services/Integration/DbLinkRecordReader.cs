using System.Data;
using System.Data.Common;
using Odbc = System.Data.Odbc;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

#pragma warning disable CA1416 // OleDb is Windows-only; checked at runtime before use
using OleDb = System.Data.OleDb;

namespace DorvaRo.Application.Services.Integration;

/// <summary>Streams rows from a database source for the integration executor, using the generic
/// .NET ODBC and OLE DB providers.</summary>
public static class DbLinkRecordReader
{
    /// <summary>Opens the provider connection for a database source kind (caller disposes).</summary>
    public static DbConnection Open(IntegrationSourceKind kind, string connection)
    {
        var conn = kind switch
        {
            IntegrationSourceKind.Odbc => (DbConnection)new Odbc.OdbcConnection(connection),
            IntegrationSourceKind.OleDb when OperatingSystem.IsWindows() => new OleDb.OleDbConnection(connection),
            IntegrationSourceKind.OleDb => throw new PlatformNotSupportedException(Localizer.T("OLE DB sources are supported on Windows only.")),
            _ => throw new InvalidOperationException("Unsupported database source kind: " + kind),
        };
        // On a failed Open the connection is disposed here so nothing leaks; on success the caller
        // owns it.
        try { conn.Open(); return conn; } catch { conn.Dispose(); throw; }
    }

    /// <summary>The SELECT for a database record source — an administrator-authored query
    /// verbatim, otherwise a bare <c>SELECT * FROM &lt;object&gt;</c>.</summary>
    public static string Select(IntegrationSource s) =>
        s.ObjectKind == SourceKind.Query ? s.Query : "SELECT * FROM " + s.ObjectName.Trim();

    /// <summary>Streams the source's rows, each a name→value map (DBNull as null).</summary>
    public static async System.Collections.Generic.IAsyncEnumerable<System.Collections.Generic.IDictionary<string, object?>> ReadAsync(
        IntegrationSource s, string connection,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        using var conn = Open(s.Kind, connection);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = Select(s);
        // Zero means no command timeout, so a long read ends only on completion, error or
        // cancellation of ct.
        cmd.CommandTimeout = 0;
        // SequentialAccess: forward-only reading, so large results stream without full buffering.
        // Values are read positionally in the same order the column names were captured.
        using var r = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct).ConfigureAwait(false);
        var names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // Lookup ignores case, so two columns whose names differ only by case share one key
            // and the later column's value is kept.
            var row = new Dictionary<string, object?>(names.Length, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < names.Length; i++)
            {
                var v = r.GetValue(i);
                row[names[i]] = v is DBNull ? null : v;
            }
            yield return row;
        }
    }

    /// <summary>The source's column names. Uses schema-only metadata where the driver provides
    /// it — no rows are returned — else a single-row fetch.</summary>
    public static System.Collections.Generic.List<string> Columns(IntegrationSource s, string connection)
    {
        using var conn = Open(s.Kind, connection);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = Select(s);
        // The schema reader is disposed before the second ExecuteReader, so only one reader is
        // open at a time. A FieldCount of 0 means the driver gave no metadata, so the single-row
        // fetch below supplies the names.
        using (var schemaRead = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
            if (schemaRead.FieldCount > 0)
                return Enumerable.Range(0, schemaRead.FieldCount).Select(schemaRead.GetName).ToList();
        using var reader = cmd.ExecuteReader(CommandBehavior.SingleRow);
        return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
    }

    /// <summary>Tables in the database reachable through a connection — the source object picker.
    /// Keeps entries of the recognised types; orders case-insensitively. Schema-qualified where
    /// the provider reports a schema.</summary>
    public static System.Collections.Generic.List<string> Tables(IntegrationSourceKind kind, string connection)
    {
        using var conn = Open(kind, connection);
        var schema = conn.GetSchema("Tables");
        // Without a TABLE_NAME column there is nothing to list, so this fails rather than
        // returning an empty picker.
        var nameCol = new[] { "TABLE_NAME" }.FirstOrDefault(schema.Columns.Contains)
                      ?? throw new NotSupportedException("This provider does not expose a table list.");
        var typeCol = new[] { "TABLE_TYPE" }.FirstOrDefault(schema.Columns.Contains);
        var schemaCol = new[] { "TABLE_SCHEMA", "SCHEMA_NAME" }.FirstOrDefault(schema.Columns.Contains);
        // With no TABLE_TYPE column every row is kept. A schema "dbo" and table "Orders" give
        // "dbo.Orders", while an empty or DBNull schema gives the bare name. Distinct compares
        // ordinally, so names differing only by case both remain.
        return schema.Rows.Cast<DataRow>()
            .Where(r => typeCol is null
                        || r[typeCol]?.ToString() is "TABLE" or "VIEW")
            .Select(r => schemaCol is { } sc && r[sc] is string sch && sch.Length > 0
                ? $"{sch}.{r[nameCol]}" : $"{r[nameCol]}")
            .Distinct()
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
