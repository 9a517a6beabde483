namespace DorvaRo.Domain.Entities;

/// <summary>The file the data generator runner writes per table.</summary>
public enum DataGenFileKind
{
    /// <summary>
    /// One file is written per table, so three tables with Csv give three files.
    /// </summary>
    SqlInsert,
    Csv,
    Json,
    SqliteDatabase,
}
