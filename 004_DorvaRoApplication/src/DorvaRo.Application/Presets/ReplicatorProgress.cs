/*
 * Reports one table's position in a run, with optional sync or completion details.
 */
using System;

using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Application.Presets;

public sealed record ReplicatorProgress(
    int Index,
    int Count,
    ReplicatorTable Table,
    SyncProgress? Sync = null,
    ReplicatorTableDone? Done = null
);
