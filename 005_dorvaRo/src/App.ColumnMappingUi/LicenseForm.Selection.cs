using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace App.ColumnMappingUi;

internal sealed partial class LicenseForm
{
    private async void BtnRequest_Click(object? sender, EventArgs e) => await RequestKeyAsync();

    private async void BtnActivate_Click(object? sender, EventArgs e) => await ActivateManualKeyAsync();

    /// <summary>Builds the offline activation request for the e-mail and this computer, shown for copying.</summary>
    private async Task RequestKeyAsync()
    {
        if (string.IsNullOrWhiteSpace(_email.Text))
        {
            MessageBox.Show(this, L.T("Indique primeiro o e-mail da licença."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _email.Focus();
            return;
        }
        try
        {
            _btnRequest.Enabled = false;
            UseWaitCursor = true;
            _request.Text = await _license.BuildActivationRequestAsync(_email.Text.Trim());
            _request.Visible = _btnCopy.Visible = true;
        }
        catch (InvalidOperationException ex)
        {
            // No request without this computer's hardware identity (e.g. where WMI is missing): say why.
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; _btnRequest.Enabled = true; }
    }
}
