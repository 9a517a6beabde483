/*
 * Declares five public constants; None is zero, so a default value reads as None.
 */
namespace DorvaRo.Application.Services;

public enum BenchIssue
{
    None,
    Blocked,
    Data,
    Alert,
    Code,
}
