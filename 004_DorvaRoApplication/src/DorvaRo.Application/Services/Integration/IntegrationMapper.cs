using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services.Integration;

/// <summary>One record shaped by a mapping: the values by target and what is wrong with it.</summary>
public sealed record IntegrationMappedRecord(IReadOnlyDictionary<string, object?> Values, IReadOnlyList<string> Errors)
{
    public bool IsValid => Errors.Count == 0;
}

/// <summary>A field mapping applied to single records outside a run, exactly as a run shapes them (transforms,
/// declared type, required check): the transform editor's live sample. A malformed transform throws
/// <see cref="IntegrationConfigException"/> when the mapper is built.</summary>
public sealed class IntegrationMapper
{
    private readonly IntegrationService.Shaper _shaper;

    public IntegrationMapper(IReadOnlyList<IntegrationFieldMap> mapping) =>
        _shaper = new IntegrationService.Shaper(new IntegrationDefinition { Mapping = mapping.ToList() }, hideIdentifying: false);

    public IntegrationMappedRecord Map(IDictionary<string, object?> record, long recordNumber, string runId)
    {
        var (values, errors) = _shaper.Shape(record, new TransformContext(recordNumber, runId));
        return new IntegrationMappedRecord(values, errors);
    }
}
