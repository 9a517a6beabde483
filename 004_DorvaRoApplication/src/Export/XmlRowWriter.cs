using System.Data.Common;
using System.Text;
using System.Xml;
using ApiCompatibility;
using DorvaRo.Domain.Entities;

namespace Export;

/// <summary>
/// Writes the rows as an XML document: one root element named after the object, one
/// <c>row</c> element per row and, inside it, one element per column holding the value.
/// Column names that are not XML names are encoded (<see cref="XmlConvert.EncodeLocalName"/>);
/// a NULL value leaves its element out.
/// </summary>
internal sealed class XmlRowWriter : IRowWriter, IAsyncDisposable
{
    private readonly XmlWriter _writer;
    private readonly string _root;
    private string[] _columns = Array.Empty<string>();
    private string[] _elementNames = Array.Empty<string>();

    public XmlRowWriter(Stream stream, string tableName)
    {
        // The caller owns the stream; UTF-8 without a BOM, with the XML declaration.
        _writer = XmlWriter.Create(stream, new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            Encoding = new UTF8Encoding(false),
            Async = true,
            CloseOutput = false,
        });

        _root = string.IsNullOrWhiteSpace(tableName) ? "rows" : XmlConvert.EncodeLocalName(tableName.Trim());
    }

    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
    {
        _columns = columns.Select(c => c.ColumnName).ToArray();
        _elementNames = _columns.Select(c => XmlConvert.EncodeLocalName(c)).ToArray();

        await _writer.WriteStartDocumentAsync().ConfigureAwait(false);
        await _writer.WriteStartElementAsync(null, _root, null).ConfigureAwait(false);
    }

    public async Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken ct)
    {
        await _writer.WriteStartElementAsync(null, "row", null).ConfigureAwait(false);

        for (var i = 0; i < _columns.Length; i++)
        {
            row.TryGetValue(_columns[i], out var v);
            var text = ValueFormatter2.FormatValue(v);
            if (text is null) continue;

            await _writer.WriteElementStringAsync(null, _elementNames[i], null, XmlText(text)).ConfigureAwait(false);
        }

        await _writer.WriteEndElementAsync().ConfigureAwait(false);
    }

    public async Task FlushAsync(CancellationToken ct)
    {
        await _writer.WriteEndElementAsync().ConfigureAwait(false);
        await _writer.WriteEndDocumentAsync().ConfigureAwait(false);
        await _writer.FlushAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync() => await _writer.DisposeAsync().ConfigureAwait(false);

    /// <summary>Drops the characters XML 1.0 cannot carry, even escaped; keeps surrogate pairs.</summary>
    private static string XmlText(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            if (XmlConvert.IsXmlChar(s[i]))
                sb.Append(s[i]);
            else if (i + 1 < s.Length && XmlConvert.IsXmlSurrogatePair(s[i + 1], s[i]))
                sb.Append(s, i++, 2);
        }
        return sb.ToString();
    }
}
