/*
 * Two shapes carry an integration run's counts: IntegrationProgress is an immutable snapshot with
 * an optional message and error flag, and IntegrationRunResult holds the final outcome with
 * duration and log paths.
 */
namespace DorvaRo.Application.Services.Integration;

public sealed record IntegrationProgress(
    long Read,
    long Invalid,
    long Confirmed,
    long Rejected,
    long Unknown,
    long NotSent,
    string? Message = null,
    bool IsError = false);

public sealed class IntegrationRunResult
{
    /// <summary>
    /// Defaults to an empty string, not null, when the creator does not set it.
    /// </summary>
    public string RunId { get; init; } = string.Empty;
    public bool Success { get; init; }
    public bool Cancelled { get; init; }
    public long Read { get; init; }
    public long Invalid { get; init; }
    public long Confirmed { get; init; }
    public long Rejected { get; init; }
    public long Unknown { get; init; }
    public long NotSent { get; init; }
    public TimeSpan Duration { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Both log paths stay null unless set.
    /// </summary>
    public string? ErrorLogPath { get; init; }
    public string? LogPath { get; init; }
}
