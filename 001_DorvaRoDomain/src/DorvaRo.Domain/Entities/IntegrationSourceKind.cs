using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>Kind of an integration source, stored with the enumerator name.</summary>
/// <remarks>A .sql file of INSERT statements is loaded straight into a SQLite file, then queried like any SQLite source.</remarks>
/// <remarks>Odbc reaches any driver installed on the machine by its DSN.</remarks>
[JsonConverter(typeof(JsonStringEnumConverter<IntegrationSourceKind>))]
public enum IntegrationSourceKind
{
    /// <summary>
    /// Stored by name; SqlInsert ends up on the SQLite query path, since its INSERT file is loaded
    /// into SQLite first.
    /// </summary>
    Database,
    Json,
    Csv,
    Excel,
    SqlInsert,
    Sqlite,
    Odbc,
    OleDb
}
