/*
 * Declares ten public named constants, Export zero through CloneTable nine.
 */
namespace DorvaRo.Application.Cli;

public enum JobType
{
    Export,
    Insert,
    Clone,
    Status,
    Sync,
    Send,
    Replicate,
    Assess,
    Generate,
    CloneTable,
}
