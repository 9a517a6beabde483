/*
 * Declares three named constants, Dto through Mapper, valued zero to two.
 */
namespace ApiCompatibility;

internal enum MappingKind
{
    Dto,
    Model,
    Mapper,
}
