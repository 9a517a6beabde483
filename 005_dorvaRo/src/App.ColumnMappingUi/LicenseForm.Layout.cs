/*
 * Loads a license key from a user-chosen file into the key box, trimmed of surrounding whitespace;
 * activating it still takes the separate activate button, which runs ActivateManualKeyAsync.
 */
using System.Windows.Forms;
using DorvaRo.Domain.Entities;

namespace App.ColumnMappingUi;

internal sealed partial class LicenseForm
{
    private void BtnImport_Click(object? sender, EventArgs e) => ImportLicenseFile();

    private void ImportLicenseFile()
    {
        using var dialog = new OpenFileDialog { Filter = Resources.UiStrings.at() };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _key.Text = File.ReadAllText(dialog.FileName).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and shown; any other exception leaves the
            // handler.
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
