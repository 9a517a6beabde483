/*
 * Turns one row change into a delivery envelope with three parts: an event id derived from the run
 * id, key values and operation, a UTF-8 JSON body, and a case-insensitive header dictionary
 * repeating most body fields. FormatValue gives key values their text form for the id and headers,
 * while WriteValue writes typed JSON values. Both treat null and DBNull as missing. SafeReason
 * reduces a delivery result to a short reason string.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using DorvaRo.Domain.Entities;
using Resources;

namespace DorvaRo.Application.Services.Postback;

public static class PostbackMessage
{
    /// <summary>
    /// The relaxed encoder escapes fewer characters than the default, so for example non-ASCII text
    /// is written as-is.
    /// </summary>
    private static readonly JsonWriterOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static DeliveryEnvelope Build(string runId,
        long recordNumber,
        string job,
        string table,
        IReadOnlyList<string> keyColumns,
        IDictionary<string, object> row,
        string operation,
        bool includeRow,
        DateTimeOffset at)
    {
        object? GetValue(string column) => row.TryGetValue(column, out object? value) ? value : null;
        // Key values are joined with the unit separator: keys Id=5 and Region "EU" give "5\x1fEU",
        // which the key header shows as "5,EU".
        string keyText = string.Join('\x1f', keyColumns.Select(column => FormatValue(GetValue(column))));
        // The id depends only on run, key text and operation, so the same change repeated in one
        // run gets the same id whatever recordNumber, row contents or at are.
        string eventId = EventId(runId, keyText, operation);
        var buffer = new ArrayBufferWriter<byte>(256);
        // Disposing the writer at the end of this block flushes it, so buffer holds the complete
        // JSON only after the block.
        using (var writer = new Utf8JsonWriter(buffer, Options))
        {
            writer.WriteStartObject();
            writer.WriteString(LocalizedStrings.Fn(), eventId);
            writer.WriteString(LocalizedStrings.FO(), job);
            writer.WriteString(LocalizedStrings.Fo(), table);
            writer.WriteString(LocalizedStrings.FP(), string.Join(',', keyColumns));
            writer.WritePropertyName(LocalizedStrings.ed());
            // One key column is written as a bare value; several, or none, become an object keyed
            // by column name.
            if (keyColumns.Count == 1)
            {
                WriteValue(writer, GetValue(keyColumns[0]));
            }
            else
            {
                writer.WriteStartObject();
                foreach (string column in keyColumns)
                {
                    writer.WritePropertyName(column);
                    WriteValue(writer, GetValue(column));
                }
                writer.WriteEndObject();
            }
            writer.WriteString(LocalizedStrings.Fp(), operation);
            writer.WriteString(LocalizedStrings.FQ(), LocalizedStrings.Fq());
            // The timestamp is converted to UTC before formatting with the invariant culture.
            writer.WriteString(LocalizedStrings.FR(), at.UtcDateTime.ToString(LocalizedStrings.Fr(), CultureInfo.InvariantCulture));
            if (includeRow)
            {
                writer.WriteStartObject(LocalizedStrings.FS());
                foreach (var (column, value) in row)
                {
                    writer.WritePropertyName(column);
                    WriteValue(writer, value);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        IReadOnlyDictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [LocalizedStrings.Fn()] = eventId,
            [LocalizedStrings.FO()] = job,
            [LocalizedStrings.Fo()] = table,
            [LocalizedStrings.FP()] = string.Join(',', keyColumns),
            [LocalizedStrings.ed()] = keyText.Replace('\x1f', ','),
            [LocalizedStrings.Fp()] = operation,
            [LocalizedStrings.FQ()] = LocalizedStrings.Fq()
        };
        return new DeliveryEnvelope(eventId, recordNumber, buffer.WrittenSpan.ToArray(), headers);
    }

    public static string SafeReason(DeliveryResult result)
    {
        string error = result.Error ?? LocalizedStrings.h();
        // Parses the three characters at offset 5 as a number, so leading zeros are dropped: "007"
        // there gives code 7.
        if (error.StartsWith(LocalizedStrings.Fs(), StringComparison.Ordinal) && error.Length >= 8 && int.TryParse(error.AsSpan(5, 3), out int code))
        {
            return $"{LocalizedStrings.Fs()}{code}";
        }
        // The checks run in order and the first match wins; the status decides only when no error
        // text matches.
        if (error.Contains(LocalizedStrings.bY(), StringComparison.OrdinalIgnoreCase) || error.Equals(LocalizedStrings.bx(), StringComparison.Ordinal))
        {
            return LocalizedStrings.bx();
        }
        if (error.StartsWith(LocalizedStrings.FT(), StringComparison.Ordinal) || error.StartsWith(LocalizedStrings.Ft(), StringComparison.Ordinal) || error.StartsWith(LocalizedStrings.FU(), StringComparison.Ordinal))
        {
            return LocalizedStrings.Fu();
        }
        return result.Status switch
        {
            DeliveryStatus.NotSent => LocalizedStrings.Fv(),
            DeliveryStatus.Rejected => LocalizedStrings.FV(),
            _ => LocalizedStrings.FW()
        };
    }

    public static string EventId(string runId, string keyText, string operation)
    {
        // Hashes the UTF-8 text of the three parts, joined by a separator, with SHA-256; the first
        // 32 lowercase hex characters keep 128 of the 256 hash bits.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{runId}{LocalizedStrings.Fw()}{keyText}{LocalizedStrings.Fw()}{operation}"));
        return Convert.ToHexStringLower(hash)[..32];
    }

    internal static string FormatValue(object? v)
    {
        string str;
        if (v != null && !(v is DBNull))
        {
            // DateTime and DateTimeOffset use their own fixed formats; other values use
            // invariant-culture conversion, falling back to LocalizedStrings.h() if that returns
            // null.
            str = (v as DateTime?)?.ToString(LocalizedStrings.FX(), CultureInfo.InvariantCulture)
                  ?? (v as DateTimeOffset?)?.ToString(LocalizedStrings.Fx(), CultureInfo.InvariantCulture)
                  ?? Convert.ToString(v, CultureInfo.InvariantCulture)
                  ?? LocalizedStrings.h();
        }
        else
        {
            str = LocalizedStrings.h();
        }
        return str;
    }

    internal static void WriteValue(Utf8JsonWriter writer, object? v)
    {
        if (v != null && !(v is DBNull))
        {
            if (v is string text)
            {
                writer.WriteStringValue(text);
                return;
            }
            if (v is bool flag)
            {
                writer.WriteBooleanValue(flag);
                return;
            }
            if (v is decimal dec)
            {
                writer.WriteNumberValue(dec);
                return;
            }
            // NaN and infinities are not valid JSON numbers, so they fall through and are written
            // as strings from FormatValue.
            if (v is double dbl && !double.IsNaN(dbl) && !double.IsInfinity(dbl))
            {
                writer.WriteNumberValue(dbl);
                return;
            }
            if (v is float sgl && !float.IsNaN(sgl) && !float.IsInfinity(sgl))
            {
                writer.WriteNumberValue(sgl);
                return;
            }
            if (v is long || v is int || v is short || v is byte || v is sbyte || v is ushort || v is uint || v is ulong)
            {
                // Integers are written as raw invariant digits without re-validation, so a large
                // ulong keeps every digit.
                writer.WriteRawValue(Convert.ToString(v, CultureInfo.InvariantCulture)!, false);
                return;
            }
            if (v is byte[] bytes)
            {
                writer.WriteBase64StringValue(bytes);
                return;
            }
            // Guids use their default hyphenated form; any other type becomes FormatValue's
            // string, such as a DateTime in its fixed format.
            if (!(v is Guid g))
            {
                writer.WriteStringValue(FormatValue(v));
                return;
            }
            writer.WriteStringValue(g.ToString());
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}
