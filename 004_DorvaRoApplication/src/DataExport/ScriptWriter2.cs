/*
 * Writes an exported result set as source text in one of several languages: PHP, Node.js and C#
 * each get their own layout, and every other language shares a default layout. Callers use it in
 * order: construct it, call WriteColumnsAsync once, call WriteRowAsync for each row, then call
 * FlushAsync and dispose. WriteColumnsAsync stores the column names in _columns, and every later
 * row and escape step follows that order. Cells become literals through FormatValue and the
 * per-language escapers, and the fixed surrounding text comes from LocalizedStrings.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using Resources;

namespace DataExport;

/// <summary>
/// Column names captured by WriteColumnsAsync; until it runs this is empty, so a row written
/// earlier would carry no fields.
/// </summary>
internal sealed class ScriptWriter2 : IRowWriter, IAsyncDisposable
{
    private readonly StreamWriter _writer;
    private readonly SourceLanguage _language;
    private readonly string _name;
    private string[] _columns = Array.Empty<string>();

    public ScriptWriter2(Stream stream, SourceLanguage language, string objectName)
    {
        // leaveOpen keeps the caller's stream alive after DisposeAsync. UTF-8 is written without a
        // byte order mark, "\n" line endings are used on every platform, and the buffer is 64 KiB.
        _writer = new StreamWriter(stream, new UTF8Encoding(false), 64 * 1024, leaveOpen: true)
        {
            NewLine = "\n"
        };
        _language = language;
        // A blank or whitespace object name falls back to "ExportedData". Otherwise only the part
        // after the last dot is kept, so "dbo.orders" becomes "orders" before sanitizing.
        var nm = string.IsNullOrWhiteSpace(objectName) ? "ExportedData" : objectName.Trim();
        var dot = nm.LastIndexOf('.');
        if (dot >= 0)
        {
            nm = nm[(dot + 1)..];
        }
        _name = IdentifierNames.Sanitize(nm);
    }

    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
    {
        // The order of this array fixes the field order of every row and of the default header
        // list.
        _columns = columns.Select(static c => c.ColumnName).ToArray();
        // The default arm also lists the column names, each quoted by EscapeOctalString and joined
        // with ", ". The C# and default arms pass the name through Pascal, while PHP and Node.js
        // use it as sanitized.
        var opener = _language switch
        {
            SourceLanguage.Php => LocalizedStrings.GetStringEntry4469() + _name + LocalizedStrings.GetStringEntry4470(),
            SourceLanguage.NodeJs => LocalizedStrings.NodeRowsLead() + _name + LocalizedStrings.GetStringEntry4470(),
            SourceLanguage.CSharp => LocalizedStrings.GetStringEntry4471() + Pascal(_name) + LocalizedStrings.GetStringEntry4472(),
            _ => LocalizedStrings.GetStringEntry4473() + Pascal(_name) + LocalizedStrings.GetStringEntry4474() + Pascal(_name)
                 + LocalizedStrings.GetStringEntry4475() + string.Join(", ", _columns.Select(EscapeOctalString))
                 + LocalizedStrings.GetStringEntry4476(),
        };
        await _writer.WriteAsync(opener).ConfigureAwait(false);
    }

    public async Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken ct)
    {
        // Each row is built in full and then written with one call.
        var sb = new StringBuilder(256);
        switch (_language)
        {
            case SourceLanguage.Php:
                sb.Append(LocalizedStrings.GetStringEntry4481());
                // Every recorded column is emitted even when the row lacks that key, because Get
                // returns null and null becomes the null token. Each field ends with ", ",
                // including the last.
                foreach (var column in _columns)
                {
                    sb.Append(LocalizedStrings.PhpKeyIndent()).Append(EscapePhpString(column))
                      .Append(LocalizedStrings.GetStringEntry4482()).Append(FormatValue(Get(row, column))).Append(", ");
                }

                sb.Append(LocalizedStrings.GetStringEntry4483());
                break;

            case SourceLanguage.NodeJs:
                sb.Append(LocalizedStrings.GetStringEntry4484());
                foreach (var column in _columns)
                {
                    sb.Append(LocalizedStrings.NodeKeyIndent()).Append(EscapeNodeJsString(column))
                      .Append(": ").Append(FormatValue(Get(row, column))).Append(", ");
                }

                sb.Append(LocalizedStrings.GetStringEntry4485());
                break;

            case SourceLanguage.CSharp:
                sb.Append(LocalizedStrings.GetStringEntry4486());
                foreach (var column in _columns)
                {
                    sb.Append(LocalizedStrings.GetStringEntry4487()).Append(EscapeCSharpString(column))
                      .Append(LocalizedStrings.GetStringEntry4488()).Append(FormatValue(Get(row, column))).Append(", ");
                }

                sb.Append(LocalizedStrings.GetStringEntry4489());
                break;

            default:
                // The default layout joins the values, so it has no separator after the last one,
                // unlike the three keyed layouts above.
                sb.Append(LocalizedStrings.GetStringEntry4490())
                  .Append(string.Join(", ", _columns.Select(c => FormatValue(Get(row, c)))))
                  .Append(LocalizedStrings.GetStringEntry4491());
                break;
        }

        await _writer.WriteAsync(sb.ToString()).ConfigureAwait(false);
    }

    public async Task FlushAsync(CancellationToken ct)
    {
        // The closing text is written here, so this belongs after the last row and should run
        // once; calling it again would append a second closing.
        switch (_language)
        {
            case SourceLanguage.Php:
                await _writer.WriteAsync(LocalizedStrings.GetStringEntry4477()).ConfigureAwait(false);
                break;
            case SourceLanguage.NodeJs:
                await _writer.WriteAsync(LocalizedStrings.GetStringEntry4478() + _name + LocalizedStrings.GetStringEntry4479()).ConfigureAwait(false);
                break;
            case SourceLanguage.CSharp:
                await _writer.WriteAsync(LocalizedStrings.GetStringEntry4480()).ConfigureAwait(false);
                break;
            default:
                await _writer.WriteAsync(LocalizedStrings.GetStringEntry4480()).ConfigureAwait(false);
                break;
        }

        // The closing text is only guaranteed to reach the stream after this flush.
        await _writer.FlushAsync(ct).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposes the StreamWriter only; the stream stays open because of leaveOpen.
        await _writer.DisposeAsync().ConfigureAwait(false);
    }

    private static object? Get(IDictionary<string, object?> row, string column)
        => row.TryGetValue(column, out var v) ? v : null;

    private string FormatValue(object? value)
    {
        // Both a CLR null and a database DBNull become the language's null token.
        if (value is null || value is DBNull)
        {
            return LocalizedStrings.NullTok();
        }

        switch (value)
        {
            case bool b:
                return b ? LocalizedStrings.TrueTok() : LocalizedStrings.FalseTok();

            case byte:
            case sbyte:
            case short:
            case ushort:
            case int:
            case uint:
            case long:
            case ulong:
            {
                // Integers are formatted with the invariant culture, so no group separators or
                // culture-specific signs appear.
                var text = Convert.ToString(value, CultureInfo.InvariantCulture)!;
                // Java: 64-bit and unsigned values outside the int range get a long suffix.
                var java = _language == SourceLanguage.Java
                           && (value is long or ulong or uint);
                if (java)
                {
                    // Parsing as decimal lets any ulong be compared with the int range without
                    // overflow. For example, the uint value 3000000000 is above int.MaxValue and
                    // becomes "3000000000L", while the long value 5 stays "5".
                    var d = decimal.Parse(text, CultureInfo.InvariantCulture);
                    if (d > int.MaxValue || d < int.MinValue)
                        return text + "L";
                }

                return text;
            }

            case float or double:
            {
                // A float is widened to double first. NaN and infinities have no numeric literal,
                // so they become the null token.
                var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d))
                {
                    return LocalizedStrings.NullTok();
                }

                // "R" keeps the round-trip digits. A whole value such as 3.0 prints as "3", so
                // ZeroFp is appended to keep it a floating-point literal, whereas "1E+20" already
                // contains 'E' and is left as it is.
                var text = d.ToString("R", CultureInfo.InvariantCulture);
                if (!text.Contains('.') && !text.Contains('E'))
                {
                    text += LocalizedStrings.ZeroFp();
                }

                return text;
            }

            case decimal dec:
            {
                // Decimal text is invariant. C# adds a suffix, Java wraps the text in a lead and a
                // tail, and every other language gets the bare number.
                var text = dec.ToString(CultureInfo.InvariantCulture);
                return _language switch
                {
                    SourceLanguage.CSharp => text + LocalizedStrings.CsharpDecimalSuffix(),
                    SourceLanguage.Java => LocalizedStrings.JavaBigDecLiteralLead() + text + LocalizedStrings.JavaBigDecLiteralTail(),
                    _ => text,
                };
            }

            default:
                // Any other type is first turned into text by ValueFormatter2, with EmptyText used
                // when that gives null. The text is then formatted again, so it ends up as a
                // quoted literal when the result is a string.
                return FormatValue(ValueFormatter2.FormatValue(value) ?? LocalizedStrings.EmptyText());
        }
    }

    private string FormatValue(string s)
    {
        // This overload picks the escaper by language; every language without its own escaper uses
        // the octal form.
        return _language switch
        {
            SourceLanguage.Php => EscapePhpString(s),
            SourceLanguage.NodeJs => EscapeNodeJsString(s),
            SourceLanguage.CSharp => EscapeCSharpString(s),
            _ => EscapeOctalString(s),
        };
    }

    /// <summary>
    /// PHP double-quoted string literal. Backslash, quote, dollar, newline,
    /// carriage return and tab are escaped; other control characters and DEL
    /// use a braced hexadecimal escape.
    /// </summary>
    internal static string EscapePhpString(string s)
    {
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\': sb.Append(LocalizedStrings.PhpBackslash()); break;
                case '"': sb.Append(LocalizedStrings.PhpQuote()); break;
                // '$' is escaped because PHP double-quoted strings interpolate variables.
                case '$': sb.Append(LocalizedStrings.PhpDollar()); break;
                case '\n': sb.Append(LocalizedStrings.PhpNl()); break;
                case '\r': sb.Append(LocalizedStrings.PhpCr()); break;
                case '\t': sb.Append(LocalizedStrings.PhpTab()); break;
                default:
                    if (c < ' ' || c == '\u007f')
                    {
                        // Other control characters and DEL become a braced code-point escape, four
                        // hexadecimal digits closed by '}'.
                        sb.Append(LocalizedStrings.PhpUtf8LeadU()).Append(((int)c).ToString(LocalizedStrings.PhpHexXFour(), CultureInfo.InvariantCulture)).Append('}');
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }

        return sb.Append('"').ToString();
    }

    /// <summary>
    /// JavaScript double-quoted string literal. Control characters, DEL and the
    /// line and paragraph separators (U+2028/U+2029) use a hexadecimal escape.
    /// </summary>
    internal static string EscapeNodeJsString(string s)
    {
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\': sb.Append(LocalizedStrings.PhpBackslash()); break;
                case '"': sb.Append(LocalizedStrings.PhpQuote()); break;
                case '\n': sb.Append(LocalizedStrings.PhpNl()); break;
                case '\r': sb.Append(LocalizedStrings.PhpCr()); break;
                case '\t': sb.Append(LocalizedStrings.PhpTab()); break;
                default:
                    // U+2028 and U+2029 are escaped because older JavaScript treats them as line
                    // terminators inside string literals.
                    if (c < ' ' || c == '\u007f' || c == '\u2028' || c == '\u2029')
                    {
                        sb.Append(LocalizedStrings.JsString4hx()).Append(((int)c).ToString(LocalizedStrings.PhpHexLowerFour(), CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }

        return sb.Append('"').ToString();
    }

    /// <summary>
    /// C# regular (non-verbatim) string literal. Control characters, DEL,
    /// U+0085 and U+2028/U+2029 use a hexadecimal escape.
    /// </summary>
    internal static string EscapeCSharpString(string s)
    {
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\': sb.Append(LocalizedStrings.PhpBackslash()); break;
                case '"': sb.Append(LocalizedStrings.PhpQuote()); break;
                case '\n': sb.Append(LocalizedStrings.PhpNl()); break;
                case '\r': sb.Append(LocalizedStrings.PhpCr()); break;
                case '\t': sb.Append(LocalizedStrings.PhpTab()); break;
                // NUL has its own short escape and is matched before the general control-character
                // test.
                case '\0': sb.Append(LocalizedStrings.CsNul()); break;
                default:
                    // U+0085, U+2028 and U+2029 count as new-line characters in C# source, and
                    // those cannot appear raw in a regular string literal.
                    if (c < ' ' || c == '\u007f' || c == '\u0085' || c == '\u2028' || c == '\u2029')
                    {
                        sb.Append(LocalizedStrings.JsString4hx()).Append(((int)c).ToString(LocalizedStrings.CsHexUppercaseFour(), CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }

        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Double-quoted string literal for the default dump. Backslash, quote,
    /// newline, carriage return and tab are escaped; other control characters
    /// and DEL use a three-digit octal escape.
    /// </summary>
    internal static string EscapeOctalString(string s)
    {
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\': sb.Append(LocalizedStrings.PhpBackslash()); break;
                case '"': sb.Append(LocalizedStrings.PhpQuote()); break;
                case '\n': sb.Append(LocalizedStrings.PhpNl()); break;
                case '\r': sb.Append(LocalizedStrings.PhpCr()); break;
                case '\t': sb.Append(LocalizedStrings.PhpTab()); break;
                default:
                    if (c < ' ' || c == '\u007f')
                    {
                        // The octal code is padded to three digits, so 0x01 becomes "\001", 0x1B
                        // becomes "\033" and DEL becomes "\177".
                        sb.Append('\\').Append(Convert.ToString((int)c, 8).PadLeft(3, '0'));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }

        return sb.Append('"').ToString();
    }

    private static string Pascal(string name)
    {
        var sb = new StringBuilder(name.Length);
        // The first character is uppercased, and so is each character that follows an underscore.
        var upper = true;
        foreach (var ch in name)
        {
            // Underscores are dropped and the next character is raised, so "order_items" becomes
            // "OrderItems". Other characters are kept as they are.
            if (ch == '_')
            {
                upper = true;
                continue;
            }

            sb.Append(upper ? char.ToUpperInvariant(ch) : ch);
            upper = false;
        }

        // A name made only of underscores leaves the builder empty, and the NsTok text is used in
        // its place.
        var result = sb.Length == 0 ? LocalizedStrings.NsTok() : sb.ToString();
        // A result that does not begin with a letter gets the LPrefix text in front, so "9_lives",
        // which becomes "9Lives", is prefixed.
        return char.IsLetter(result[0]) ? result : LocalizedStrings.LPrefix() + result;
    }
}
