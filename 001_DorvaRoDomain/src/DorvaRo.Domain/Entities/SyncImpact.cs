namespace DorvaRo.Domain.Entities;

/// <summary>What a sync mode does to the target table, as flags: the profile access rules and the
/// confirmations read it before a run.</summary>
public readonly record struct SyncImpact(bool Inserts, bool Updates, bool DeletesAll)
{
    /// <summary>True when the run writes to the target at all.</summary>
    public bool Writes => Inserts || Updates || DeletesAll;

    public static SyncImpact Of(SyncMode mode) => mode switch
    {
        SyncMode.InsertOnly or SyncMode.InsertNew => new(true, false, false),
        SyncMode.Upsert or SyncMode.Postback => new(true, true, false),
        SyncMode.UpdateOnly => new(false, true, false),
        SyncMode.ForceLoad => new(true, false, true),
        _ => default
    };
}
