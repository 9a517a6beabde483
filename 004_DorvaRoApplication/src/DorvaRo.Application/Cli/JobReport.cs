/*
 * Holds the outcome of one CLI job run as an init-only record, deriving its duration and a
 * localized one-line summary from the stored times and counts.
 */
using DorvaRo.Localization;
using System;
using System.Collections.Generic;

namespace DorvaRo.Application.Cli;

public sealed class JobReport
{
    public required JobType Type { get; init; }
    public string Name { get; init; } = string.Empty;
    public required string Source { get; init; }
    public string? Target { get; init; }
    public string? ObjectName { get; init; }
    public string? OutputPath { get; init; }
    public bool Success { get; init; }
    public DateTime StartUtc { get; init; }
    public DateTime EndUtc { get; init; }
    /// <summary>
    /// Negative if EndUtc precedes StartUtc; zero when both keep their default.
    /// </summary>
    public TimeSpan Duration => EndUtc - StartUtc;
    public long RowsProcessed { get; init; }
    public string? Error { get; init; }
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, long> Metrics { get; init; } = new Dictionary<string, long>();
    public IReadOnlyList<string>? Details { get; init; }

    /// <summary>
    /// The arrow and target appear only when Target is non-null, so an empty Target still prints
    /// the arrow; a 1.234-second run shows as "1.23s".
    /// </summary>
    public string OneLine => $"{Type} {(Success ? Localizer.T("success") : Localizer.T("failed"))} : {Source}" + (Target == null ? "" : " -> " + Target) + $" : {RowsProcessed} {Localizer.T("rows")} : {Duration.TotalSeconds:f2}s";
}
