/*
 * Turns WSDL text, fetched over HTTP or HTTPS or read from a local file, into a flat list of
 * WsdlOperation records. ReadAsync only obtains the text: it enforces the size cap, turns
 * transport and file errors into IntegrationConfigException, and then hands the text to Parse.
 * Parse first builds lookup tables from the root's child elements, then walks each SOAP binding's
 * operations, joining them to those tables by local name to choose the wrapper element, namespace,
 * address and request fields. CollectElementNames, Local and ResolvePrefixedNamespace are lookups
 * that only Parse uses.
 */
using System.Xml;
using System.Xml.Linq;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// Downloads (or loads) a WSDL document and enumerates, for every SOAP binding, the
/// operations it declares - with the SOAP action, the request element and its
/// namespace, the endpoint address, the port and the request fields.
///
/// <para>A document that can't be parsed, or with no operations at all, raises
/// <see cref="IntegrationConfigException"/> so the caller can show what went wrong.</para>
/// </summary>
public static class WsdlReader
{
    /// <summary>
    /// Size cap of 8 × 1024 × 1024 bytes, applied both to the HTTP response buffer and to the
    /// length of a local file.
    /// </summary>
    private const int MaxBytes = 8388608;

    /// <summary>
    /// Every element lookup in Parse combines one of these namespaces with a local name, so
    /// elements in any other namespace are ignored.
    /// </summary>
    private static readonly XNamespace Wsdl = Resources.LocalizedStrings.nD();
    private static readonly XNamespace Soap11 = Resources.LocalizedStrings.nd();
    private static readonly XNamespace Soap12 = Resources.LocalizedStrings.nE();
    private static readonly XNamespace Xsd = Resources.LocalizedStrings.ne();

    /// <summary>Reads a WSDL from a URL or local path.</summary>
    public static async Task<IReadOnlyList<WsdlOperation>> ReadAsync(string urlOrPath, CancellationToken ct = default)
    {
        // Null input is replaced by h() and surrounding whitespace is trimmed, so a blank argument
        // is rejected before any I/O.
        string source = (urlOrPath ?? Resources.LocalizedStrings.h()).Trim();
        if (source.Length == 0)
        {
            throw new IntegrationConfigException(Localizer.T(Resources.LocalizedStrings.ais()));
        }

        string document;
        // Only absolute http and https URIs are downloaded; anything else, including relative
        // paths, is treated as a file path.
        if (Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            using HttpClient client = new();
            client.Timeout = TimeSpan.FromSeconds(30);
            // Caps how much of the response body the client will buffer, keeping downloads within
            // the same limit as local files.
            client.MaxResponseContentBufferSize = MaxBytes;
            try
            {
                using HttpResponseMessage response = await client.GetAsync(uri, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // GetLeftPart(UriPartial.Path) drops the query string and fragment, so the
                    // message shows only scheme, host and path.
                    throw new IntegrationConfigException(Localizer.T(Resources.LocalizedStrings.aiT(), (int)response.StatusCode, uri.GetLeftPart(UriPartial.Path)));
                }
                document = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw new IntegrationConfigException(Localizer.T(Resources.LocalizedStrings.ait(), ex.Message));
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new IntegrationConfigException(Localizer.T(Resources.LocalizedStrings.aiU()));
            }
        }
        else
        {
            if (!File.Exists(source))
            {
                throw new IntegrationConfigException(Localizer.T(Resources.LocalizedStrings.aiu(), source));
            }
            // The length on disk is checked before reading, so an oversized file is never loaded
            // into memory.
            if (new FileInfo(source).Length > MaxBytes)
            {
                throw new IntegrationConfigException(Localizer.T(Resources.LocalizedStrings.aiV()));
            }
            document = await File.ReadAllTextAsync(source, ct).ConfigureAwait(false);
        }

        return Parse(document);
    }

