/*
 * Three message levels, Info through Error, numbered zero to two.
 */
namespace DorvaRo.Domain.Interfaces;

public enum ComparePhaseKind
{
    Info,
    Warning,
    Error
}
