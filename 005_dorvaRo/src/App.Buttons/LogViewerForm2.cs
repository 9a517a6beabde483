/*
 * Mirrors a source RichTextBox in a separate window, with at most one window per source kept in a
 * static map. The source's TextChanged only marks the copy as stale; a 400 ms timer, scrolling
 * back to the end and Ctrl+End then call SyncNow, which copies the rich text only when forced or
 * when the reader is at the end with nothing selected. Save, print and PDF export work on the
 * source text, and closing the window unhooks the source, stops the timer and frees the map entry.
 */
using System.Drawing.Printing;
using System.Text;
using DorvaRo.Localization;
using UiStrings = Resources.UiStrings;

namespace App.Buttons;

/// <summary>
/// Modeless read-only window that mirrors a RichTextBox log. While the view sits at the end it follows the
/// source; otherwise a small "new entries" marker appears until the user scrolls down or presses Ctrl+End.
/// Colors follow the source on every refresh.
/// </summary>
internal sealed class LogViewerForm2 : Form
{
    /// <summary>Lines above the last one that still count as scrolled to the end.</summary>
    private const int ConfinementMargin = 1;

    /// <summary>Interval of the change check in milliseconds.</summary>
    private const int PollMs = 400;

    /// <summary>
    /// Keyed by source box; OnFormClosed removes the entry, so a later ShowViewer call for the same
    /// box builds a fresh window.
    /// </summary>
    private static readonly Dictionary<RichTextBox, LogViewerForm2> Open = [];

