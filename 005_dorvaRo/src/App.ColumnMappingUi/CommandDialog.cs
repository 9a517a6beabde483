/*
 * Shows a modal dialog with a shell-highlighted editor, used either to collect a command from the
 * user or to preview a generated one. Each public entry point builds the dialog, adds its own
 * button row, calls BuildLayout and then shows it; BuildLayout must run before ShowDialog so the
 * editor gets placed in the form. While text is edited, a debounce timer re-runs the highlighter.
 * A flag keeps the highlighter's own formatting changes from restarting that timer.
 */
using System;
using System.Drawing;

#nullable enable
using System.Windows.Forms;
using App.Buttons;
using DorvaRo.Localization;

using DorvaRo.UI.Controls;

namespace App.ColumnMappingUi;
/// <summary>
/// Two uses: create (empty editor, prefilled from the clipboard) and replay (preview of a generated command).
/// </summary>
internal sealed class CommandDialog : Form
{
    private readonly RichTextBox _text;
    /// <summary>
    /// Debounce timer: highlighting runs 250 ms after the last edit.
    /// </summary>
    private readonly System.Windows.Forms.Timer _delay;
    /// <summary>
    /// True while Highlight recolours the text, so the resulting TextChanged events are ignored.
    /// </summary>
    private bool _painting;

    public string Command => _text.Text;

    private CommandDialog(string title, string hint)
    {
        Text = title; ClientSize = new Size(900, 480); MinimumSize = new Size(640, 360);
        StartPosition = FormStartPosition.CenterParent; MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);

        _text = new RichTextBox
        {
            Dock = DockStyle.Fill, ScrollBars = RichTextBoxScrollBars.Both, WordWrap = false, DetectUrls = false,
            Font = new Font(DorvaRo.UI.Controls.LogViewer.Mono, 9.5f), BorderStyle = BorderStyle.FixedSingle
        };
        _delay = new System.Windows.Forms.Timer { Interval = 250 };
        // Stopping first makes each burst of edits produce a single highlight pass.
        _delay.Tick += (_, _) => { _delay.Stop(); Highlight(); };

        FormIconHelper.ApplyFormIcon(this);
        // Every edit restarts the countdown; five keystrokes 100 ms apart trigger one highlight,
        // 250 ms after the last.
        _text.TextChanged += (_, _) => { if (!_painting) { _delay.Stop(); _delay.Start(); } };
        // Highlighting is deferred to Shown because Highlight does nothing before the control's
        // handle exists.
        Shown += (_, _) => Highlight();
        _text.KeyDown += (_, a) =>
        {
            if ((a.Control && a.KeyCode == Keys.V) || (a.Shift && a.KeyCode == Keys.Insert))
            {
                // Paste is handled by hand so only plain text goes in, not rich formatting that
                // would clash with the highlighter.
                a.SuppressKeyPress = true;
                // A clipboard ExternalException, such as when another process holds the clipboard,
                // just cancels the paste.
                try { if (Clipboard.ContainsText()) _text.SelectedText = Clipboard.GetText(); } catch (System.Runtime.InteropServices.ExternalException) { }
            }
        };
        FormClosed += (_, _) => _delay.Dispose();

