/*
 * Immutable records describe proto service methods and message fields, and derive a method's
 * qualified name, whether it is unary, and whether a field is a map.
 */
namespace DorvaRo.Application.Services.Integration;

public sealed record ProtoMethod(
    string Service,
    string Name,
    string InputType,
    string OutputType,
    bool ClientStreaming,
    bool ServerStreaming
)
{
    public string FullName => Service + "." + Name;
    /// <summary>
    /// A method is unary only when neither side streams.
    /// </summary>
    public bool IsUnary => !ClientStreaming && !ServerStreaming;
}

public sealed record ProtoField(
    string Name,
    string JsonName,
    int Number,
    string Type,
    bool Repeated,
    bool Required,
    bool? Packed,
    string? MapKeyType,
    string? MapValueType
)
{
    /// <summary>
    /// Only MapKeyType decides this; MapValueType is not checked.
    /// </summary>
    public bool IsMap => MapKeyType is not null;
}
