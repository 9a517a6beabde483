namespace App.Buttons;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using DorvaRo.Localization;
using UiStrings = global::Resources.UiStrings;

/// <summary>Prints a generated script.</summary>
internal static class PrintHelper
{
    public const string PdfPrinter = "Microsoft Print to PDF";

    /// <summary>True when the PDF printer is installed.</summary>
    public static bool IsPdfPrinterInstalled() =>
        PrinterSettings.InstalledPrinters.Cast<string>()
            .Contains(UiStrings.PdfPrinterName(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Builds a <see cref="PrintDocument"/> for <c>output</c>, ready to Print or Print Preview.</summary>
    public static PrintDocument CreatePrintDocument(string title, string output)
    {
        var lines = output.Replace(UiStrings.EmDash(), UiStrings.Hyphen()).Split('\n');
        var printedAt = DateTime.Now;

        var document = new PrintDocument
        {
            DocumentName = title,
            DefaultPageSettings = { Margins = new Margins(50, 50, 50, 50) },
        };

        // A fresh Queue and index per print run, so printing again doesn't inherit
        // a half-consumed queue from a previous print.
        var font = new Font(FontAvailable(UiStrings.PrintFont()) ? UiStrings.PrintFont() : UiStrings.FallbackPrintFont(), 8f);
        var headerFont = new Font(UiStrings.HeaderPrintFont(), 8f, FontStyle.Bold);
        var queue = new Queue<string>();
        var next = 0;
        var page = 0;

        // page is reset as well, so numbering restarts at 1 on every run, for example a preview
        // followed by a real print.
        document.BeginPrint += (_, _) => { queue.Clear(); next = 0; page = 0; };
        // The document owns both fonts. They are released only when the caller disposes it.
        document.Disposed += (_, _) => { font.Dispose(); headerFont.Dispose(); };

        document.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            var bounds = e.MarginBounds;

            var header = title + UiStrings.HeaderGap() + printedAt.ToString(UiStrings.PrintStampFormat())
                + UiStrings.HeaderGap() + L.T(UiStrings.PageNumber(), ++page);
            g.DrawString(header, headerFont, Brushes.Black, bounds.Left, bounds.Top);
            var y = bounds.Top + headerFont.GetHeight(g) + 6f;

            // The rule sits 3 units up, centred in the 6-unit gap below the header.
            g.DrawLine(Pens.Gray, bounds.Left, y - 3f, bounds.Right, y - 3f);

            // One line at a time and stop when there is no room left. DrawString
            // with an unbounded layout area renders the first line and lets the
            // rest run off the bottom of the page.
            var lineHeight = font.GetHeight(g);

            // Wrap rather than let DrawString clip the part that doesn't fit: a printed
            // script is wider than the page and the tail of it is what gets cut off.
            var charWidth = g.MeasureString(new string('M', 50), font, int.MaxValue,
                StringFormat.GenericTypographic).Width / 50f;
            // The floor of 20 keeps the wrapping step above zero, since a step of zero would loop
            // forever. With a 750-unit width and 6.25 per char, a line holds 120 chars.
            var charsPerLine = Math.Max(20, (int)(bounds.Width / charWidth));

            // A row is drawn only if all of its height fits above the bottom margin.
            while (y + lineHeight <= bounds.Bottom)
            {
                // Wrapped pieces of a source line that don't fit stay queued and start the next
                // page.
                if (queue.Count == 0)
                {
                    if (next >= lines.Length) break;
                    var line = lines[next++].Replace(UiStrings.Tab(), UiStrings.TabReplacement());
                    // An empty line produces no pieces, so a blank marker keeps its row.
                    if (line.Length == 0) queue.Enqueue(UiStrings.BlankLine());
                    for (var start = 0; start < line.Length; start += charsPerLine)
                        queue.Enqueue(line.Substring(start, Math.Min(charsPerLine, line.Length - start)));
                }

                g.DrawString(queue.Dequeue(), font, Brushes.Black, bounds.Left, y,
                    StringFormat.GenericTypographic);
                y += lineHeight;
            }

            e.HasMorePages = queue.Count > 0 || next < lines.Length;
        };

        return document;
    }

    /// True when the font is installed rather than substituted for a stand-in.
    private static bool FontAvailable(string name)
    {
        // When a family is not installed, a substitute font is created and its Name differs from
        // the one requested.
        using var f = new Font(name, 8f);
        return string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase);
    }
}
