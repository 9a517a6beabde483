/*
 * Declares two named constants, Merge as zero and Ddl as one.
 */
namespace ApiCompatibility;

internal enum ScriptKind
{
    Merge,
    Ddl,
}
