using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using Dialogs;
using L = DorvaRo.Localization.L;

namespace DorvaRo.UI;

public sealed partial class MainShellForm
{
    private async void StartupProfileCheck()
    {
        try
        {
            await RunConnectionSetupAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, L.T(Resources.UiStrings.Lo()), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        var unreadable = _profiles.UnreadableSecretCount;
        if (unreadable > 0)
            MessageBox.Show(this, L.T(Resources.UiStrings.acf(), unreadable), L.T(Resources.UiStrings.acG()), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private async void SilentUpdateCheck()
    {
        try
        {
            await CheckForUpdatesOnStartupAsync();
        }
        catch (Exception)
        {
        }
    }

    private async void StartShown()
    {
        await RunBusyOperationAsync(OpenWizardAsync);
    }

    private async void StartSessionRestore()
    {
        await RestoreSessionAsync();
    }

    private async void StartProfileRefresh()
    {
        await RunBusyOperationAsync(OpenConnectionEditAsync);
    }

    private async void StartNodeLoad()
    {
        await RunBusyOperationAsync(EditSelectedProfileAsync);
    }

    private async void StartSchemaLoad()
    {
        await RunBusyOperationAsync(DuplicateSelectedProfileAsync);
    }

    private async void StartExport()
    {
        await RunBusyOperationAsync(OnTestConnection);
    }

    private async void StartDataGeneration()
    {
        await RunBusyOperationAsync(DeleteSelectedProfileAsync);
    }

    private async void StartStartupTasks()
    {
        await RunBusyOperationAsync(CheckLicenseOnlineAsync);
    }

    // The window's start: Load fills the connection tree and starts the licence check, Shown offers the
    // demo databases and starts the update check; the empty-tabs Info button opens the wizard.
    private void OnShownStartupAsync(object? sender, EventArgs e) => StartupProfileCheck();

    private void OnLicenseChangedAsync(object? sender, EventArgs e) => StartStartupTasks();

    private void OnSettingsChangedAsync(object? sender, EventArgs e) => SilentUpdateCheck();

    private void OnTreeRefreshAsync(object? sender, EventArgs e) => StartSessionRestore();

    private void OnTabActivatedAsync(object? sender, EventArgs e) => StartShown();

    private sealed partial class MainMenuHandlers
    {
        public MainShellForm Owner;
        public TableLayoutPanel leftHeader;

        internal void OnReloadClicked(object sender, EventArgs e)
        {
            Owner.ExitApplication();
        }

        // File: new connection, import from DBeaver, import and export connections; Functions: the wizard;
        // Tools: settings; Database: the demo data.
        internal async void OnRefreshClicked(object sender, EventArgs e) => await Owner.RunBusyOperationAsync(Owner.OpenConnectionEditAsync);

        internal async void OnSyncClicked(object sender, EventArgs e) => await Owner.RunBusyOperationAsync(Owner.ImportDbeaverAsync);

        internal async void OnImportClicked(object sender, EventArgs e) => await Owner.RunBusyOperationAsync(Owner.ImportConfigAsync);

        internal async void OnExportClicked(object sender, EventArgs e) => await Owner.RunBusyOperationAsync(Owner.ExportProfilesAsync);

        internal async void OnCheckClicked(object sender, EventArgs e) => await Owner.RunBusyOperationAsync(Owner.OpenWizardAsync);

        internal async void OnRunClicked(object sender, EventArgs e) => await Owner.RunBusyOperationAsync(Owner.OpenSettingsAsync);

        internal async void OnStopClicked(object sender, EventArgs e) => await Owner.RunBusyOperationAsync(Owner.OpenSeedDataAsync);

        internal void ShowAboutDialog()
        {
            using (var form = new TaskForm())
            {
                form.ShowDialog(Owner);
            }
        }

        internal void OpenFormL()
        {
            Owner.ShowGatedForm(new JobDashboardForm(), Capability.EngineQueues);
        }

        internal void OpenForml()
        {
            Owner.ShowGatedForm(new EngineForm(), Capability.EngineService);
        }

        internal void OpenFormO()
        {
            Owner.ShowGatedForm(new ApiSettingsDialog(), Capability.Api);
        }

        internal void OpenSettingsForm()
        {
            Owner.ShowGatedForm(new McpConfigDialog(Owner._settings), Capability.Mcp);
        }

        internal void OnHelpClicked(object sender, EventArgs e)
        {
            HelpLauncher.Show(Owner);
        }

        internal void RunRefreshAsync()
        {
            _ = Owner.RunBusyOperationAsync(Owner.CheckForUpdatesAsync);
        }

        internal void RunSyncAsync()
        {
            _ = Owner.RunBusyOperationAsync(Owner.ShowOlderVersionsAsync);
        }

        internal void OnRefreshMenu(object sender, EventArgs e)
        {
            Owner.ShowActivationDialog();
        }

        internal void OnResetMenu(object sender, EventArgs e)
        {
            Owner.ShowActivationDialog();
        }

        internal void HideOverlay()
        {
            Owner.ShowTrayIcon(false);
        }

        internal void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            TrayHost.CreateRequested = null;
            Owner._tray?.Dispose();
        }
    }
}
