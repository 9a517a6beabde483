namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// A JSON value that is already serialised text. It is released verbatim, with no further escaping.
/// </summary>
/// <remarks>Equality is value equality on the text.</remarks>
public sealed record RawJson(string Text)
{
    /// <summary>The serialised text this value releases verbatim.</summary>
    public override string ToString() => Text;
}
