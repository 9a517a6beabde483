/*
 * Declares nine public constants; KeepOriginal is zero, so a default value selects it.
 */
namespace DorvaRo.Application.Services;

public enum ObfuscationTreatment
{
    KeepOriginal,
    ByType,
    KeepFirst,
    Fixed,
    Template,
    Hash,
    Digits,
    Email,
    Null,
}
