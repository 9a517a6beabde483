using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services.SqlAssist;

/// <summary>The kind of name a caret-position offers: a table in `FROM` / `JOIN`, a qualified column after
/// `t.`, or either while typing the first word; <see cref="None"/> inside a string / comment (never suggest there).</summary>
public enum CompletionKind { None, Table, Column, Any }
