/*
 * Three row edit kinds; Insert is zero, Delete is two.
 */
namespace DorvaRo.Domain.Entities;

public enum DataEditKind
{
    Insert,
    Update,
    Delete
}