    /// <summary>
    /// Parses the WSDL text. Throws <see cref="IntegrationConfigException"/> when the
    /// document isn't a parseable WSDL or declares no operations.
    /// </summary>
    public static IReadOnlyList<WsdlOperation> Parse(string wsdlText)
    {
        XDocument document;
        try
        {
            using StringReader reader = new(wsdlText);
            using XmlReader xml = XmlReader.Create(reader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            });
            // With DTD processing prohibited, a document containing a DTD throws XmlException and
            // is reported through the same parse-error message as malformed XML.
            document = XDocument.Load(xml);
        }
        catch (XmlException ex)
        {
            throw new IntegrationConfigException(Localizer.T(Resources.LocalizedStrings.NS(), ex.Message));
        }

        XElement? root = document.Root;
        // The root's namespace and local name must both match, otherwise the text is rejected even
        // if it is well-formed XML.
        if (root is null || root.Name != Wsdl + Resources.LocalizedStrings.jt())
        {
            throw new IntegrationConfigException(Localizer.T(Resources.LocalizedStrings.Ns()));
        }

        // Document-wide fallback namespace, used when neither the body nor a prefixed part element
        // supplies one.
        string? targetNamespace = (string?)root.Attribute(Resources.LocalizedStrings.NT());

        // Keyed by the Nw() attribute with StringComparer.Ordinal, so lookups are case-sensitive;
        // an element without that attribute is keyed by h().
        Dictionary<string, XElement> messages = root.Elements(Wsdl + Resources.LocalizedStrings.kb())
            .ToDictionary(element => (string?)element.Attribute(Resources.LocalizedStrings.Nw()) ?? Resources.LocalizedStrings.h(), StringComparer.Ordinal);
        Dictionary<string, XElement> portTypes = root.Elements(Wsdl + Resources.LocalizedStrings.Nt())
            .ToDictionary(element => (string?)element.Attribute(Resources.LocalizedStrings.Nw()) ?? Resources.LocalizedStrings.h(), StringComparer.Ordinal);
        // Schemas nested under the root's NU() children, later matched against the operation
        // namespace to find qualification and fields.
        List<XElement> schemaElements = root.Elements(Wsdl + Resources.LocalizedStrings.NU())
            .Elements(Xsd + Resources.LocalizedStrings.Nu()).ToList();
        Dictionary<string, (string Port, string Address)> ports = new(StringComparer.Ordinal);
        // Each port records its own name and the address from a SOAP 1.1 child, or else a SOAP 1.2
        // child, with h() when neither exists.
        foreach (XElement element in root.Elements(Wsdl + Resources.LocalizedStrings.kC()).Elements(Wsdl + Resources.LocalizedStrings.NV()))
        {
            string? address = (string?)element.Element(Soap11 + Resources.LocalizedStrings.IK())?.Attribute(Resources.LocalizedStrings.Nv())
                              ?? (string?)element.Element(Soap12 + Resources.LocalizedStrings.IK())?.Attribute(Resources.LocalizedStrings.Nv());
            address ??= Resources.LocalizedStrings.h();
            // Keyed by the local part of the referenced binding so the lookup by binding name
            // finds it; a later port for the same binding overwrites an earlier one.
            ports[Local((string?)element.Attribute(Resources.LocalizedStrings.NW()))] =
                ((string?)element.Attribute(Resources.LocalizedStrings.Nw()) ?? Resources.LocalizedStrings.h(), address);
        }

