using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>How an incremental pipeline continues across runs.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<IntegrationResumeMode>))]
public enum IntegrationResumeMode
{
    /// <summary>Start each run after the last checkpoint, or with the configured initial value the first time.</summary>
    Continue,
    /// <summary>Ignore the checkpoint and restart from the configured initial value (or the beginning).</summary>
    FromStart,
    /// <summary>Do not read or write a checkpoint; read everything the operation returns.</summary>
    Stop,
}
