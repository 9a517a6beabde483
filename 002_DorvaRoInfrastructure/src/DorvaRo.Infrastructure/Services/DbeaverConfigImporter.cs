using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.Services;

/// <summary>
/// A DBeaver connection that was not imported, with the reason.
/// </summary>
public sealed record DbeaverSkipped(string Name, DbeaverSkipReason Reason, string Detail);

/// <summary>
/// Outcome of one import: the created profiles, the skipped connections with reasons, and the
/// WithPassword count.
/// </summary>
public sealed record DbeaverImportResult(
    List<ConnectionProfile> Profiles,
    List<DbeaverSkipped>    Skipped,
    int                     WithPassword);
