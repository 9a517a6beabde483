/*
 * Declares eight named constants, Ws zero through Punct seven, in declaration order.
 */
namespace ApiCompatibility;

internal enum TokenKind
{
    Ws,
    Word,
    Param,
    Str,
    Quoted,
    LineComment,
    BlockComment,
    Punct,
}
