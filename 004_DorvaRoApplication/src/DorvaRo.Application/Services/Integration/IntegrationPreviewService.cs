namespace DorvaRo.Application.Services.Integration;

public sealed record IntegrationPreviewItem(long RecordNumber, string PayloadJson, IReadOnlyList<string> Errors);
