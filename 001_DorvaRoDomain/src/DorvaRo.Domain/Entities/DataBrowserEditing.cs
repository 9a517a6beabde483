namespace DorvaRo.Domain.Entities;

/// <summary>
/// The kind of edit staged on a data-browser row.
/// </summary>
public enum DataEditKind
{
    /// <summary>A row to insert.</summary>
    Insert,

    /// <summary>An existing row to update.</summary>
    Update,

    /// <summary>An existing row to delete.</summary>
    Delete,
}

/// <summary>
/// One uncommitted edit to a data-browser row: an insert, an update, or a delete,
/// tagged with its <see cref="Kind"/>.
///
/// <para>
/// <b>Immutability.</b> The record is a snapshot — its properties never
/// change after construction. The <see cref="Original"/> /
/// <see cref="Values"/> dictionaries are not defensively copied.
/// </para>
/// </summary>
public sealed record DataEdit(
    DataEditKind Kind,
    IDictionary<string, object?> Original,
    IDictionary<string, object?> Values);

/// <summary>
/// A parameterized INSERT/UPDATE/DELETE statement derived from a <see cref="DataEdit"/>.
///
/// <para>
/// <b>Immutability.</b> Snapshot — never mutated after construction.
/// </para>
/// </summary>
public sealed record DataEditStatement(
    DataEditKind Kind,     // Insert | Update | Delete
    string Sql,
    IReadOnlyList<(string Name, object? Value)> Parameters,
    string Preview);
