/*
 * Six sync modes, numbered zero to five in declared order.
 */
namespace DorvaRo.Domain.Entities;

public enum SyncMode
{
    InsertOnly,
    InsertNew,
    Upsert,
    UpdateOnly,
    ForceLoad,
    Postback
}
