/*
 * Writes rows as pipe-delimited text lines with CRLF endings. WriteColumnsAsync must run first: it
 * stores the column order in _columns and writes the optional heading, the column-name line and a
 * line of placeholder cells. Each WriteRowAsync then emits one line with its cells in that stored
 * order. Every cell passes through Escape, so line breaks, tabs and pipes cannot split a line or a
 * cell.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using Resources;

namespace DataExport;

/// <summary>
/// 将数据写为文本文件,一行一条记录。可选的标题行写在最前面并跟一个空行,
/// 之后是列名行与一行空单元格,再之后每行一条记录。
///
/// 值使用 <see cref="ValueFormatter2.FormatValue"/> 格式化。
/// 默认使用 UTF-8(无 BOM)编码。
/// </summary>
internal sealed class CsvRowWriter : IRowWriter,
   IAsyncDisposable
{
   private readonly StreamWriter _writer;
   private readonly string? _heading;
   private string[] _columns = [];

   public CsvRowWriter(Stream stream,
      string? heading,
      Encoding? encoding = null)
   {
      // Lines end with CRLF on every platform.
      _writer = new StreamWriter(stream,
         encoding ?? new UTF8Encoding(false))
      { NewLine = "\r\n" };
      // A null or whitespace-only heading becomes null, which makes WriteColumnsAsync skip the
      // heading line and the blank line after it.
      _heading = string.IsNullOrWhiteSpace(heading) ? null : heading.Trim();
   }

   /// <summary>写入文件头:标题行(如有)、列名行以及空单元格行。</summary>
   public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns,
      CancellationToken ct)
   {
      _columns = [.. columns.Select(c => c.ColumnName)];

      if (_heading != null)
      {
         await _writer.WriteLineAsync(LocalizedStrings.GetStringEntry4529() + _heading).ConfigureAwait(false);
         await _writer.WriteLineAsync().ConfigureAwait(false);
      }

      await _writer.WriteLineAsync(
            LocalizedStrings.GetStringEntry4530() + string.Join(" | ", _columns.Select(Escape)) + LocalizedStrings.GetStringEntry4531())
         .ConfigureAwait(false);
      await _writer.WriteLineAsync(
            LocalizedStrings.GetStringEntry4530() + string.Join(" | ", _columns.Select(_ => LocalizedStrings.GetStringEntry4528())) + LocalizedStrings.GetStringEntry4531())
         .ConfigureAwait(false);
   }

   public async Task WriteRowAsync(IDictionary<string, object?> row,
      CancellationToken ct)
   {
      var sb = new StringBuilder(LocalizedStrings.GetStringEntry4530());
      for (var i = 0; i < _columns.Length; i++)
      {
         if (i > 0)
         {
            sb.Append(" | ");
         }

         // A column missing from the row is formatted as null rather than failing, and row keys
         // not in _columns are ignored.
         sb.Append(Escape(ValueFormatter2.FormatValue(
            row.TryGetValue(_columns[i],
               out object? v)
               ? v
               : null)));
      }

      sb.Append(LocalizedStrings.GetStringEntry4531());
      await _writer.WriteLineAsync(sb.ToString()).ConfigureAwait(false);
   }

   public Task FlushAsync(CancellationToken ct)
   {
      return _writer.FlushAsync(ct);
   }

   public async ValueTask DisposeAsync()
   {
      await _writer.DisposeAsync().ConfigureAwait(false);
   }

   /// <summary>转义单元格中的特殊字符;空值返回空字符串。</summary>
   private static string Escape(string cell)
   {
      if (string.IsNullOrEmpty(cell))
      {
         return "";
      }

      // Line breaks and tabs become percent codes and a pipe becomes \|, so a value such as a|b is
      // written as a\|b and stays one cell.
      return cell
         .Replace("\r\n", "%0D%0A")
         .Replace("\n", "%0A")
         .Replace("\t", "%09")
         .Replace("\r", "%0D")
         .Replace("|", "\\|");
   }
}
