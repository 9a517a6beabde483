using App.Buttons;
using DorvaRo.Application.Services;
using DorvaRo.Localization;
using System.IO;

namespace App.ColumnMappingUi;

/// <summary>Form visibility, file list and shared helpers functions</summary>
internal sealed partial class JobEditorForm
{
    private void RefreshObfuscation()
    {
        // The button follows the checkbox only while the checkbox is enabled, so when Pages
        // disables it for some types, mapping is disabled too. The label shows a count only when
        // the map has entries.
        _btnMapFields.Enabled = _chkOfuscar.Checked && _chkOfuscar.Enabled;
        _lblMapFields.Text = _chkOfuscar.Checked && _ofuscarCampos is { Count: > 0 } campos
            ? L.T(L.JB_OB_MAP_EXCLUDED, campos.Count)
            : "";
    }

    /// <summary>
    /// Normalises format names before matching. Null means CSV, and aliases map to the listed
    /// names: " xlsx" becomes "XLSM" and "jsonl" becomes "NDJSON".
    /// </summary>
    private static string Canon(string? f) =>
        (f ?? "CSV").Trim().ToUpperInvariant().Replace("XLSX", "XLSM").Replace("JSONL", "NDJSON");

    private void Info(string message, Color color)
    {
        // Blank messages are dropped. The timestamp is written in grey, then the message in the
        // given colour, and the box scrolls to the end.
        if (string.IsNullOrWhiteSpace(message)) return;
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = Color.DimGray;
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] ");
        _log.SelectionColor = color;
        _log.AppendText(message + Environment.NewLine);
        _log.ScrollToCaret();
    }

    private void Warn(string message) => Info(message, Color.Orange);

    private void ApplyObfuscationMap(List<ObfuscationField> fields) =>
        ObfuscationField.ApplyJobMap(fields, _ofuscarCampos);

    private static string? NullIfBlank(string text)
    {
        var trimmed = text.Trim();
        return trimmed.Length > 0 ? trimmed : null;
    }

    private IEnumerable<string> LogContext()
    {
        var lines = new List<string>();
        lines.AddRange(ExportHelper.SourceLines(L.T(L.CON_TITLE_SOURCE), _source));
        lines.AddRange(ExportHelper.SourceLines(L.T(L.CON_TITLE_DESTINATION), _dest));
        lines.AddRange(ExportHelper.FileLines(_currentFile));
        return lines.AsReadOnly();
    }

    private static void Browse(TextBox target)
    {
        using var dlg = new FolderBrowserDialog();
        if (!string.IsNullOrWhiteSpace(target.Text) && Directory.Exists(target.Text))
            dlg.SelectedPath = target.Text;
        if (dlg.ShowDialog() == DialogResult.OK)
            target.Text = dlg.SelectedPath;
    }
}
