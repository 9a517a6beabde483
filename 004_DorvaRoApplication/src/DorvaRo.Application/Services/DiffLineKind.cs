/*
 * Declares six public constants; Plain is zero and so each default value.
 */
namespace DorvaRo.Application.Services;

public enum DiffLineKind
{
    Plain,
    Head,
    Rule,
    Ok,
    Warn,
    Hint,
}
