/*
 * Writes rows as an HTML table to a caller-supplied stream. WriteColumnsAsync must run first: it
 * writes the document head, including the charset and the encoded title, then the header row, and
 * it stores the column names. Each WriteRowAsync call then adds one line of cells in that stored
 * order, and FlushAsync closes the markup.
 */
namespace DataExport;

#nullable disable

using global::System;
using global::System.Collections.Generic;
using global::System.Data;
using global::System.Data.Common;
using global::System.IO;
using global::System.Linq;
using global::System.Net;
using global::System.Text;
using global::System.Threading;
using global::System.Threading.Tasks;
using ApiCompatibility;
using DorvaRo.Domain.Entities;

internal sealed class HtmlTableWriter : IRowWriter, IAsyncDisposable
{
  /// <summary>
  /// Disposing this writer in DisposeAsync also closes the stream it wraps.
  /// </summary>
  private readonly StreamWriter _writer;
  private readonly string _title;
  private readonly string _charset;
  /// <summary>
  /// Holds no names until WriteColumnsAsync runs, so a row written before that call gets no cells.
  /// </summary>
  private string[] _columns = Array.Empty<string>();

  public HtmlTableWriter(Stream stream, string title, Encoding encoding = null)
  {
    // With no encoding given, UTF-8 without a byte order mark is used, and its WebName, "utf-8",
    // becomes the declared charset.
    Encoding encoding1 = encoding ?? new UTF8Encoding(false);
    this._writer = new StreamWriter(stream, encoding1)
    {
      NewLine = Resources.LocalizedStrings.Be()
    };
    // A blank title becomes null. The head then uses fallback text, and the heading line is
    // skipped.
    this._title = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
    this._charset = encoding1.WebName;
  }

  public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
  {
    this._columns = columns.Select(column => column.ColumnName).ToArray();
    string encodedTitle = WebUtility.HtmlEncode(this._title ?? Resources.LocalizedStrings.aFG());
    await this._writer.WriteLineAsync(
      Resources.LocalizedStrings.GetStringEntry4496() + this._charset +
      Resources.LocalizedStrings.GetStringEntry4497() + encodedTitle +
      Resources.LocalizedStrings.q() + Resources.LocalizedStrings.GetStringEntry4498()).ConfigureAwait(false);
    if (this._title != null)
      await this._writer.WriteLineAsync(Resources.LocalizedStrings.S() + encodedTitle + Resources.LocalizedStrings.GetStringEntry4499()).ConfigureAwait(false);
    await this._writer.WriteLineAsync(string.Concat(
      Resources.LocalizedStrings.GetStringEntry4500(),
      string.Concat(this._columns.Select(column => Resources.LocalizedStrings.cD() + WebUtility.HtmlEncode(column) + Resources.LocalizedStrings.cd())),
      Resources.LocalizedStrings.GetStringEntry4501())).ConfigureAwait(false);
  }

  public async Task WriteRowAsync(IDictionary<string, object> row, CancellationToken ct)
  {
    StringBuilder stringBuilder = new StringBuilder(Resources.LocalizedStrings.ce());
    foreach (string column in this._columns)
    {
      // A missing key is treated as null, so the row still gets a cell for that column and stays
      // aligned with the header.
      object value = row.TryGetValue(column, out object found) ? found : null;
      if (value == null || value is DBNull)
        stringBuilder.Append(Resources.LocalizedStrings.GetStringEntry4503());
      else
        stringBuilder.Append(Resources.LocalizedStrings.cF()).Append(WebUtility.HtmlEncode(ValueFormatter2.FormatValue(value))).Append(Resources.LocalizedStrings.cg());
    }
    stringBuilder.Append(Resources.LocalizedStrings.GetStringEntry4504());
    await this._writer.WriteLineAsync(stringBuilder.ToString()).ConfigureAwait(false);
  }

  public async Task FlushAsync(CancellationToken ct)
  {
    // The closing markup is written here rather than on disposal, so the document is complete only
    // if this runs after the last row.
    await this._writer.WriteLineAsync(Resources.LocalizedStrings.GetStringEntry4502()).ConfigureAwait(false);
    await this._writer.FlushAsync(ct).ConfigureAwait(false);
  }

  public async ValueTask DisposeAsync()
  {
    await this._writer.DisposeAsync().ConfigureAwait(false);
  }
}
