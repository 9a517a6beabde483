using System.Data.Common;
using System.Linq;
using System.Text;
using System.Xml;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using Strings = Resources.LocalizedStrings;

namespace DataExport;

internal sealed class XmlRowWriter : IRowWriter, IAsyncDisposable
{
    private readonly XmlWriter _writer;
    private readonly string _table;
    private string[] _columns = Array.Empty<string>();
    private string[] _attributeNames = Array.Empty<string>();

    public XmlRowWriter(Stream stream, string tableName)
    {
        // CloseOutput=false — the caller owns the stream lifetime.
        //
        // Encoding=new UTF8Encoding(false) — emit a utf-8 declaration WITHOUT a BOM.
        _writer = XmlWriter.Create(stream, new XmlWriterSettings
        {
            Indent          = true,
            IndentChars     = Strings.tI(),
            Encoding        = new UTF8Encoding(false),
            Async           = true,
            CloseOutput     = false,
            // Do NOT set OmitXmlDeclaration=true. We want the standard declaration so
            // consumers know the document is XML and can parse it as such.
        });

        _table = SanitizeName(tableName, Strings.acz());
    }

    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
    {
        _columns        = columns.Select(c => c.ColumnName).ToArray();
        _attributeNames = _columns.Select(c => SanitizeName(c, Strings.GetStringEntry4493())).ToArray();

        await _writer.WriteStartDocumentAsync().ConfigureAwait(false);

        // One root element wrapping zero or more row elements.
        await _writer.WriteStartElementAsync(null, Strings.GetStringEntry4494(), null).ConfigureAwait(false);
    }

    public async Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken ct)
    {
        await _writer.WriteStartElementAsync(null, _table, null).ConfigureAwait(false);

        for (var i = 0; i < _columns.Length; i++)
        {
            row.TryGetValue(_columns[i], out var v);
            var text = ValueFormatter2.FormatValue(v);
            if (text is null) continue; // omit NULL attributes rather than emit an empty xsi:nil

            await _writer.WriteAttributeStringAsync(null, _attributeNames[i], null, SanitizeText(text!)).ConfigureAwait(false);
        }

        await _writer.WriteEndElementAsync().ConfigureAwait(false);
    }

    public async Task FlushAsync(CancellationToken ct)
    {
        await _writer.WriteEndElementAsync().ConfigureAwait(false);  // root
        await _writer.WriteEndDocumentAsync().ConfigureAwait(false);
        await _writer.FlushAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync() => await _writer.DisposeAsync().ConfigureAwait(false);

    // XML 1.0 forbids most C0 control chars; even EXPLICIT (escaped) ones. Drop them.
    private static string SanitizeText(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            if (XmlConvert.IsXmlChar(s[i]))
                sb.Append(s[i]);
            else if (i + 1 < s.Length && XmlConvert.IsXmlSurrogatePair(s[i + 1], s[i]))
            {
                sb.Append(s, i, 2);
                i++;
            }
        }
        return sb.ToString();
    }

    private static string SanitizeName(string name, string fallback)
    {
        if (string.IsNullOrWhiteSpace(name)) return fallback;

        var sb = new StringBuilder(name.Length);
        foreach (var c in name.Trim())
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_');
        var s = sb.ToString();
        if (!char.IsLetter(s[0]) && s[0] != '_')
            s = Strings.l() + s;
        return s;
    }
}
