/*
 * Public enum naming twelve code languages, including SQL, markup formats and HL7.
 */
namespace DorvaRo.UI.Controls;

public enum CodeLang
{
    Sql,
    CSharp,
    Rust,
    Go,
    JavaScript,
    Php,
    Html,
    ObjectScript,
    Shell,
    Json,
    Xml,
    Hl7
}
