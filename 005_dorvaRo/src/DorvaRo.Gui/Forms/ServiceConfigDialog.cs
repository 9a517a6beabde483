using App.Buttons;
using DorvaRo.Application.Cli;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;

namespace Dialogs;

/// <summary>
/// Edits the persistent tray, autostart and local API settings (port and
/// access token) kept in the shared settings file.
/// </summary>
internal sealed partial class ApiSettingsDialog : SettingsDialogBase
{
    private readonly AppSettings2 _config;
    private readonly CheckBox _startup;
    private readonly CheckBox _enabled;
    private readonly NumericUpDown _port;
    private readonly TextBox _token;

    protected override bool Apply()
    {
        AppSettings2 currentConfig = AppSettings2.Load();
        (currentConfig.KeepInTray, currentConfig.ApiEnabled, currentConfig.ApiPort, currentConfig.ApiTokenProtected) = (_startup.Checked, _enabled.Checked, (int)_port.Value, SecretProtector.Protect(_token.Text));
        currentConfig.Save();
        if(StartupRegistration.Supported && _startup.Checked != StartupRegistration.Enabled)
        {
            StartupRegistration.SetEnabled(_startup.Checked);
        }
        TrayHost.RefreshCurrent();
        return true;
    }

    private void OnCopyToken(object sender, EventArgs args)
    {
        Clipboard.SetText(_token.Text); // secret is protected at rest but paste-able in the form
    }

    private void OnRegenerateToken(object sender, EventArgs args)
    {
        if(MessageBox.Show(this, L.T(Resources.UiStrings.aep()), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        _token.Text = LocalJobApi.NewToken();
    }

    private void OnCopyEndpoint(object sender, EventArgs args)
    {
        Clipboard.SetText($"{Resources.UiStrings.PM()}{(int)_port.Value}{Resources.UiStrings.aeQ()}");
    }
}