        List<WsdlOperation> operations = [];
        foreach (XElement binding in root.Elements(Wsdl + Resources.LocalizedStrings.NW()))
        {
            // SOAP 1.1 wins when a binding has both markers; a binding with neither is skipped
            // entirely.
            XNamespace? soap = binding.Element(Soap11 + Resources.LocalizedStrings.NW()) != null
                ? Soap11
                : binding.Element(Soap12 + Resources.LocalizedStrings.NW()) != null ? Soap12 : null;
            if (soap is null)
            {
                continue;
            }

            string bindingName = (string?)binding.Attribute(Resources.LocalizedStrings.Nw()) ?? Resources.LocalizedStrings.h();
            // Binding-level style with Nx() as default; each operation may override it.
            string style = (string?)binding.Element(soap + Resources.LocalizedStrings.NW())?.Attribute(Resources.LocalizedStrings.NX()) ?? Resources.LocalizedStrings.Nx();
            XElement? portType = portTypes.GetValueOrDefault(Local((string?)binding.Attribute(Resources.LocalizedStrings.jX())) ?? Resources.LocalizedStrings.h());
            // When no port refers to this binding, portInfo stays default with null fields, and
            // the record falls back to h() for the address and the binding name for the port.
            ports.TryGetValue(bindingName, out (string Port, string Address) portInfo);

            foreach (XElement bindingOperation in binding.Elements(Wsdl + Resources.LocalizedStrings.Fp()))
            {
                string opName = (string?)bindingOperation.Attribute(Resources.LocalizedStrings.Nw()) ?? Resources.LocalizedStrings.h();
                XElement? operationSoap = bindingOperation.Element(soap + Resources.LocalizedStrings.Fp());
                string operationStyle = (string?)operationSoap?.Attribute(Resources.LocalizedStrings.NX()) ?? style;
                string soapAction = (string?)operationSoap?.Attribute(Resources.LocalizedStrings.NY()) ?? Resources.LocalizedStrings.h();
                XElement? body = bindingOperation.Element(Wsdl + Resources.LocalizedStrings.Ny())?.Element(soap + Resources.LocalizedStrings.NZ());
                // The matching port-type operation is found by exact name, and its NY() child
                // names the message whose parts describe the request.
                XElement? portOperation = portType?.Elements(Wsdl + Resources.LocalizedStrings.Fp())
                    .FirstOrDefault(element => (string?)element.Attribute(Resources.LocalizedStrings.Nw()) == opName)
                    ?.Element(Wsdl + Resources.LocalizedStrings.Ny());
                XElement? message = messages.GetValueOrDefault(Local((string?)portOperation?.Attribute(Resources.LocalizedStrings.kb())));

                List<XElement> parts = message?.Elements(Wsdl + Resources.LocalizedStrings.Nz()).ToList() ?? [];
                string elementName;
                string ns;
                bool qualifyChildren = true;
                IReadOnlyList<string> requestFields = [];

                // Style comparison ignores case, and the stored Style is lower-cased, so
                // mixed-case values behave the same.
                if (operationStyle.Equals(Resources.LocalizedStrings.kM(), StringComparison.OrdinalIgnoreCase))
                {
                    // rpc: the operation name is the wrapper element and each part is a request field.
                    elementName = opName;
                    // The namespace comes from the body's attribute first, then the target
                    // namespace.
                    ns = (string?)body?.Attribute(Resources.LocalizedStrings.mQ()) ?? targetNamespace ?? Resources.LocalizedStrings.h();
                    qualifyChildren = false;
                    requestFields =
                    [
                        .. (from part in parts
                            select (string?)part.Attribute(Resources.LocalizedStrings.Nw()) ?? Resources.LocalizedStrings.h())
                            .Where(name => name.Length > 0)
                    ];
                }
                else
                {
                    // Only the first part carrying an nA() attribute is used; without one, the
                    // operation name becomes the element name.
                    XElement? part = parts.FirstOrDefault(element => element.Attribute(Resources.LocalizedStrings.nA()) != null);
                    string? partElement = (string?)part?.Attribute(Resources.LocalizedStrings.nA());
                    elementName = partElement is not null ? Local(partElement) : opName;
                    // For a part value such as tns:GetOrder, the element name is GetOrder and the
                    // namespace is whatever URI tns is bound to in scope; an unbound prefix falls
                    // back to the target namespace.
                    ns = partElement is not null
                        ? ResolvePrefixedNamespace(part!, partElement) ?? targetNamespace ?? Resources.LocalizedStrings.h()
                        : targetNamespace ?? Resources.LocalizedStrings.h();

                    // The first schema whose NT() attribute equals the resolved namespace is used;
                    // with no match, children stay qualified and the field list stays empty.
                    XElement? schema = schemaElements
                        .FirstOrDefault(element => ((string?)element.Attribute(Resources.LocalizedStrings.NT()) ?? Resources.LocalizedStrings.h()) == ns);
                    if (schema is not null)
                    {
                        // A missing attribute counts as nB(), so children are qualified only when
                        // the value equals nb() exactly.
                        qualifyChildren = ((string?)schema.Attribute(Resources.LocalizedStrings.na()) ?? Resources.LocalizedStrings.nB()) == Resources.LocalizedStrings.nb();
                        requestFields = CollectElementNames(schema, elementName);
                    }
                }

                operations.Add(new WsdlOperation(Name: opName,
                    SoapVersion: soap == Soap12 ? Resources.LocalizedStrings.mP() : Resources.LocalizedStrings.mo(),
                    SoapAction: soapAction,
                    Element: elementName,
                    Namespace: ns,
                    Address: portInfo.Address ?? Resources.LocalizedStrings.h(),
                    QualifyChildren: qualifyChildren,
                    Style: operationStyle.ToLowerInvariant(),
                    RequestFields: requestFields) { Port = portInfo.Port ?? bindingName });
            }
        }

