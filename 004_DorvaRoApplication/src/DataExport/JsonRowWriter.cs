/*
 * Streams rows as a JSON array of objects through one Utf8JsonWriter. Calls must go in order:
 * WriteColumnsAsync opens the array and fixes the property order, WriteRowAsync writes one object
 * per row, and FlushAsync closes the array and flushes, so it belongs after the last row.
 * WriteValue maps each CLR value to a JSON token.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.Json;
using ApiCompatibility;
using DorvaRo.Domain.Entities;

namespace DataExport;

/// <summary>
/// 以 JSON 数组的形式写出数据,每行一个 JSON 对象;
/// 属性顺序与列顺序一致。
/// 导出文件使用 UTF-8(无 BOM)编码。
/// </summary>
internal sealed class JsonRowWriter : IRowWriter,
   IAsyncDisposable
{
   private readonly Utf8JsonWriter _writer;
   private string[] _columns = [];

   /// <param name="compact">为 true 时按行紧凑输出;否则缩进以便阅读。</param>
   public JsonRowWriter(Stream stream,
      bool compact = false)
   {
      _writer = new Utf8JsonWriter(stream,
         new JsonWriterOptions { Indented = !compact });
   }

   /// <summary>记录列名并开始 JSON 数组。</summary>
   public Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns,
      CancellationToken ct)
   {
      _columns = [.. columns.Select(c => c.ColumnName)];
      _writer.WriteStartArray();
      return Task.CompletedTask;
   }

   public async Task WriteRowAsync(IDictionary<string, object?> row,
      CancellationToken ct)
   {
      _writer.WriteStartObject();
      // Every column gets a property even when the row lacks that key, in which case the value is
      // null.
      foreach (string col in _columns)
      {
         _writer.WritePropertyName(col);
         WriteValue(row.TryGetValue(col,
            out object? v)
            ? v
            : null);
      }

      _writer.WriteEndObject();

      // Flushes once more than 32 KiB (32768 bytes) are buffered, which bounds memory on large
      // exports without flushing after every row.
      if (_writer.BytesPending > 32 * 1024)
      {
         await _writer.FlushAsync(ct).ConfigureAwait(false);
      }
   }

   public async Task FlushAsync(CancellationToken ct)
   {
      _writer.WriteEndArray();
      await _writer.FlushAsync(ct).ConfigureAwait(false);
   }

   public async ValueTask DisposeAsync()
   {
      await _writer.DisposeAsync().ConfigureAwait(false);
   }

   /// <summary>按 CLR 类型映射到相应的 JSON 节点。</summary>
   private void WriteValue(object? value)
   {
      switch (value)
      {
         case null or DBNull:
            _writer.WriteNullValue();
            break;
         case bool b:
            _writer.WriteBooleanValue(b);
            break;
         case string s:
            _writer.WriteStringValue(s);
            break;
         // All these integer types fit in long; ulong has its own case because values above
         // long.MaxValue would overflow Convert.ToInt64.
         case byte or sbyte or short or ushort or int or uint or long:
            _writer.WriteNumberValue(Convert.ToInt64(value,
               CultureInfo.InvariantCulture));
            break;
         case ulong u:
            _writer.WriteNumberValue(u);
            break;
         // JSON has no literal for NaN or infinity, so these values are written as strings such as
         // "NaN". These guarded cases must come before the plain float and double cases, which
         // would otherwise match first.
         case float f when float.IsNaN(f) || float.IsInfinity(f):
            _writer.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
            break;
         case double d when double.IsNaN(d) || double.IsInfinity(d):
            _writer.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
            break;
         case float f:
            // The round-trip "R" text is written raw, so the number keeps an exact short form; for
            // example, 0.1 stays 0.1.
            _writer.WriteRawValue(f.ToString("R", CultureInfo.InvariantCulture));
            break;
         case double d:
            _writer.WriteRawValue(d.ToString("R", CultureInfo.InvariantCulture));
            break;
         case decimal m:
            _writer.WriteNumberValue(m);
            break;
         case DateTime dt:
            _writer.WriteStringValue(dt.ToString(DataIO.IsoDateTimeFormat,
               CultureInfo.InvariantCulture));
            break;
         case DateTimeOffset dto:
            _writer.WriteStringValue(dto.ToString(DataIO.IsoDateTimeFormat,
               CultureInfo.InvariantCulture));
            break;
         // Binary data becomes a Base64 string; for example, the bytes 1, 2, 3 give "AQID".
         case byte[] bytes:
            _writer.WriteStringValue(Convert.ToBase64String(bytes));
            break;
         case Guid g:
            _writer.WriteStringValue(g);
            break;
         default:
            _writer.WriteStringValue(value.ToString());
            break;
      }
   }
}
