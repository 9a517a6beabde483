/*
 * Declares four named constants, Php zero through HtmlForm three, in declaration order.
 */
namespace ApiCompatibility;

internal enum TemplateKind
{
    Php,
    Node,
    Html,
    HtmlForm,
}
