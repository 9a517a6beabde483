/*
 * Connects to InterSystems IRIS or Caché databases through the CacheClient ADO.NET types and lists
 * their user tables and columns. BuildConnectionString turns a profile into a keyword string,
 * either from a raw string or from checked fields, and CreateConnection wraps that string in a
 * CacheConnection. The schema methods open connections through the base class's
 * OpenConnectionAsync. The constructor's type argument feeds both SupportedType and the
 * IrisDialect that quotes identifiers.
 */
using System.Data.Common;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Dialects;
using InterSystems.Data.CacheClient;
using Microsoft.Extensions.Logging;
using DorvaRo.Localization;

namespace DorvaRo.Infrastructure.Providers;

/// <summary>
/// Provider for InterSystems IRIS and Caché databases.
///
/// Connection string format:
///   Server=host;Port=1972;Namespace=DBNAME;User ID=username;Password=password
///
/// Both use the same CacheConnection/CacheCommand/CacheDataReader ADO.NET wrapper.
/// </summary>
public class CacheProvider(DatabaseType type = DatabaseType.Cache) : DatabaseProviderBase
{
    private readonly IrisDialect _dialect = new(type);
    /// <summary>
    /// These characters could end or reshape a keyword=value pair, so a host, namespace, user or
    /// password containing any of them rejects the profile.
    /// </summary>
    private static readonly char[] CacheUnsafeChars = { ';', '=', '"', '\'' };

    public override DatabaseType SupportedType => type;
    public override ISqlDialect GetDialect() => _dialect;

    /// <summary>
    /// Matched on message text with an ordinal, case-sensitive search, so a message with different
    /// casing is not recognized.
    /// </summary>
    protected override bool IsUniqueViolation(Exception ex)
        => ex.Message.Contains("dup_key_violation", StringComparison.Ordinal);

    /// <summary>
    /// Any message containing "not found" counts, which makes GetColumnsAsync return an empty list
    /// instead of throwing.
    /// </summary>
    private static bool IsIgnorableColumnsError(Exception ex)
        => ex.Message.Contains("not found", StringComparison.Ordinal);

    // ═══════════════════════════════════════════════════════════════════
    // CONNECTION
    // ═══════════════════════════════════════════════════════════════════

    public override string BuildConnectionString(ConnectionProfile profile)
    {
        // Raw strings bypass the unsafe-character check; they are only trimmed before ExtraParams
        // are appended.
        if (profile.UsesRaw)
            return AppendToCs(profile.RawConnectionString.Trim(), profile.ExtraParams);

        // A port of zero or less falls back to the default for profile.Type, not the constructor's
        // type.
        var port = profile.Port > 0 ? profile.Port : DatabaseTypeInfo.DefaultPort(profile.Type);
        // Namespace wins over DatabaseName, and "USER" is used when both are blank. For example,
        // Namespace "  " with DatabaseName " SAMPLES " yields "SAMPLES".
        var ns   = !string.IsNullOrWhiteSpace(profile.Namespace)    ? profile.Namespace!.Trim()
                 : !string.IsNullOrWhiteSpace(profile.DatabaseName) ? profile.DatabaseName.Trim() : "USER";

        // Guard against ADO.NET keyword injection via unsecured fields
        foreach (var v in new[] { profile.Host, ns, profile.Username, profile.Password })
            if (v?.IndexOfAny(CacheUnsafeChars) >= 0)
                throw new InvalidOperationException(Localizer.T("cache_invalid_chars"));

        var cs = $"Server={profile.Host};Port={port};Namespace={ns};User ID={profile.Username};Password={profile.Password};";
        return AppendToCs(cs, profile.ExtraParams);
    }

    public override DbConnection CreateConnection(ConnectionProfile profile)
        => new CacheConnection(BuildConnectionString(profile));

    /// <summary>
    /// Guids are sent as their string form and booleans as 1 or 0; every other value goes to the
    /// base coercion.
    /// </summary>
    protected override object? CoerceValue(object? value) => value switch
    {
        Guid g  => g.ToString(),
        bool b  => b ? 1 : 0,
        _       => base.CoerceValue(value)
    };

    // ═══════════════════════════════════════════════════════════════════
    // SCHEMA
    // ═══════════════════════════════════════════════════════════════════

    /// <summary>
    /// IRIS/Cache: tables live in INFORMATION_SCHEMA.TABLES (same as SQL-92 providers).
    /// We surface all non-system schemas, excluding ISC_* and INFORMATION_SCHEMA.
    /// </summary>
    public override async Task<List<TableInfo>> GetTablesAsync(
        ConnectionProfile profile, CancellationToken ct = default)
    {
        var tables = new List<TableInfo>();
        using var conn = await OpenConnectionAsync(profile, ct).ConfigureAwait(false);
        // Inside NOT IN, '%SYS' is compared literally. In the LIKE patterns, however, '%ISC%'
        // drops any schema containing ISC anywhere in its name.
        using var cmd  = CreateCommand(conn, """
            SELECT TABLE_NAME, TABLE_SCHEMA
            FROM   INFORMATION_SCHEMA.TABLES
            WHERE  TABLE_TYPE   = 'BASE TABLE'
              AND  TABLE_SCHEMA NOT IN ('%SYS', 'INFORMATION_SCHEMA', '%Dictionary', 'HSAUDIT', 'CACHELIB')
              AND  TABLE_SCHEMA NOT LIKE '%ISC%'
              AND  TABLE_SCHEMA NOT LIKE 'rdm%'
              AND  TABLE_NAME   NOT LIKE '%Dictionary%'
              AND  TABLE_NAME   NOT LIKE 'INFORMATION_SCHEMA%'
            ORDER  BY TABLE_SCHEMA, TABLE_NAME
            """, null);
        using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // A DBNull converts to an empty string, which the check below skips. "Unknown" appears
            // only when GetValue returns null.
            var name   = reader.GetValue(reader.GetOrdinal("TABLE_NAME"))?.ToString() ?? "Unknown";
            var schema = reader.GetOrdinal("TABLE_SCHEMA");
            // A null or blank schema is stored as null rather than as an empty string.
            var sName  = reader.IsDBNull(schema) ? null : reader.GetValue(schema)?.ToString();
            if (!string.IsNullOrWhiteSpace(name))
                tables.Add(new TableInfo { TableName = name, SchemaName = string.IsNullOrWhiteSpace(sName) ? null : sName });
        }
        return tables;
    }

    public override async Task<List<ColumnSchema>> GetColumnsAsync(
        ConnectionProfile profile, DataOrigin source, CancellationToken ct = default)
    {
        if (source.IsQuery) return await GetQueryColumnsAsync(profile, source, ct).ConfigureAwait(false);
        // The whole table name is quoted as a single identifier and passed as a query, so table
        // columns are discovered the same way as query columns.
        var ds = new DataOrigin("SELECT * FROM " + _dialect.QuoteIdentifier(source.Text), true);
        // Cancellation always propagates, even when its message happens to contain "not found".
        try { return await GetQueryColumnsAsync(profile, ds, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException && IsIgnorableColumnsError(ex)) { return new(); }
    }
}
