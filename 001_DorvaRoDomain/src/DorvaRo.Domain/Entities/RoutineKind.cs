/*
 * Two routine kinds, Procedure numbered zero and Function one.
 */
namespace DorvaRo.Domain.Entities;

public enum RoutineKind
{
    Procedure,
    Function
}
