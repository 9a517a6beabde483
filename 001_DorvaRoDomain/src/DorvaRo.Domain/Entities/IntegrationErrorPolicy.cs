using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>What the pipeline does when a record or batch fails to deliver.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<IntegrationErrorPolicy>))]
public enum IntegrationErrorPolicy
{
    /// <summary>Stop the run and park the pipeline until the user resumes it.</summary>
    Stop,
    /// <summary>Log the failure and continue with the next record or batch.</summary>
    Skip,
}
