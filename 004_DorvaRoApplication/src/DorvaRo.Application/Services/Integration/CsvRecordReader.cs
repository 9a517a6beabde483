/*
 * Reads a delimited text file described by an IntegrationSource and yields each data record as a
 * case-insensitive dictionary from column name to string or null. ReadAsync opens the file with
 * the resolved encoding and pulls field lists from ReadRecordsAsync. It takes the first record
 * either as the header, cleaned by NormalizeHeaders, or as a width template for Column1..N names,
 * then maps later records onto those names. ReadRecordsAsync keeps its parsing state across buffer
 * reads, while Append caps field growth and FinishField closes each field.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
///     CSV stream adapter for the generic row pipeline.
///
///     This reader knows nothing about database writes.
///     It turns a delimited text file into dictionary-shaped rows,
///     so every later stage stays format-neutral.
/// </summary>
public static class CsvRecordReader
{
    /// <summary>
    /// Append throws once a field reaches this many characters, so a runaway field cannot grow
    /// without bound.
    /// </summary>
    private const int MaxFieldChars = 8 * 1024 * 1024;

    /// <summary>
    ///     Yield physical CSV records as row fragments.  Column order is preserved
    ///     by the CSV header when present; headerless mode uses one-based indexes.
    /// </summary>
    public static async IAsyncEnumerable<IDictionary<string, object>> ReadAsync(
        IntegrationSource source,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(source.CsvDelimiter))
            throw new InvalidOperationException(Localizer.T("Csv.Delimiter.Required"));

        // The two-character text backslash-t means a tab; otherwise only the first character
        // counts, so ";;" acts as ";".
        var delimiter = source.CsvDelimiter == "\\t" ? '\t' : source.CsvDelimiter[0];
        // A '\0' quote turns quoting off, because the opening test in ReadRecordsAsync requires
        // quote != '\0'.
        var quote = string.IsNullOrEmpty(source.CsvQuote) ? '\0' : source.CsvQuote[0];

        // A byte order mark in the file overrides the configured encoding.
        using var reader = new StreamReader(
            new FileStream(source.FilePath, FileMode.Open, FileAccess.Read,
                FileShare.Read, 65536, useAsync: true),
            EncodingResolver.ResolveEncoding(source.Encoding),
            detectEncodingFromByteOrderMarks: true);

        string[]? columns = null;
        long row = 0;
        await foreach (var record in ReadRecordsAsync(reader, delimiter, quote, ct)
                           .ConfigureAwait(false))
        {
            // In headerless mode the first record fixes the width: three fields give
            // Column1..Column3, and that record then falls through as data.
            if (columns == null)
            {
                columns = source.CsvHasHeader
                    ? NormalizeHeaders(record)
                    : Enumerable.Range(1, record.Count)
                        .Select(static i => "Column" + i)
                        .ToArray();
                if (source.CsvHasHeader) continue;
            }

            // Counts data rows only, blank ones included, so the error below reports the position
            // after the header.
            row++;
            if (record.Count == 1 && record[0].Length == 0) continue; // blank line

            // Shorter records are accepted and their missing columns become null; wider ones
            // throw.
            if (record.Count > columns!.Length)
                throw new InvalidDataException(
                    Localizer.T("Csv.RowTooWide", row, record.Count, columns.Length));

            var item = new Dictionary<string, object?>(
                columns.Length, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < columns.Length; i++)
            {
                var value = i < record.Count ? record[i] : null;
                // An empty CsvNullText disables null mapping; the match is exact and ordinal,
                // whether or not the field was quoted.
                if (value != null && source.CsvNullText.Length > 0 && value == source.CsvNullText)
                    value = null;
                item[columns[i]] = value;
            }
            yield return item;
        }
    }

    /// <summary>
    /// Trims names, names blanks by position and suffixes case-insensitive repeats, e.g.
    /// "Id","id"," " becomes Id, id_2, Column3.
    /// </summary>
    private static string[] NormalizeHeaders(List<string> raw)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new string[raw.Count];
        for (var i = 0; i < raw.Count; i++)
        {
            var name = raw[i].Trim();
            if (name.Length == 0) name = "Column" + (i + 1);
            var candidate = name;
            for (var suffix = 2; !seen.Add(candidate); suffix++)
                candidate = name + "_" + suffix;
            output[i] = candidate;
        }
        return output;
    }

    /// <summary>
    ///     RFC-4180-style character state machine.  Quotes may contain delimiters,
    ///     newlines, and doubled quotes.
    /// </summary>
    private static async IAsyncEnumerable<List<string>> ReadRecordsAsync(
        TextReader reader, char delimiter, char quote,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Every flag below survives across reads, so a quoted field or a CRLF pair may span two
        // buffers.
        var buffer = new char[32 * 1024];
        var field = new StringBuilder();
        var record = new List<string>();
        var inQuotes = false;
        // Set after a quote inside a quoted field; the next character decides whether it was a
        // doubled quote or the closing one.
        var quoteClosed = false;
        // Once a field has had a quoted section, later quotes in it are literal text, so "ab"c"
        // yields abc".
        var quotedField = false;
        var sawAny = false;
        var previousWasCarriageReturn = false;

        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), ct)
                   .ConfigureAwait(false)) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                var ch = buffer[i];
                // Swallows the LF of a CRLF so the pair ends only one record; a lone CR or LF also
                // ends one.
                if (previousWasCarriageReturn)
                {
                    previousWasCarriageReturn = false;
                    if (ch == '\n') continue;
                }
                // Marks pending content so a last line without a newline is still emitted.
                sawAny = true;

                if (inQuotes)
                {
                    if (quoteClosed)
                    {
                        quoteClosed = false;
                        if (ch == quote)
                        {
                            field.Append(quote);
                            continue;
                        }
                        inQuotes = false;
                    }
                    else if (ch == quote)
                    {
                        quoteClosed = true;
                        continue;
                    }
                    else
                    {
                        Append(field, ch);
                        continue;
                    }
                }

                // A quote opens a quoted section only at the very start of a field; elsewhere it
                // is plain text.
                if (ch == quote && quote != '\0' && field.Length == 0 && !quotedField)
                {
                    inQuotes = true;
                    quotedField = true;
                    continue;
                }

                if (ch == delimiter)
                {
                    FinishField(ref field, ref record, ref quotedField);
                    continue;
                }

                // Line breaks end a record only outside quotes; inside quotes they were appended
                // above.
                if (ch is '\r' or '\n')
                {
                    FinishField(ref field, ref record, ref quotedField);
                    yield return record;
                    record = new List<string>();
                    sawAny = false;
                    previousWasCarriageReturn = ch == '\r';
                    continue;
                }

                Append(field, ch);
            }
        }

        // A closing quote seen just before end of file is accepted; being still inside the quotes
        // is not.
        if (inQuotes && !quoteClosed)
            throw new InvalidDataException(Localizer.T("Csv.UnclosedQuote"));
        // A trailing newline leaves nothing pending, and an empty file yields no records at all.
        if (sawAny || record.Count > 0)
        {
            FinishField(ref field, ref record, ref quotedField);
            yield return record;
        }
    }

    private static void Append(StringBuilder builder, char value)
    {
        if (builder.Length >= MaxFieldChars)
            throw new InvalidDataException(Localizer.T("Csv.FieldTooLarge"));
        builder.Append(value);
    }

    /// <summary>
    /// Resets quotedField so the next field may open its own quoted section.
    /// </summary>
    private static void FinishField(
        ref StringBuilder field, ref List<string> record, ref bool quotedField)
    {
        record.Add(field.ToString());
        field.Clear();
        quotedField = false;
    }
}
