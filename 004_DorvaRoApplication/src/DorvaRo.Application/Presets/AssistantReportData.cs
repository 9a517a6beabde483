/*
 * Immutable records holding what an assistant run report needs: version, goal, start and optional
 * end time, source and target profiles, option name/value pairs, per-item source/target/result
 * rows, summary, file, CLI command, log and optional user.
 */
using System;
using System.Collections.Generic;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Presets;

public sealed record AssistantReportRow(string Source, string Target, string Result);

public sealed record AssistantReportData(
    string AppVersion,
    string Goal,
    DateTime Start,
    DateTime? End,
    ConnectionProfile Source,
    ConnectionProfile Target,
    IReadOnlyList<(string Name, string Value)> Options,
    IReadOnlyList<AssistantReportRow> Rows,
    string Summary,
    string File,
    string CliCommand,
    IReadOnlyList<string> Log,
    string? User = null);