    private readonly RichTextBox _source;
    private readonly RichTextBox _view;
    private readonly ToolStripLabel _lblNew = new() { Visible = false, ForeColor = Color.DarkOrange };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = PollMs };
    /// <summary>
    /// Starts true so the forced sync in the constructor copies the source right away.
    /// </summary>
    private bool _dirty = true;

    /// <summary>Shows the log for the source box, or brings its existing window to the front.</summary>
    public static void ShowViewer(RichTextBox source)
    {
        // An already open window is restored if minimized and activated instead of opening a
        // second copy.
        if (Open.TryGetValue(source, out var existing))
        {
            if (existing.WindowState == FormWindowState.Minimized) existing.WindowState = FormWindowState.Normal;
            existing.Activate();
            return;
        }

        // The title uses the text of the nearest enclosing TabPage, with one substring replaced;
        // with no tab or an empty tab text only the base title is used.
        var tabTitle = Ancestors(source).OfType<TabPage>().FirstOrDefault()?.Text;
        var title = tabTitle is { Length: > 0 } tab
            ? L.T(UiStrings.LogViewer()) + UiStrings.TitleSeparator() + tab.Replace(UiStrings.TabTextSearch(), UiStrings.TabTextReplacement())
            : L.T(UiStrings.LogViewer());

        var form = new LogViewerForm2(source, title);
        // Registered before Show so any later call for this source finds the window; the source's
        // own form becomes the owner.
        Open[source] = form;
        form.Show(source.FindForm()!);
    }

    private static IEnumerable<Control> Ancestors(Control control)
    {
        for (var parent = control.Parent; parent is not null; parent = parent.Parent)
            yield return parent;
    }

    private LogViewerForm2(RichTextBox source, string title)
    {
        _source = source;

        _view = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Both,
            BackColor = source.BackColor,
            ForeColor = source.ForeColor,
            Font = source.Font,
            BorderStyle = BorderStyle.None,
        };

        Text = title;
        Icon = source.FindForm()?.Icon;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1280, 800);
        MinimumSize = new Size(600, 300);
        KeyPreview = true;

        var wrap = new ToolStripButton(L.T(UiStrings.WordWrap())) { CheckOnClick = true, ToolTipText = L.T(UiStrings.WordWrapTitle()) };
        wrap.CheckedChanged += (_, _) => _view.WordWrap = wrap.Checked;

        _lblNew.Text = L.T(UiStrings.NewEntriesAvailable());

        var legend = UiBuilders.CreateToolStrip(new ToolStripItem[]
        {
            UiBuilders.CreateToolStripButton(L.T(UiStrings.Save()), IconFactory.DiskIcon(), L.T(UiStrings.SaveTitle()), SaveToFile),
            UiBuilders.CreateToolStripButton(L.T(UiStrings.Print()), IconFactory.ComputerIcon(), L.T(UiStrings.PrintTitle()), Print),
            UiBuilders.CreateToolStripButton(UiStrings.Pdf(), IconFactory.LabelTagIcon(), L.T(UiStrings.PrintToPdfTitle()), SaveAsPdf),
            new ToolStripSeparator(),
            UiBuilders.CreateToolStripButton(L.T(UiStrings.Copy()), IconFactory.DocumentIcon(), L.T(UiStrings.CopyTitle()), CopyText),
            wrap,
            new ToolStripSeparator(),
            _lblNew,
        });

        Controls.Add(_view);
        Controls.Add(UiBuilders.CreateSectionHeader(title, legend));

        // The handler only sets a flag, so frequent source edits cost nothing until the next sync.
        _source.TextChanged += OnSourceChanged;
        _timer.Tick += OnTimerTick;
        _view.VScroll += OnViewScroll;
        KeyDown += OnKeyDown;
        FormClosed += OnFormClosed;

        SyncNow(force: true);
        _timer.Start();
    }

    private void OnSourceChanged(object? sender, EventArgs e) => _dirty = true;

    /// <summary>
    /// Two passes normalize line endings: existing CrLf pairs are first reduced, then every ending
    /// is expanded once, so no pair is doubled.
    /// </summary>
    private string LogText => _source.Text.Replace(UiStrings.CrLf(), UiStrings.Lf()).Replace(UiStrings.Lf(), UiStrings.CrLf());

    /// <summary>File name built from the window title, the current time and the given ending.</summary>
    private string PrintableFileName(string fileName)
    {
        // Characters that are invalid in file names are dropped from the title and spaces become
        // dashes; the final Replace then shortens double dashes in one pass.
        var clean = new string(Text.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Replace(' ', '-');
        return (UiStrings.FileNamePrefix() + clean + UiStrings.Dash() + DateTime.Now.ToString(UiStrings.TimestampFormat())
            + UiStrings.FileNameSeparator() + fileName).Replace(UiStrings.DoubleDash(), UiStrings.Dash());
    }

    private void SaveToFile()
    {
        using var dialog = new SaveFileDialog
        {
            Filter = L.T(UiStrings.LogViewerFilter()),
            FileName = PrintableFileName(UiStrings.LogFileEnding()),
            AddExtension = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // A chosen .rtf name saves the source's rich text with its colors; any other name
            // writes the plain normalized text as UTF-8 with a byte order mark.
            if (Path.GetExtension(dialog.FileName).Equals(UiStrings.RtfExtension(), StringComparison.OrdinalIgnoreCase))
                _source.SaveFile(dialog.FileName, RichTextBoxStreamType.RichText);
            else
                File.WriteAllText(dialog.FileName, LogText, new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported here; any other exception propagates to the
            // caller.
            UiBuilders.ShowError(this, ex.Message);
        }
    }

    private void Print()
    {
        // The dialog edits the same document's printer settings, so the choice made there is what
        // PrintDocument prints; page ranges are disabled.
        using var document = PrintHelper.CreatePrintDocument(Text, LogText);
        using var dialog = new PrintDialog
        {
            Document = document,
            UseEXDialog = true,
            AllowSomePages = false,
        };

        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        PrintDocument(document);
    }

    private void SaveAsPdf()
    {
        // Export relies on the named PDF printer; without it the user gets an error and no file
        // dialog.
        if (!PrintHelper.IsPdfPrinterInstalled())
        {
            UiBuilders.ShowError(this, L.T(UiStrings.PdfPrinterMissing(), UiStrings.PdfPrinterName()));
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Filter = UiStrings.PdfFilter(),
            FileName = PrintableFileName(UiStrings.PdfExtension()),
            AddExtension = true,
            DefaultExt = UiStrings.PdfExtension(),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        using var document = PrintHelper.CreatePrintDocument(Text, LogText);

        // PrintToFile with PrintFileName sends the PDF printer's output to the path picked in the
        // dialog.
        document.PrinterSettings.PrinterName = UiStrings.PdfPrinterName();
        document.PrinterSettings.PrintToFile = true;
        document.PrinterSettings.PrintFileName = dialog.FileName;

        // The standard controller prints without showing a progress dialog.
        document.PrintController = new StandardPrintController();
        PrintDocument(document);
    }

    private void PrintDocument(PrintDocument document)
    {
        try
        {
            // The wait cursor covers the blocking Print call, and the finally block clears it even
            // when printing fails.
            UseWaitCursor = true;
            document.Print();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidPrinterException or IOException)
        {
            UiBuilders.ShowError(this, ex.Message);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void CopyText() => ExportHelper.CopyText(_view);

    private bool IsScrolledToEnd()
    {
        if (_view.TextLength == 0) return true;
        // The character at the bottom-left of the client area, inset by one pixel, gives the last
        // visible line. With 100 lines the last index is 99, so a bottom line of 98 or 99 counts
        // as the end; an empty view always does.
        var bottomLine = _view.GetLineFromCharIndex(_view.GetCharIndexFromPosition(new Point(1, _view.ClientSize.Height - 1)));
        return bottomLine >= _view.Lines.Length - 1 - ConfinementMargin;
    }

    /// <summary>Copies the source into the view when forced, or when the view sits at the end with no selection; otherwise shows the marker.</summary>
    private void SyncNow(bool force)
    {
        // Nothing new to copy, so any marker left from earlier is hidden.
        if (!_dirty)
        {
            _lblNew.Visible = false;
            return;
        }

        // While the reader is scrolled up or has a selection, replacing Rtf would jump the view;
        // the marker shows instead and _dirty stays set, so a later tick, scroll or Ctrl+End
        // retries.
        if (!force && (!IsScrolledToEnd() || _view.SelectionLength > 0))
        {
            _lblNew.Visible = true;
            return;
        }

        // After the whole Rtf is copied, which carries the source's colors, the caret moves to the
        // end so the view keeps following.
        _dirty = false;
        _lblNew.Visible = false;
        _view.Rtf = _source.Rtf;
        _view.SelectionStart = _view.TextLength;
        _view.ScrollToCaret();
    }

    private void OnTimerTick(object? sender, EventArgs e) => SyncNow(force: false);

    private void OnViewScroll(object? sender, EventArgs e)
    {
        // Scrolling back to the end syncs at once instead of waiting for the next tick.
        if (IsScrolledToEnd()) SyncNow(force: false);
    }

    private void OnKeyDown(object? sender, KeyEventArgs? e)
    {
        // KeyPreview lets the form see Ctrl+End before the text box, and forcing the sync
        // overrides both the scroll position and any selection.
        if (e is null || !e.Control || e.KeyCode != Keys.End) return;
        SyncNow(force: true);
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs args)
    {
        // Unsubscribing stops the source from holding this closed form; disposing the timer ends
        // further ticks.
        _source.TextChanged -= OnSourceChanged;
        _timer.Dispose();
        Open.Remove(_source);
    }
}
