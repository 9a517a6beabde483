/*
 * Declares four named constants with implicit values zero through three, Php first.
 */
namespace ApiCompatibility;

internal enum SourceLanguage
{
    Php,
    CSharp,
    NodeJs,
    Java,
}
