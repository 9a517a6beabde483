/*
 * Declares three public constants: Ok zero, Attention one, Blocker two.
 */
namespace DorvaRo.Application.Services;

public enum AssessmentLevel
{
    Ok,
    Attention,
    Blocker,
}
