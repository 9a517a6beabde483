/*
 * Declares four named constants, Insert zero through BulkInsert three, in order.
 */
namespace ApiCompatibility;

internal enum WriteMode
{
    Insert,
    Update,
    InIdList,
    BulkInsert,
}
