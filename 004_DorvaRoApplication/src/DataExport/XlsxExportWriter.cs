/*
 * Builds an Excel workbook in memory with one worksheet and saves it to the caller's stream.
 * WriteColumnsAsync writes a bold header row and moves the write position to row 2. WriteRowAsync
 * then fills one row per call, in header order. Nothing reaches the stream until FlushAsync saves
 * the workbook, and DisposeAsync disposes only the workbook.
 */
using System.Linq;
using ApiCompatibility;
using ClosedXML.Excel;
using DorvaRo.Domain.Entities;
using Strings = Resources.LocalizedStrings;

namespace DataExport;

internal sealed class XlsxExportWriter : IRowWriter, IAsyncDisposable
{
    private readonly Stream       _stream;
    private readonly XLWorkbook   _workbook;
    private readonly IXLWorksheet _sheet;

    private string[] _columns = Array.Empty<string>();
    private int      _row     = 1;

    public XlsxExportWriter(Stream stream, string sheetName)
    {
        _stream   = stream;
        _workbook = new XLWorkbook();
        _sheet    = _workbook.Worksheets.Add(SanitizeSheetName(sheetName));
    }

    public Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken ct)
    {
        _columns = columns.Select(c => c.ColumnName).ToArray();

        for (var i = 0; i < _columns.Length; i++)
            _sheet.Cell(1, i + 1).Value = _columns[i];

        _sheet.Row(1).Style.Font.Bold = true;
        _row = 2;
        return Task.CompletedTask;
    }

    public Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken ct)
    {
        for (var i = 0; i < _columns.Length; i++)
        {
            // A key that is absent from the row leaves v null, so its cell becomes blank.
            row.TryGetValue(_columns[i], out var v);
            _sheet.Cell(_row, i + 1).Value = ToCellValue(v);
        }
        _row++;
        return Task.CompletedTask;
    }

    public Task FlushAsync(CancellationToken ct)
    {
        // Column widths are measured over rows 1 to at most 5000; with 10,000 data rows _row is
        // 10,002, so later rows are ignored.
        _sheet.Columns().AdjustToContents(1, Math.Min(_row, 5000));
        _workbook.SaveAs(_stream);
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        _workbook.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Integer types widen to long, so a ulong above long.MaxValue makes Convert.ToInt64 throw.
    /// </summary>
    private static XLCellValue ToCellValue(object? v) => v switch
    {
        null or DBNull                    => Blank.Value,
        bool   b                          => b,
        string s                          => s,
        DateTime dt                       => dt,
        TimeSpan ts                       => ts,
        byte or sbyte or short or ushort or int or uint or long or ulong
                                          => Convert.ToInt64(v),
        float or double or decimal        => Convert.ToDouble(v),
        _                                 => v.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Blank names, and names that are empty once listed characters are removed, both get the
    /// fallback; longer results are cut to 31 characters.
    /// </summary>
    private static string SanitizeSheetName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return Strings.amA();
        var strip = new string((name ?? "").Where(c => Strings.GetStringEntry4495().IndexOf(c) < 0).ToArray()).Trim();
        if (strip.Length == 0) strip = Strings.amA();
        return strip.Length <= 31 ? strip : strip[..31];
    }
}
