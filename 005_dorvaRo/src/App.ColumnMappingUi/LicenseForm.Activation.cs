/*
 * Handles the activation-side actions of the license dialog: manual-key activation, copying the
 * offline request, and license removal. It also maps error codes to text for the online path in
 * ActivateOnlineAsync. Each async action disables its own button and shows the wait cursor, then
 * restores both in a finally block, so a failing service call still leaves the dialog usable.
 * After the license changes, Refresh_ is called to switch which panel is visible.
 */
using System.Windows.Forms;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace App.ColumnMappingUi;

internal sealed partial class LicenseForm
{
    /// <summary>
    /// With no argument passed, the manual panel flips between shown and hidden on each click.
    /// </summary>
    private void LinkManual_Clicked(object? sender, LinkLabelLinkClickedEventArgs e) => ToggleManualPanel();

    /// <summary>
    /// Event handlers must return void, so this is async void; an exception from
    /// ActivateOnlineAsync that passes its finally block surfaces from this handler.
    /// </summary>
    private async void BtnOnlineActivate_Click(object? sender, EventArgs e) => await ActivateOnlineAsync();

    /// <summary>
    /// Sends the e-mail and the key box, whether pasted or loaded by ImportLicenseFile, to the
    /// service untrimmed; there is no catch, so a thrown exception propagates after the finally
    /// block re-enables the button.
    /// </summary>
    private async Task ActivateManualKeyAsync()
    {
        try
        {
            _btnActivate.Enabled = false;
            UseWaitCursor = true;
            LicenseActivationResult r = await _license.ActivateAsync(_email.Text, _key.Text);
            if (r.Ok)
            {
                MessageBox.Show(this, L.T("Licença ativada. Obrigado!"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Refresh_();
            }
            else
            {
                // Only the ActivationRevoked code gets a fixed text; any other failure embeds the
                // service's UserMessage into the generic message.
                string msg = r.ErrorCode == LicenseErrorCodes.ActivationRevoked
                    ? L.T("Ative o Session.Exe (a instalação que não está desativada) mediante a chave enviada para a denúncia e tente novamente.")
                    : L.T("Não foi possível ativar online: {0}", r.UserMessage);
                MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally { UseWaitCursor = false; _btnActivate.Enabled = true; }
    }

    /// <summary>
    /// Turns a failed online activation result into user text. Each listed code has a fixed
    /// message. Anything else uses the service's UserMessage, or, when that is null or whitespace,
    /// a generic text of two paragraphs joined by a blank line.
    /// </summary>
    private static string UxMessage(LicenseActivationResult r) => r.ErrorCode switch
    {
        LicenseErrorCodes.ActivationInvalidCredentials => L.T("E-mail e/ou código inválido."),
        LicenseErrorCodes.ActivationRateLimited => L.T("Demasiadas tentativas. Aguarde alguns minutos e tente novamente."),
        LicenseErrorCodes.ActivationSubscriptionInactive => L.T("A subscrição desta licença não está ativa. Renove-a para continuar. Se acredita que é um erro, contacto disponível, quando em trabalho presencial prefira o Telegram, ajudo de imediato."),
        LicenseErrorCodes.ActivationLicenseRevoked => L.T("Esta licença foi revogada. Contacto disponível, quando em trabalho presencial prefira o Telegram, ajudo de imediato."),
        LicenseErrorCodes.ActivationLimitReached => L.T("Limite de instalações/ativações atingido."),
        LicenseErrorCodes.ActivationUnavailable => L.T("Servidor temporariamente indisponível."),
        _ => string.IsNullOrWhiteSpace(r.UserMessage)
            ? L.T("A ativação online não está disponível de momento. Confirme a ligação à internet ou use a área de baixo por ativação manual.")
                + "\r\n" + "\r\n"
                + L.T("Verifique-as em containers Docker mais abaixo nesta dialog (Limitações do produto).")
            : r.UserMessage
    };

    private void BtnCopy_Click(object? sender, EventArgs e)
    {
        // There is nothing to copy until RequestKeyAsync has filled the request box.
        if (string.IsNullOrWhiteSpace(_request.Text)) return;
        try { Clipboard.SetText(_request.Text); } catch { /* sem área de transferência (sessão remota) */ }
        MessageBox.Show(this, L.T("Pedido copiado."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task RemoveLicenseAsync()
    {
        // Any answer but Yes cancels before the service is touched.
        if (MessageBox.Show(this, L.T("Remover a licença desta instalação? A chave online volta a ficar disponível para ativar noutra instalação. Esta operação não desinstala o produto nem desliga instalações offline antigas."),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            _btnRemove.Enabled = false;
            UseWaitCursor = true;
            await _license.DeactivateAsync();
            // Runs only if DeactivateAsync returned, so a failed deactivation keeps the typed
            // values; the chained assignment empties all four boxes.
            _email.Text = _code.Text = _request.Text = _key.Text = string.Empty;
            // Hides the request and copy controls again, as they were before the first request was
            // built.
            _request.Visible = _btnCopy.Visible = false;
            // Forces the manual panel closed instead of toggling it, so it ends hidden whatever
            // its prior state.
            ToggleManualPanel(false);
            // Refresh_ now reads the deactivated snapshot and switches to the trial panel.
            Refresh_();
            MessageBox.Show(this, L.T("Licença removida. Insira o e-mail e o código para ativar novamente."),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally { UseWaitCursor = false; _btnRemove.Enabled = true; }
    }
}
