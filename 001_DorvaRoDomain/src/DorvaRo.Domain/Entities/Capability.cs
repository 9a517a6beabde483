/*
 * Enumerates the license-gated features. No values are assigned, so each member's number follows
 * its position and inserting one shifts every later number.
 */
namespace DorvaRo.Domain.Entities;

/// <summary>The gated Server features, in catalogue order.</summary>
public enum Capability
{
    UnlimitedRows,
    Replicator,
    CompareData,
    DataGen,
    Masking,
    NoSql,
    ExportAllFormats,
    WizardRun,
    History,
    SendData,
    Jobs,
    Cli,
    ScheduledTasks,
    ReferenceBenchmark,
    EngineQueues,
    EngineService,
    Api,
    Mcp,
    HealthData,
    Updates,
    Logs,
}