        Controls.Add(new Label
        {
            Text = hint, Dock = DockStyle.Top, Height = 40, ForeColor = Color.Gray,
            Padding = new Padding(10, 6, 10, 0)
        });
    }

    private void Highlight()
    {
        if (!_text.IsHandleCreated) return;
        // The selection is saved because recolouring moves it; finally restores it even if
        // highlighting throws.
        int s = _text.SelectionStart, l = _text.SelectionLength;
        _painting = true;
        try { CodeHighlighter.Apply(_text, CodeLang.Shell, DarkModeTheme.IsDark ? CodeHighlighter.Dark : CodeHighlighter.Light); }
        finally { _text.Select(s, l); _painting = false; }
    }

    /// <summary>
    /// The header is added last, so it is at the back of the z-order and docks first at the top.
    /// The label docks below it, and middle, brought to the front, fills the remaining space.
    /// Inside middle, the row docks at the bottom before the editor fills.
    /// </summary>
    private void BuildLayout(FlowLayoutPanel row)
    {
        Panel middle = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 4, 10, 8)
        };
        middle.Controls.Add(_text);
        middle.Controls.Add(row);
        Controls.Add(middle);
        middle.BringToFront();
        Controls.Add(UiBuilders.CreateSectionHeader(Text, null));
    }

    /// <summary>
    /// Right-to-left flow puts the first button added at the far right.
    /// </summary>
    private static FlowLayoutPanel CreateButtonRow() => new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(0, 6, 0, 0) };

    /// <summary>Create mode. Loads anything from the clipboard that looks like DorvaRo already. Null on cancel.</summary>
    public static string? PromptForCommand(IWin32Window owner)
    {
        using var d = new CommandDialog(L.T("t.cmd.new"), L.T("h.cmd.new"));

        try
        {
            // The clipboard is only used if its text starts with "DorvaRo", ignoring case and
            // leading whitespace.
            if (Clipboard.ContainsText() && Clipboard.GetText().TrimStart().StartsWith("DorvaRo", StringComparison.OrdinalIgnoreCase))
                d._text.Text = Clipboard.GetText();
        }
        catch (System.Runtime.InteropServices.ExternalException) { }



        Button go = UiBuilders.CreatePrimaryButton(L.T("a.ok")), cancel = UiBuilders.CreateSecondaryButton(L.T("a.cancel")), insert = UiBuilders.CreateSecondaryButton(L.T("a.insert"));
        go.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
        insert.Click += (_, _) =>
        {
            using var f = new OpenFileDialog
            {
                Filter = L.T("f.sh")
            };
            // The file's content replaces the whole editor text rather than being inserted.
            if (f.ShowDialog(d) == DialogResult.OK) d._text.Text = System.IO.File.ReadAllText(f.FileName);
        };

        var row = CreateButtonRow();
        row.Controls.AddRange([cancel, go, insert]);
        // With no AcceptButton, Enter adds a newline in the editor instead of closing the dialog.
        d.AcceptButton = null; d.CancelButton = cancel;
        d.BuildLayout(row);
        // Whitespace-only input counts as cancel. Otherwise the untrimmed text is returned.
        return d.ShowDialog(owner) == DialogResult.OK && d._text.Text.Trim().Length > 0 ? d._text.Text : null;
    }

    /// <summary>Replay mode. <paramref name="build"/> yields the command, without or with secrets.</summary>
    public static void ShowPreview(IWin32Window owner, Func<bool, string> build, string? note)
    {
        using var d = new CommandDialog(L.T("t.cmd.replay"), note ?? L.T("h.cmd.replay"));

        var secrets = new CheckBox
        {
            Text = L.T("a.sec"), AutoSize = true,
            Margin = new Padding(12, 8, 0, 0)
        };
        // build(false) gives the command without secrets; LF becomes CRLF for the editor.
        void RefreshText() => d._text.Text = build(secrets.Checked).Replace("\n", "\r\n");
        // Toggling rebuilds the text, discarding any edits made in the preview.
        secrets.CheckedChanged += (_, _) => RefreshText();
        RefreshText();
        Button close = UiBuilders.CreateSecondaryButton(L.T("a.close"));
        var copy = UiBuilders.CreatePrimaryButton(L.T("a.copy"));
        Button save = UiBuilders.CreateSecondaryButton(L.T("a.saveas"));
        close.DialogResult = DialogResult.Cancel;
        copy.Click += (_, _) => { Clipboard.SetText(d._text.Text); copy.Text = L.T("a.done"); };
        save.Click += (_, _) =>
        {
            using var f = new SaveFileDialog { Filter = L.T("f.sh"), FileName = "dorvaro-restore.sh" };
            // Line endings go back to LF so the saved script matches shell conventions.
            if (f.ShowDialog(d) == DialogResult.OK) System.IO.File.WriteAllText(f.FileName, d._text.Text.Replace("\r\n", "\n"));
        };

        var row = CreateButtonRow();
        row.Controls.AddRange([close, copy, save, secrets]);
        d.CancelButton = close;
        d.BuildLayout(row);
        d.ShowDialog(owner);
    }
}
