namespace DorvaRo.Application.Services.Integration;

public sealed record IntegrationPreviewItem(long RecordNumber, string PayloadJson, IReadOnlyList<string> Errors)
{
    /// <summary>The record shaped cleanly: the run would send it.</summary>
    public bool IsSuccess => Errors.Count == 0;
}
