
namespace DorvaRo.Domain.Entities;

/// <summary>One source column bound to a destination key.</summary>
public sealed class IntegrationFieldMap
{
    public string Source { get; set; } = "";
    public string Target { get; set; } = "";
    public IntegrationFieldType Type { get; set; }
    public bool Required { get; set; }
    public bool Include { get; set; } = true;
    public string Transforms { get; set; } = "";
}
