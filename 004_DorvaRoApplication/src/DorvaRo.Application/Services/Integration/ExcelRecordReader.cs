using ClosedXML.Excel;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>Excel (.xlsx). The file is opened read-only and NEVER saved — it is
/// an intake format, not something DorvaRo rewrites. First row is headers; cell
/// values keep their native type (number/date stay numbers/dates) so a later DB
/// insert is typed correctly. <see cref="Sheets"/> lists sheets for configuration.</summary>
public static class ExcelRecordReader
{
    public static async IAsyncEnumerable<IDictionary<string, object?>> ReadAsync(
        IntegrationSource source,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // ReadWrite sharing lets the file be read while another process has it open for writing.
        using var stream = new FileStream(source.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var book = new XLWorkbook(stream);

        IXLWorksheet sheet;
        if (!string.IsNullOrWhiteSpace(source.ExcelSheet))
        {
            if (!book.Worksheets.TryGetWorksheet(source.ExcelSheet.Trim(), out var named))
                throw new InvalidDataException(Localizer.T("excel_sheet_missing",
                    source.ExcelSheet, string.Join(", ", book.Worksheets.Select(w => w.Name))));
            sheet = named;
        }
        else
            sheet = book.Worksheets.First();

        var used = sheet.RangeUsed();
        // A sheet with no used cells yields no records.
        if (used is null) yield break;

        var columns = DedupeColumns(
            used.FirstRow().Cells().Select(c => c.GetFormattedString().Trim()).ToList());

        // Skip(1) drops the header row. Cells are indexed relative to the used range, which keeps
        // them aligned with the header columns. Cells beyond the header width are ignored.
        foreach (var row in used.RowsUsed().Skip(1))
        {
            ct.ThrowIfCancellationRequested();
            // This uses the same comparer as DedupeColumns, so the deduped names can never
            // overwrite each other here.
            var dict = new Dictionary<string, object?>(columns.Length, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < columns.Length; i++)
                dict[columns[i]] = ConvertCellValue(row.Cell(i + 1).Value);
            yield return dict;
        }
    }

    /// <summary>Sheet names of a workbook, for configuring source.sheet.</summary>
    public static List<string> Sheets(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var book = new XLWorkbook(stream);
        return book.Worksheets.Select(w => w.Name).ToList();
    }

    /// <summary>Typed cell value. ClosedXML gives a tagged union (matched on Type);
    /// empty cells come back as null, not DBNull, and error cells as their text.
    /// Datetime cells surface as DateTime (so a typed custom-Excel column can be
    /// inserted as a real date); numeric-looking strings stay text — the processor's
    /// expression engine is where string→number conversion belongs.
    /// Excel stores every number as double; a whole value safely below 2^53 is
    /// returned as a long, so a "7" code column arrives as long 7, exactly as every
    /// source connector emits it. Other numbers are returned as decimal.</summary>
    internal static object? ConvertCellValue(XLCellValue v)
    {
        switch (v.Type)
        {
            case XLDataType.Blank:
                return null;
            case XLDataType.Boolean:
                return v.GetBoolean();
            case XLDataType.Number:
                var d = v.GetNumber();
                // The 9e15 bound sits just under 2^53 (about 9.007e15), so every whole double in
                // range converts to long exactly. For example, 7.0 becomes long 7 and 2.5 becomes
                // decimal 2.5.
                return d == Math.Floor(d) && Math.Abs(d) < 9e15 ? (long)d : (object)(decimal)d;
            case XLDataType.DateTime:
                return v.GetDateTime();
            case XLDataType.TimeSpan:
                return v.GetTimeSpan();
            case XLDataType.Text:
                return v.GetText();
            default:
                return v.ToString();
        }
    }

    /// <summary>Unique, non-blank column names. Blank or duplicate headers would
    /// otherwise silently collapse into one dictionary entry, and the processor's
    /// json_object path would then read "". Positional fallback $N in the same
    /// format as JsonRecordReader/XmlRecordReader; a duplicate gets the next free
    /// numeric suffix (a$2, a$3, ...) so no column is ever lost.</summary>
    private static string[] DedupeColumns(List<string> names)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new string[names.Count];
        for (var i = 0; i < names.Count; i++)
        {
            // The fallback is 1-based to match row.Cell(i + 1), so a blank third header becomes
            // "$3".
            var name = names[i].Length > 0 ? names[i] : "$" + (i + 1);
            var unique = name;
            // Because the names compare case-insensitively, "A" and "a" collide. Headers
            // "a","a","a" become a, a$2, a$3, and a literal "$2" that clashes with a generated
            // name becomes "$2$2".
            for (var n = 2; !taken.Add(unique); n++) unique = $"{name}$" + n;
            result[i] = unique;
        }
        return result;
    }
}
