namespace ApiCompatibility;

/// <summary>One lexical token of a SQL text: its kind and its span [Start, End) in the text; <c>Closed</c> is false
/// for a string, quoted name or block comment the text ends inside.</summary>
internal readonly record struct SqlToken(TokenKind Kind, int Start, int End, bool Closed);
