namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// One SOAP operation read from a WSDL document: what is needed to build and send a request to it.
/// </summary>
public sealed record WsdlOperation(
    string Name,
    string SoapVersion,
    string SoapAction,
    string Element,
    string Namespace,
    string Address,
    bool QualifyChildren,
    string Style,
    IReadOnlyList<string> RequestFields)
{
    /// <summary>
    /// Parse always sets Port, falling back to the binding name; this default applies only to
    /// instances built elsewhere.
    /// </summary>
    public string Port { get; init; } = Resources.LocalizedStrings.h();
}
