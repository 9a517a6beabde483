/*
 * Renders the current license snapshot into the dialog and runs online activation and the online
 * check. Refresh_ is the single place that decides whether the licensed or the trial panel is
 * visible. Both async actions call it after the service returns, so the panel text matches the new
 * state before their message box appears. All timestamps go through DateLabel, so they share one
 * local, culture-independent format.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using App.Buttons;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace App.ColumnMappingUi;

internal sealed partial class LicenseForm
{
    /// <summary>
    /// Reads _license.Current once and works from that snapshot; the two panels get opposite
    /// visibility, so exactly one is shown, and in the trial case only the status label is
    /// rewritten.
    /// </summary>
    private void Refresh_()
    {
        LicenseSnapshot state = _license.Current;
        _licensedPanel.Visible = state.IsActivated;
        _trialPanel.Visible = !state.IsActivated;
        _btnRecheck.Visible = _license.CanRecheckOnline;

        if (state.IsActivated)
        {
            _licensedHeader.Text = L.T("Licença ativada para {0}",
                state.LicenseeEmailMasked ?? string.Empty);

            // The -16 alignment left-aligns each caption and pads it to 16 characters; a
            // five-character caption gets 11 trailing spaces before its colon.
            _licensedDetails.Text = string.Join(Environment.NewLine,
            [
                $"{L.T("Chave"),-16}: {state.LicenseId ?? "sem identificador local"}",
                $"{L.T("Chave Versão"),-16}: {StateLabel(state)}",
                $"{L.T("Validação local"),-16}: {(state.IssuedUtc is { } issued ? DateLabel(issued) : "sem identificador local")}",
                $"{L.T("Exposição online"),-16}: {(state.ExpiresUtc is { } expires ? DateLabel(expires) : L.T("desconhecida"))}",
                $"{L.T("Última verificação"),-16}: {UpdatesLabel(state)}"
            ]);
        }
        else
        {
            _status.Text = L.T("Empresa/Escritório sem licença local ativa.");
        }
    }


    private static string StateLabel(LicenseSnapshot state) => "Chave " + EditionCapabilities.DisplayName(state.Tier);

    private static string UpdatesLabel(LicenseSnapshot state)
    {
        // A missing UpdatesUntilUtc yields the unknown text; otherwise UpdatesActive chooses
        // between the verified and expired wording around the same date.
        if (state.UpdatesUntilUtc is not { } value) return L.T("desconhecida");
        string dataLabel = DateLabel(value);
        return state.UpdatesActive
            ? L.T("verificada em {0}", dataLabel)
            : L.T("expirada em {0}", dataLabel);
    }

    /// <summary>
    /// Converts to the machine's local time and formats with the invariant culture: four-digit
    /// year, month and day, then 24-hour hours and minutes, without seconds.
    /// </summary>
    private static string DateLabel(DateTimeOffset value) =>
        value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);


    private static void OpenUrl(string url)
    {
        // UseShellExecute lets the shell open the address with its default handler; any failure is
        // swallowed, so a click that cannot open anything shows nothing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Activates with the e-mail and code boxes as typed. On failure, UxMessage turns the result's
    /// code into text, and when the result sets OfferManual the manual panel is forced open so the
    /// offline route is at hand.
    /// </summary>
    private async Task ActivateOnlineAsync()
    {
        try
        {
            _btnActivateOnline.Enabled = false;
            UseWaitCursor = true;
            LicenseActivationResult r = await _license.ActivateOnlineAsync(_email.Text, _code.Text);
            if (r.Ok)
            {
                MessageBox.Show(this, L.T("Licença ativada. Obrigado!"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Refresh_();
            }
            else
            {
                MessageBox.Show(this, UxMessage(r), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (r.OfferManual) ToggleManualPanel(true);
            }
        }
        finally { UseWaitCursor = false; _btnActivateOnline.Enabled = true; }
    }

    private async Task CheckCurrentLicenseAsync()
    {
        try
        {
            _btnCheck.Enabled = _btnRecheck.Enabled = false;
            UseWaitCursor = true;
            // Every call from the dialog passes force: true; Refresh_ runs before the message so
            // the panels already reflect the result.
            LicenseOnlineCheck result = await _license.CheckOnlineAsync(force: true);
            Refresh_();
            (string message, MessageBoxIcon icon) = result.Status switch
            {
                LicenseOnlineCheckStatus.Valid => (L.T("Licença validada online. Exposição válida até {0}.", UpdatesUntil(_license.Current)), MessageBoxIcon.Information),
                LicenseOnlineCheckStatus.Revoked => (L.T("A licença foi revogada no servidor."), MessageBoxIcon.Warning),
                LicenseOnlineCheckStatus.RejectionPending => (L.T(CliCommands.DescribeLicenseError(result.ErrorCode)), MessageBoxIcon.Warning),
                default(LicenseOnlineCheckStatus) when result.ErrorCode == LicenseErrorCodes.OnlineRateLimited => (L.T("Só pode solicitar a verificação uma vez por dia."), MessageBoxIcon.Information),
                _ => (L.T("O servidor não respondeu. Confirme o ligação à rede e tente novamente. Em caso de erro repetido será necessário utilizar as opções de ativação manual (Job/Ciclo, Ajuda e License)."), MessageBoxIcon.Information)
            };
            // The switch arms are tested in order. The Valid text reads _license.Current after the
            // check. The rate-limit arm matches the enum's default value only when ErrorCode is
            // the online rate-limit code. Any other status and code combination falls to the
            // generic no-response message.
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, icon);
        }
        finally
        {
            UseWaitCursor = false;
            _btnCheck.Enabled = _btnRecheck.Enabled = true;
        }
    }

    /// <summary>
    /// Applies the same null rule as UpdatesLabel, but without the verified or expired wording.
    /// </summary>
    private static string UpdatesUntil(LicenseSnapshot state)
        => state.UpdatesUntilUtc is { } value ? DateLabel(value) : L.T("desconhecida");
}
