/*
 * Event handlers forward panel clicks to the workflow steps (validation, destination test,
 * sending, retry, pickers and previews), and helpers read and write destination settings held in
 * the keyed `_destEditors` dictionary. Destination values travel as strings: combo boxes by
 * selected item, check boxes as "true"/"false", and any other control by its Text. The summary
 * lists the panel mode, the input source, the repo folder, the output kind and the current file.
 */
using System.Drawing;
using System.Windows.Forms;
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;

namespace DorvaRo.UI;

public sealed partial class IntegrationPanel : UserControl, IRunStatusSource
{
    private IEnumerable<string> BuildSummaryLines()
    {
        // In health mode the first line shows the format and input choices joined by " · ".
        // Otherwise it shows the source kind.
        var r = new List<string>
        {
            L.T("Panel") + ": " + (_health ? _cboFormat.Text + " · " + _cboHlInput.Text : _cboSourceKind.Text)
        };
        r.AddRange(ExportHelper.SourceLines(L.T("Entrada"), _dbSource));
        r.Add(L.T("Entrada") + " · " + L.T("Carpeta del repo") + ": " + _txtFile.Text);
        r.Add(L.T("Salida") + ": " + _cboDestKind.Text);
        r.AddRange(ExportHelper.FileLines(_currentFile));
        return [.. r];
    }

    /// <summary>
    /// These async void handlers return control to the message loop at the first await, so the UI
    /// stays responsive while the step runs.
    /// </summary>
    private async void OnValidateAsync(object? s, EventArgs e) => await ConfirmStepAsync(true);

    private async void OnLoadAsync(object? s, EventArgs e) => await TestDestinationAsync();

    private async void OnSendSampleAsync(object? s, EventArgs e) => await SendSampleAsync((int)_numSample.Value, null);

    private async void OnSendAllAsync(object? s, EventArgs e) => await SendSampleAsync(0, null);

    private async void OnRefreshAsync(object? s, EventArgs e) => await RetryFailedAsync();

    private void OnValidateClicked(object? s, EventArgs e) => UpdateSourceVisibility();

    private void ShowStatus(string text, bool error) => AppendLog(text, error ? Color.OrangeRed : Color.LightGreen);

    private void OnDisplayClick(object? s, EventArgs e) => BrowseSourceFile();

    private void OnRunClick(object? s, EventArgs e) => OpenStructurePreview();

    private async void OnSendAsync(object? s, EventArgs e) => await RunIntegrationAsync(false);

    private void OnResetClick(object? s, EventArgs e) => RefreshRowPerOptions();

    private void OnCheckClick(object? s, EventArgs e) => UpdateSourceVisibility();

    /// <summary>
    /// Comparison ignores case, so "Main" matches an active endpoint stored as "main".
    /// </summary>
    private bool IsActiveEndpoint(string name) => name.Equals(_endpointActive, StringComparison.OrdinalIgnoreCase);

    private void OnSaveClick(object? s, EventArgs e) => UpdateDestinationVisibility();

    private void OnCloseClick(object? s, EventArgs e) => ImportCurlCommand();

    private void OnCancelClick2(object? s, EventArgs e) => ShowPreviewDialog();

    private void OnAdvanceClick(object? s, EventArgs e) => PickWsdlOperation();

    private void OnDeleteClick(object? s, EventArgs e) => PickRoutine();

    private void OnSelectClick(object? s, EventArgs e) => PickProtoMethod();

    private string GetDestinationText(string key)
    {
        // An unknown key yields an empty string rather than an exception. The text is trimmed.
        if (!_destEditors.TryGetValue(key, out var editor)) return "";
        return editor.Text.Trim();
    }

    private void SetDestinationValue(string key, string value)
    {
        if (!_destEditors.TryGetValue(key, out var editor)) return;
        if (editor is ComboBox combo)
        {
            combo.SelectedItem = value;
            return;
        }
        if (editor is CheckBox check)
        {
            // Only the exact lowercase "true" checks the box. "True" or "1" clears it.
            check.Checked = value == "true";
            return;
        }
        editor.Text = value;
    }

    private string GetDestinationValue(string key)
    {
        if (!_destEditors.TryGetValue(key, out var editor)) return "";
        if (editor is CheckBox check) return check.Checked ? "true" : "false";
        // A combo box with no selection falls back to its Text.
        return (editor as ComboBox)?.SelectedItem?.ToString() ?? editor.Text;
    }

    internal static string NormalizeKey(string name)
        => new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}
