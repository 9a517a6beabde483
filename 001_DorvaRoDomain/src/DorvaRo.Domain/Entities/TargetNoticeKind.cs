namespace DorvaRo.Domain.Entities;

public enum TargetNoticeKind
{
    ActiveTriggers,
    TriggerGeneratorBehind,
    GeneratedAlways,
    CompressedChunks,
    BulkLoadFallback
}
