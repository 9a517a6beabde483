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
            await CheckUpdatesAsync();
        }
        catch (Exception)
        {
        }
    }

    private async void StartShown()
    {
        await OnShownAsync();
    }

    private async void StartSessionRestore()
    {
        await RestoreSessionAsync();
    }

    private async void StartProfileRefresh()
    {
        await RunBusyOperationAsync(RunProfileRefreshAsync);
    }

    private async void StartNodeLoad()
    {
        await RunBusyOperationAsync(RunNodeLoadAsync);
    }

    private async void StartSchemaLoad()
    {
        await RunBusyOperationAsync(RunSchemaLoadAsync);
    }

    private async void StartExport()
    {
        await RunBusyOperationAsync(RunExportAsync);
    }

    private async void StartDataGeneration()
    {
        await RunBusyOperationAsync(RunDataGenerationAsync);
    }

    private async void StartStartupTasks()
    {
        await RunBusyOperationAsync(RunStartupTasksAsync);
    }

    private sealed partial class MainMenuHandlers
    {
        public MainShellForm Owner;
        public TableLayoutPanel leftHeader;

        internal void OnReloadClicked(object sender, EventArgs e)
        {
            Owner.ExitApplication();
        }

        internal void ShowAboutDialog()
        {
            using (var form = new TaskForm())
            {
                form.ShowDialog(Owner);
            }
        }

        internal void OpenFormL()
        {
            Owner.ShowGatedForm(new JobDashboardForm(), Capability.JobDashboard);
        }

        internal void OpenForml()
        {
            Owner.ShowGatedForm(new EngineForm(), Capability.Engine);
        }

        internal void OpenFormO()
        {
            Owner.ShowGatedForm(new ApiSettingsDialog(), Capability.ApiSettings);
        }

        internal void OpenSettingsForm()
        {
            Owner.ShowGatedForm(new McpConfigDialog(Owner._settings), Capability.McpServer);
        }

        internal void OnHelpClicked(object sender, EventArgs e)
        {
            HelpLauncher.Show(Owner);
        }

        internal void RunRefreshAsync()
        {
            Owner.RunBusyOperationAsync(Owner.CloseConfirmAsync);
        }

        internal void RunSyncAsync()
        {
            Owner.RunBusyOperationAsync(Owner.ExitCleanupAsync);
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
