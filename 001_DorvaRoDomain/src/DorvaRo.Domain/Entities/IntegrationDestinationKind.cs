using System.Text.Json.Serialization;

namespace DorvaRo.Domain.Entities;

/// <summary>Kind of a delivery destination; stored with its enumerator name.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<IntegrationDestinationKind>))]
public enum IntegrationDestinationKind
{
    /// <summary>
    /// Stored by enumerator name through the string converter; renaming a member makes saved
    /// destinations of that kind unreadable, while reordering is harmless.
    /// </summary>
    Rest,
    Kafka,
    Redpanda,
    Pulsar,
    RabbitMq,
    /// <summary>WS-* SOAP envelope POST; the action is configured per destination.</summary>
    Soap,
    /// <summary>gRPC over HTTP/2 with protobuf framing - calls a unary method.</summary>
    Grpc,
    DatabaseProcedure,
    /// <summary>Writes rows straight into a table; column mapping is named, order is free.</summary>
    DatabaseTable,
    /// <summary>Writes the delivered values into a file on a mapped network share or any local path.</summary>
    File
}
