namespace App.Buttons;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using App.ColumnMappingUi;
using DorvaRo.Application.Presets;
using DorvaRo.Localization;
using System.Windows.Forms;
using UiStrings = global::Resources.UiStrings;

/// <summary>Toolbar, clipboard and report-saving helpers for output boxes.</summary>
internal static partial class ExportHelper
{
    /// <summary>Builds the toolbar over an output box: clear, copy and view actions, plus a save action when a screen is named.</summary>
    public static ToolStrip BuildToolStrip(RichTextBox log, string? screen = null,
        Func<IEnumerable<string>>? details = null)
    {
        var bar = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(16, 16),
            Padding = new Padding(0),
        };

        var header = new ToolStripLabel(L.T(UiStrings.ToolbarTitle()))
        {
            Font = new Font(UiStrings.ToolbarFont(), 8.5f),
            ForeColor = DarkModeTheme.IsDark ? SystemColors.ControlText : Color.FromArgb(70, 70, 90),
            Margin = new Padding(0, 1, 6, 2),
        };
        var clearButton = new ToolStripButton(L.T(UiStrings.ClearButton()), IconFactory.PinIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T(UiStrings.ClearButtonTip()) };
        var copyButton = new ToolStripButton(L.T(UiStrings.CopyButton()), IconFactory.DocumentIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T(UiStrings.CopyButtonTip()) };
        var viewButton = new ToolStripButton(L.T(UiStrings.ViewButton()), IconFactory.FolderIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T(UiStrings.ViewButtonTip()) };

        clearButton.Click += (_, _) => log.Clear();
        copyButton.Click += (_, _) => CopyText(log);
        viewButton.Click += (_, _) => LogViewerForm2.ShowViewer(log);

        bar.Items.Add(header);
        bar.Items.Add(new ToolStripSeparator());
        bar.Items.Add(clearButton);
        bar.Items.Add(copyButton);
        bar.Items.Add(viewButton);

        // The save action exists only when a screen is named, which is what lets SaveResult use
        // screen without a null check.
        if (screen is not null)
        {
            var saveButton = CreateScreenButton();
            // details is invoked on each click, not here, so the report reflects the inputs at
            // save time.
            saveButton.Click += (_, _) => SaveResult(log, screen, details);
            bar.Items.Add(new ToolStripSeparator());
            bar.Items.Add(saveButton);
        }

        return bar;
    }

    /// <summary>The button that saves the output as a report.</summary>
    internal static ToolStripButton CreateScreenButton() =>
        new ToolStripButton(L.T(UiStrings.SaveReportButton()), IconFactory.GridIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T(UiStrings.SaveReportButton()) };

    /// <summary>Writes the most recent output to a file the user chooses, and opens it.</summary>
    /// <param name="log">The output to save.</param>
    /// <param name="screen">
    /// The screen name, used for the file name and as the report's category when no
    /// tab or form title is found.
    /// </param>
    /// <param name="details">
    /// Lines describing the session's inputs, gathered at save time; null when there are none.
    /// </param>
    private static void SaveResult(RichTextBox log, string? screen,
        Func<IEnumerable<string>>? details)
    {
        // One timestamp serves both the file name and the report, so the two always agree.
        var printedAt = DateTime.Now;

        using var dlg = new SaveFileDialog
        {
            Filter = L.T(UiStrings.ReportFileFilter()),
            DefaultExt = UiStrings.ReportDefaultExtension(),
            AddExtension = true,
            InitialDirectory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments), UiStrings.DocumentsFolder()),
            FileName = screen.ToLowerInvariant().Replace(' ', '-') + UiStrings.ResultFileSuffix()
                + printedAt.ToString(UiStrings.FileStampFormat()) + UiStrings.ReportFileExtension(),
        };
        // Cancelling writes nothing. The dialog is owned by the box's form, or has no owner when
        // the box is not on one.
        if (dlg.ShowDialog(log.FindForm()) != DialogResult.OK) return;

        try
        {
            // A failing details provider degrades to a one-line marker; the file is still written.
            List<string> sessionDetails;
            // ToList forces the whole sequence inside this try, so a failure during lazy
            // enumeration is caught too. A null provider gives an empty list.
            try { sessionDetails = details?.Invoke().ToList() ?? new List<string>(); }
            catch (Exception error) { sessionDetails = [UiStrings.DetailsErrorPrefix() + error.Message + UiStrings.DetailsErrorSuffix()]; }
            var report = RunReport.Build(ExportCategory(log, screen), Program.GetAppVersion(), printedAt,
                sessionDetails, log.Text, null);
            // UTF8Encoding(false) writes no byte-order mark. An existing file at the chosen path
            // is overwritten.
            File.WriteAllText(dlg.FileName, report, new UTF8Encoding(false));
            try
            {
                // Open the saved file with its default application.
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
            catch (Exception) { /* The file is saved; failing to open it is no error. */ }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported. Any other exception propagates. The message
            // is shown on the form, or on the box itself when it has no form.
            var ctrl = log.FindForm() ?? (Control)log;
            UiBuilders.ShowError(ctrl, ex.Message);
        }
    }

    /// <summary>
    /// The report's category: the title of the nearest tab page holding the control, else
    /// the form's title, else the given fallback.
    /// </summary>
    private static string? ExportCategory(Control control, string? fallback)
    {
        // Ancestors are walked upward from the direct parent, so the innermost titled tab page
        // wins. Pages with an empty title are skipped.
        for (var parent = control.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent is TabPage tab && !string.IsNullOrEmpty(tab.Text))
                return tab.Text.Trim();
        }

        var form = control.FindForm();
        // The result is null when no title is found and the fallback is null.
        return form is not null && !string.IsNullOrEmpty(form.Text) ? form.Text : fallback;
    }
}
