/*
 * Records one table's finished outcome, with counts of rows inserted and updated.
 */
using System;

namespace DorvaRo.Application.Presets;

public sealed record ReplicatorTableDone(
    int Index,
    ReplicatorTable Table,
    bool Success,
    long Total,
    long Inserted,
    long Updated,
    string Message
);
