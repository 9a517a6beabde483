/*
 * Export stages in order, ending with Completed, Cancelled or Error.
 */
namespace DorvaRo.Domain.Interfaces;

public enum ExportPhase
{
    None,
    Connecting,
    PreparingSchema,
    Counting,
    Writing,
    Completed,
    Cancelled,
    Error
}
