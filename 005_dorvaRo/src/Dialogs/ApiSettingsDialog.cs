/*
 * Edits the tray, autostart and local API fields of the shared settings file. The constructor
 * loads the file once, only to fill the controls. Showing the token calls EnsureApiToken, which
 * can create and save a token as soon as the dialog opens. The copy and new-token buttons change
 * only the text box. Apply loads the file again, so values saved elsewhere since the dialog
 * opened, such as queues or paused tasks, are kept. It then overwrites just these four fields,
 * saves, and syncs the startup registration.
 */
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

    public ApiSettingsDialog() : base(L.T("Api.Title"), 330)
    {
        // Used only for the initial control values; Apply reloads the file instead.
        _config = AppSettings2.Load();
        _startup = new CheckBox { Text = L.T("Api.KeepInTray"), Checked = _config.KeepInTray };
        _enabled = new CheckBox { Text = L.T("Api.Enabled"), Checked = _config.ApiEnabled };
        // The stored port is clamped because NumericUpDown throws when Value is outside its range.
        // For example, 80 shows as 1024 and 70000 shows as 65535.
        _port = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = Math.Min(65535, Math.Max(1024, _config.ApiPort)) };
        _token = new TextBox { Text = _config.EnsureApiToken(), ReadOnly = true };
        Button copyToken = UiBuilders.CreateSecondaryButton(L.T("Api.CopyToken"));
        copyToken.Click += OnCopyToken;
        Button newToken = UiBuilders.CreateSecondaryButton(L.T("Api.NewToken"));
        newToken.Click += OnRegenerateToken;
        Button copyEndpoint = UiBuilders.CreateSecondaryButton(L.T("Api.CopyEndpoint"));
        copyEndpoint.Click += OnCopyEndpoint;
        AddContent(
            UiBuilders.CreateCheckBoxRow(_startup),
            UiBuilders.CreateCheckBoxRow(_enabled),
            UiBuilders.CreateLabeledRow(L.T("Api.Port"), _port, copyEndpoint),
            UiBuilders.CreateLabeledRow(L.T("Api.Token"), _token, copyToken),
            UiBuilders.CreateLabeledRow(string.Empty, newToken),
            CreateNote(L.T("Api.Note"), 40));
    }

    protected override bool Apply()
    {
        AppSettings2 currentConfig = AppSettings2.Load();
        (currentConfig.KeepInTray, currentConfig.ApiEnabled, currentConfig.ApiPort, currentConfig.ApiTokenProtected) = (_startup.Checked, _enabled.Checked, (int)_port.Value, SecretProtector.Protect(_token.Text));
        currentConfig.Save();
        // The registration is touched only on platforms that support it and only when its state
        // differs from the checkbox.
        if(StartupRegistration.Supported && _startup.Checked != StartupRegistration.Enabled)
        {
            StartupRegistration.SetEnabled(_startup.Checked);
        }
        TrayHost.RefreshCurrent();
        // Apply never rejects input, so OK always saves and closes.
        return true;
    }

    private void OnCopyToken(object sender, EventArgs args)
    {
        Clipboard.SetText(_token.Text); // secret is protected at rest but paste-able in the form
    }

    private void OnRegenerateToken(object sender, EventArgs args)
    {
        // Button2 is the default, so pressing Enter answers No; only an explicit Yes replaces the
        // token.
        if(MessageBox.Show(this, L.T(Resources.UiStrings.aep()), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        // Until Apply saves, the previously stored token stays in the file.
        _token.Text = LocalJobApi.NewToken();
    }

    private void OnCopyEndpoint(object sender, EventArgs args)
    {
        // Uses the current spin value, which may not be saved yet.
        Clipboard.SetText($"{Resources.UiStrings.PM()}{(int)_port.Value}{Resources.UiStrings.aeQ()}");
    }
}
