namespace DorvaRo.Application.Services.Integration;

public sealed partial class FileSourceProvider
{
    /// <summary>How many records <see cref="ReadColumnNamesAsync"/> samples for the column list.</summary>
    public const int SampleRecords = 200;
}
