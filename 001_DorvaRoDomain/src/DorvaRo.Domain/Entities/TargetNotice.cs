namespace DorvaRo.Domain.Entities;

/// <summary>Something about the target table that the run should warn of: its kind, the object it
/// concerns (a trigger, a constraint, a column) and, where one exists, the statement behind it.</summary>
public sealed record TargetNotice(TargetNoticeKind Kind, string Name, string? Command);
