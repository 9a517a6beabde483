namespace DorvaRo.Domain.Entities;

public enum TargetNoticeKind
{
    /// <summary>
    /// Values run from ActiveTriggers 0 to Encryption 8; kinds appended at the end keep the earlier
    /// numbers.
    /// </summary>
    ActiveTriggers,
    TriggerGeneratorBehind,
    GeneratedAlways,
    CompressedChunks,
    BulkLoadFallback,
    /// <summary>Other tables hold foreign keys to this one, so its rows cannot simply be cleared.</summary>
    InboundForeignKey,
    /// <summary>LOB columns: written row by row, slower than the other columns.</summary>
    Lob,
    /// <summary>A LOB value larger than the target column can take.</summary>
    LobCapacity,
    /// <summary>Encrypted columns or tablespace on the target.</summary>
    Encryption
}
