/*
 * Shows a log file from the log folder in a read-only rich text box and colours each line by its
 * parsed level. The constructor builds the toolbar, the file and tail combo boxes and the wrap
 * checkbox, then fills the file list; after that, any change of file or tail selection runs
 * Reload. Reload reads the selected file even while another writer still holds it open, keeps only
 * the last N lines chosen in the tail box, and passes them to Display. Display appends timestamp,
 * level, category and message as separately coloured runs while redrawing is suspended. Toolbar
 * actions open another file, start an external process on the folder, reload, or copy all text.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Domain;
using DorvaRo.Localization;

namespace DorvaRo.UI;

/// <summary>
/// Zeigt Textprotokolle aus dem Protokollordner mit farbiger Hervorhebung nach Stufe.
/// </summary>
public sealed partial class LogViewerForm : Form
{
    /// <summary>
    /// The order must match the tail combo items, because TailLines indexes this array with the
    /// combo's SelectedIndex.
    /// </summary>
    private static readonly int[] TailChoices = { 200, 1000, 5000, 0 }; // 0 = die ganze Datei
    private static readonly Color CInfo = Color.Gainsboro, CWarn = Color.Orange, CError = Color.OrangeRed,
        CDebug = Color.MediumPurple, CTimestamp = Color.DimGray, CCategory = Color.SteelBlue, CTrace = Color.Gray;

    /// <summary>
    /// Entries in _cboFile are file names relative to this folder, except full paths added by
    /// OpenOtherFile.
    /// </summary>
    private readonly string _logDir;
    private readonly ComboBox _cboFile;
    private readonly ComboBox _cboTail;
    private readonly CheckBox _chkWrap;
    private readonly RichTextBox _text;
    private const string LicenseLog = "dorvaro-license.log";
    private const int WM_SETREDRAW = 0x000B;

    /// <summary>
    /// Used only by Suspend and Resume to toggle redrawing of the text box.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
    private static extern nint SendMessage(
        nint hWnd,
        int msg,
        nint wParam,
        nint lParam);

    /// <summary>
    /// Matches lines shaped as a date, a time with milliseconds, a three-letter uppercase level in
    /// brackets, a category without whitespace, " - " and the message. Lines of any other shape
    /// fall through to the plain branch in Display.
    /// </summary>
    private static readonly Regex LogLineRegexRegex = new("^(?<ts>\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d\\.\\d{3}) \\[(?<lvl>[A-Z]{3})\\] (?<cat>[^\\s]+) - (?<msg>.*)$");
    private static Regex LogLineRegex() => LogLineRegexRegex;

    public LogViewerForm()
    {
        _logDir = WorkDirs.Logs;
        _cboFile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, DropDownWidth = 560 };
        _cboTail = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        _chkWrap = new CheckBox { Text = L.T(Resources.UiStrings.iY()), AutoSize = true, Checked = false }; // standardmäßig aus
        _text = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            WordWrap = false,
            DetectUrls = false,
            BackColor = Color.FromArgb(30, 30, 36),
            ForeColor = Color.Gainsboro,
            Font = new Font(Resources.UiStrings.BQ(), 9f),
            BorderStyle = BorderStyle.None,
            ScrollBars = RichTextBoxScrollBars.Both
        };
        Text = L.T(Resources.UiStrings.iy());
        ClientSize = new Size(960, 620);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        Font = new Font(L.UiFont, 9.5f);

        // --- Leiste oben: Datei - Größe - Zeilenumbruch ---
        FormIconHelper.ApplyFormIcon(this);
        foreach (var choice in TailChoices)
            _cboTail.Items.Add(choice == 0 ? L.T(Resources.UiStrings.iZ(), Resources.UiStrings.iz()) : L.T(Resources.UiStrings.iZ(), choice.ToString(Resources.UiStrings.DB())));
        // Set before the SelectedIndexChanged handlers are attached, so it does not trigger a
        // Reload.
        _cboTail.SelectedIndex = 0; // standardmäßig die letzten 200 Zeilen
        _cboFile.SelectedIndexChanged += (_, _) => Reload();
        _cboTail.SelectedIndexChanged += (_, _) => Reload();
        _chkWrap.CheckedChanged += (_, _) =>
        {
            // When wrapping is on, lines never run past the right edge, so only the vertical
            // scrollbar is kept.
            _text.WordWrap = _chkWrap.Checked;
            _text.ScrollBars = _chkWrap.Checked ? RichTextBoxScrollBars.Vertical : RichTextBoxScrollBars.Both;
        };

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(8, 8, 8, 4),
            WrapContents = false
        };
        top.Controls.Add(new Label { Text = L.T(Resources.UiStrings.JA()), AutoSize = true, Padding = new Padding(0, 5, 4, 0) });
        top.Controls.Add(_cboFile);
        top.Controls.Add(_cboTail);
        top.Controls.Add(_chkWrap);

        // --- Leiste unten: Schließen ---
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 46,
            Padding = new Padding(8)
        };
        var btnClose = new Button { Text = L.T(Resources.UiStrings.cP()), Width = 90, DialogResult = DialogResult.OK };
        bottom.Controls.Add(btnClose);

        var toolbar = UiBuilders.CreateToolStrip(new ToolStripItem[]
        {
            UiBuilders.CreateToolStripButton(L.T(Resources.UiStrings.BT()), IconFactory.FolderIcon(), null, OpenOtherFile),
            UiBuilders.CreateToolStripButton(L.T(Resources.UiStrings.Ja()), null, null, Reload),
            UiBuilders.CreateToolStripButton(L.T(Resources.UiStrings.JB()), IconFactory.DocumentIcon(), null, CopyAll),
            UiBuilders.CreateToolStripButton(L.T(Resources.UiStrings.Jb()), IconFactory.FolderIcon(), null, OpenFolder)
        });

        var textHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 4) };
        textHost.Controls.Add(_text);

        // Docked controls are laid out from the last added to the first. The section header is
        // added last so it sits above the top bar, and the fill panel added first takes the space
        // left over.
        Controls.Add(textHost);
        Controls.Add(bottom);
        Controls.Add(top);
        Controls.Add(UiBuilders.CreateSectionHeader(Text, toolbar));

        AcceptButton = btnClose;
        CancelButton = btnClose;

        // Selecting the first entry in FillFileList raises Reload through the handler. The
        // explicit Reload still shows the placeholder text when the folder is missing and the list
        // stays empty.
        FillFileList();
        Reload();
    }

    /// <summary>
    /// Öffnet eine beliebige Protokolldatei über einen Dateidialog und wählt sie in der Liste aus.
    /// </summary>
    private void OpenOtherFile()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = Resources.UiStrings.JC(),
            InitialDirectory = Directory.Exists(_logDir) ? _logDir : null,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The full path is stored. Path.Combine in Reload returns a rooted second argument
        // unchanged, so the file loads from where it was picked. Setting SelectedItem then runs
        // Reload.
        if (!_cboFile.Items.Contains(dialog.FileName))
            _cboFile.Items.Add(dialog.FileName);
        _cboFile.SelectedItem = dialog.FileName;
    }

    protected override bool ProcessCmdKey(
        ref Message msg,
        Keys keyData)
    {
        // Ctrl+Shift+L selects that file only when it exists in the log folder. Returning true
        // marks the key as handled; every other key goes to the base so Enter and Esc still reach
        // the close button.
        if (keyData == (Keys.Control | Keys.Shift | Keys.L) && File.Exists(Path.Combine(_logDir, Resources.UiStrings.Jc())))
        {
            if (!_cboFile.Items.Contains(Resources.UiStrings.Jc()))
                _cboFile.Items.Add(Resources.UiStrings.Jc());
            _cboFile.SelectedItem = Resources.UiStrings.Jc();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void OpenFolder()
    {
        try
        {
            var selected = _cboFile.SelectedItem as string;
            var selectedPath = selected != null ? Path.Combine(_logDir, selected) : null;
            // With an existing selected file, the argument is built around that file's path;
            // otherwise it is built around the quoted log folder. Failures from Process.Start are
            // shown as an error dialog.
            var arguments = selectedPath != null && File.Exists(selectedPath)
                ? Resources.UiStrings.JD() + PackageEnvironment.ResolvePackagedPath(selectedPath) + Resources.UiStrings.aV()
                : Resources.UiStrings.aV() + PackageEnvironment.ResolvePackagedPath(_logDir) + Resources.UiStrings.aV();
            Process.Start(Resources.UiStrings.Jd(), arguments);
        }
        catch (Exception ex)
        {
            UiBuilders.ShowError(this, ex.Message);
        }
    }

    private void FillFileList()
    {
        // Clearing also resets the selection, so a missing folder leaves the list empty and Reload
        // shows the placeholder.
        _cboFile.Items.Clear();
        if (!Directory.Exists(_logDir)) return;

        // The file names are sorted, and names with the excluded prefix are dropped, ignoring
        // case. The fixed entry from Je() is always placed first.
        var files = new DirectoryInfo(_logDir).EnumerateFiles(Resources.UiStrings.JE())
            .OrderBy(f => f.Name)
            .Select(f => f.Name)
            .Where(n => !n.StartsWith(Resources.UiStrings.acF(), StringComparison.OrdinalIgnoreCase))
            .ToArray();

        _cboFile.Items.Add(Resources.UiStrings.Je());
        foreach (var f in files) _cboFile.Items.Add(f);
        if (_cboFile.Items.Count > 0) _cboFile.SelectedIndex = 0;
    }

    /// <summary>Zeilenzahl aus dem Auswahlmenü - 200 ist die Vorgabe.</summary>
    private int TailLines =>
        _cboTail.SelectedIndex >= 0
            ? TailChoices[_cboTail.SelectedIndex]
            : 200;

    private void Reload()
    {
        var selected = _cboFile.SelectedItem as string;
        var path = selected != null ? Path.Combine(_logDir, selected) : null;
        if (path == null || !File.Exists(path))
        {
            _text.Clear();
            _text.SelectionColor = CTrace;
            _text.AppendText(L.T(Resources.UiStrings.JF()));
            return;
        }

        string[] lines;
        try
        {
            lines = ReadAllLinesShared(path);
            // Keeps only the tail. For example, 1200 lines with a tail of 1000 are sliced from
            // index 200; with 0 or fewer lines than the tail, nothing changes.
            if (TailLines > 0 && lines.Length > TailLines) lines = lines.AsSpan(lines.Length - TailLines).ToArray();
        }
        catch (Exception ex)
        {
            _text.Clear();
            _text.SelectionColor = CError;
            _text.AppendText(ex.Message);
            return;
        }

        Display(lines);
    }

    /// <summary>
    /// Zeigt die Zeilen farbig an; während des Füllens ist das Neuzeichnen per WM_SETREDRAW ausgesetzt.
    /// </summary>
    private void Display(string[] lines)
    {
        Suspend(_text);
        try
        {
            _text.Clear();
            // An empty file splits into one empty string, so that case also shows the placeholder.
            // This return still passes through finally, which re-enables redraw, but it skips the
            // scroll to the end.
            if (lines.Length == 0 || lines.Length == 1 && lines[0].Length == 0)
            {
                _text.SelectionColor = CTrace;
                _text.AppendText(L.T(Resources.UiStrings.JF()));
                return;
            }

            // Lines that do not match the pattern, such as stack trace lines, get the error colour
            // only when the last matched line was an error level. Otherwise, and before any match,
            // they get the trace colour.
            var currentServiceColor = CInfo; // Farbe der zuletzt erkannten Zeile
            foreach (var raw in lines)
            {
                var line = raw.Length == 0 ? Resources.UiStrings.ag() : raw;
                var match = LogLineRegex().Match(line);
                if (match.Success)
                {
                    var levelColor = ColorFor(match.Groups[Resources.UiStrings.i()].Value);
                    currentServiceColor = levelColor;
                    Append(match.Groups[Resources.UiStrings.j()].Value + Resources.UiStrings.ag(), CTimestamp);
                    // The level text is re-wrapped in the bracket strings and coloured like the
                    // message.
                    Append(Resources.UiStrings.bE() + match.Groups[Resources.UiStrings.i()].Value + Resources.UiStrings.bF(), levelColor);
                    Append(match.Groups[Resources.UiStrings.I()].Value + Resources.UiStrings.Jf(), CCategory);
                    Append(match.Groups[Resources.UiStrings.J()].Value, levelColor);
                }
                else
                {
                    Append(line, currentServiceColor == CError ? CError : CTrace); // nachgelagerte Zeile zählt zur vorigen Meldung
                }

                // Each source line ends with a newline, including the empty element that a
                // trailing newline in the file leaves after the split.
                _text.AppendText(Environment.NewLine);
            }
        }
        finally
        {
            Resume(_text);
        }

        // Moves the caret to the end so the newest entries are visible after loading.
        _text.SelectionStart = _text.TextLength;
        _text.ScrollToCaret();
    }

    private void Append(
        string text,
        Color color)
    {
        // A zero-length selection at the end makes SelectionColor apply to the text appended next,
        // without recolouring earlier runs.
        _text.SelectionStart = _text.TextLength;
        _text.SelectionLength = 0;
        _text.SelectionColor = color;
        _text.AppendText(text);
    }

    private static Color ColorFor(string level)
    {
        if (level == Resources.UiStrings.JG()) return CWarn;
        // Two level codes share the error colour, and any unrecognised code falls back to the info
        // colour.
        if (level == Resources.UiStrings.Jg() || level == Resources.UiStrings.JH()) return CError;
        if (level == Resources.UiStrings.Jh()) return CDebug;
        if (level == Resources.UiStrings.JI()) return CTrace;
        return CInfo;
    }

    /// <summary>
    /// Liest die Datei auch dann, wenn sie noch zum Schreiben geöffnet ist.
    /// </summary>
    private static string[] ReadAllLinesShared(string path)
    {
        // FileShare.ReadWrite allows opening a file that another process is still writing to.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Splitting on the newline character and trimming the carriage return handles both
        // line-ending styles. For example, "a\r\nb\r\n" becomes "a", "b" and an empty last
        // element.
        return reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
    }

    private static void Suspend(Control c)
    {
        // Before a window handle exists there is nothing to send to, and creating one here would
        // be a side effect.
        if (!c.IsHandleCreated) return; // ohne Fensterhandle kein WM_SETREDRAW
        _ = SendMessage(c.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
    }

    private static void Resume(Control c)
    {
        if (!c.IsHandleCreated) return;
        // A wParam of 1 turns redrawing back on. Invalidate then forces a repaint, because changes
        // made while redraw was off were not painted.
        _ = SendMessage(c.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
        c.Invalidate();
    }

    private void CopyAll()
    {
        try
        {
            // The check skips empty text, because Clipboard.SetText rejects an empty string. Any
            // clipboard exception is caught and ignored.
            if (_text.TextLength > 0)
                Clipboard.SetText(_text.Text);
        }
        catch
        {
        }
    }
}
