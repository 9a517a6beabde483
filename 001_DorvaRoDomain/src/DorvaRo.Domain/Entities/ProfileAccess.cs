namespace DorvaRo.Domain.Entities;

/// <summary>What the saved connection profile may do: an all-access profile backs up,
/// updates or generates data, while read-only and write-without-delete profiles
/// synchronize data without removing it.</summary>
public enum ProfileAccess
{
    /// <summary>Not discovered yet.</summary>
    Unknown,
    /// <summary>Only reads the database.</summary>
    ReadOnly,
    /// <summary>Inserts and updates, but does not delete.</summary>
    Write,
    /// <summary>Inserts, updates and deletes.</summary>
    WriteDelete
}