        // Covers documents whose bindings are all non-SOAP as well as bindings that declare no
        // operations.
        if (operations.Count == 0)
        {
            throw new IntegrationConfigException(Localizer.T(Resources.LocalizedStrings.nC()));
        }

        return operations;
    }

    /// <summary>
    /// Collects the child element names of the wrapper element's complex type - the
    /// request fields of the operation.
    /// </summary>
    private static List<string> CollectElementNames(XElement schema, string elementName)
    {
        // Only top-level declarations of the schema are searched, matched on the exact unprefixed
        // element name.
        XElement? schemaElement = schema.Elements(Xsd + Resources.LocalizedStrings.nA())
            .FirstOrDefault(element => (string?)element.Attribute(Resources.LocalizedStrings.Nw()) == elementName);
        if (schemaElement is null)
        {
            return [];
        }

        // An inline complex type is preferred; otherwise the element's jX() type reference is
        // resolved by local name among the schema's top-level types.
        XElement? wrapperType = schemaElement.Element(Xsd + Resources.LocalizedStrings.nc());
        if (wrapperType is null)
        {
            string? typeName = (string?)schemaElement.Attribute(Resources.LocalizedStrings.jX());
            wrapperType = typeName is null
                ? null
                : schema.Elements(Xsd + Resources.LocalizedStrings.nc())
                    .FirstOrDefault(t => (string?)t.Attribute(Resources.LocalizedStrings.Nw()) == Local(typeName));
        }

        if (wrapperType is null)
        {
            return [];
        }

        // Keeps only elements whose nearest enclosing complex type is the wrapper, so fields of
        // nested inline types are excluded; a nameless element falls back to the local part of its
        // Zy() attribute, and empty results are dropped.
        return
        [
            .. wrapperType.Descendants(Xsd + Resources.LocalizedStrings.nA())
                .Where(p => p.Ancestors(Xsd + Resources.LocalizedStrings.nc()).First() == wrapperType)
                .Select(p => (string?)p.Attribute(Resources.LocalizedStrings.Nw()) ?? Local((string?)p.Attribute(Resources.LocalizedStrings.Zy())))
                .Where(n => n.Length > 0)
        ];
    }

    /// <summary>
    /// Strips a namespace prefix: for tns:GetOrder the colon is at index 3, so the result is
    /// GetOrder; null or empty input returns h().
    /// </summary>
    private static string Local(string? qname)
    {
        if (string.IsNullOrEmpty(qname))
        {
            return Resources.LocalizedStrings.h();
        }

        int colon = qname.IndexOf(':');
        return colon >= 0 ? qname[(colon + 1)..] : qname;
    }

    /// <summary>
    /// Without a prefix the scope's default namespace applies; with an undeclared prefix the result
    /// is null, leaving the caller to choose a fallback.
    /// </summary>
    private static string? ResolvePrefixedNamespace(XElement scope, string qname)
    {
        int colon = qname.IndexOf(':');
        return colon < 0
            ? scope.GetDefaultNamespace().NamespaceName
            : scope.GetNamespaceOfPrefix(qname[..colon])?.NamespaceName;
    }
}
