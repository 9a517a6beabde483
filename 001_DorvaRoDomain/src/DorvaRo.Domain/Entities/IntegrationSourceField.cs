
/*
 * A source field's name, suggested type and sample value.
 */
namespace DorvaRo.Domain.Entities;

public sealed record IntegrationSourceField(string Name, IntegrationFieldType SuggestedType, string Sample);
