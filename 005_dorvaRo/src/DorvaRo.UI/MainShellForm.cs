/*
 * Builds the main window around injected services: the constructor creates one docked panel per
 * function, builds the menus and layout, and hooks the load, shown, closing and licence-change
 * events. Licence state flows through RefreshGates, which locks, greys or hides gated menu items,
 * enables or disables function tabs by capability and updates the edition label. A licence change
 * is queued onto the UI thread and triggers ResetAndRefreshTabs. A close either hides the window
 * into the tray or, after confirming and cancelling busy panels, saves the window geometry,
 * splitter, tree and tab state. SetVisibleCore and ShouldStartHidden together decide whether the
 * first show stays hidden in the tray.
 */
using System.Diagnostics;
using System.Reflection;
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Application.Cli;
using DorvaRo.Application.Services;
using DorvaRo.Application.Services.DataGen;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using UiStrings = Resources.UiStrings;

namespace DorvaRo.UI;

/// <summary>
/// The application shell: a connection tree on the left and function tabs on the right, a status strip
/// with the edition label and update link, and licence-gated menus. With the tray enabled, closing the
/// window hides it into the tray; the first close tells the user it is hidden.
/// </summary>
public sealed partial class MainShellForm : Form
{
    private readonly IProfileService _profiles;
    private readonly IReferenceBenchmark _referenceBenchmark;
    private readonly JobRunner _jobRunner;
    private readonly IProviderFactory _factory;
    private readonly ISyncService _syncService;
    private readonly ISyncHistory _history;
    private readonly IAppSettings _settings;
    private readonly ILicenseService _license;
    private readonly IUpdateChecker _updates;
    private readonly UpdateInstaller _updateInstaller;
    private readonly IReleaseHistoryProvider _releaseHistory;
    private readonly IUpdateLinkProvider _updateLinkProvider;
    private readonly IUpdateCredentialProvider _updateCredentials;
    /// <summary>
    /// Only created when HoverInspector.Enabled is true at construction; otherwise it stays null
    /// for the life of the form.
    /// </summary>
    private readonly HoverInspector? _inspector;
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false, ShowNodeToolTips = true };
    private Font? _groupFont;
    private readonly SyncPanel _syncPanel;
    private readonly IIntegrationDestinationFactory _integrationDestinations;
    private readonly IIntegrationSecrets _integrationSecrets;
    private readonly ReplicatorPanel _replicatorPanel;
    private TabPage? _tabReplicator;
    private readonly ExportPanel _exportPanel;
    private readonly CodeGenPanel _codeGenPanel;
    private readonly DataGeneratorPanel _dataGenPanel;
    private readonly IntegrationPanel _integrationPanel;
    private readonly IntegrationPanel _healthPanel;
    private TabPage? _tabIntegration;
    private readonly DataViewPanel _dataViewPanel;
    private readonly StructureComparePanel _structurePanel;
    private readonly DataComparePanel _dataComparePanel;
    private TabControl? _rightTabs;
    private TabPage? _tabDataView;
    private TabPage? _tabStructure;
    private TabPage? _tabDataCompare;
    private TabPage? _tabSync;
    private TabPage? _tabDataGen;
    private readonly CloneTableForm _clonePanel;
    private TabPage? _tabClone;
    /// <summary>
    /// Pairs each function name with its tab page; RefreshGates maps the name to a capability
    /// through CapabilityForTab, and SaveWindowState saves the names of the open tabs and the
    /// selected one.
    /// </summary>
    private readonly List<(string Name, TabPage Tab)> _functions = new();
    private readonly StatusStrip _status = new();
    private readonly ToolStripStatusLabel _statusLabel = new(L.T(UiStrings.cy()));
    private readonly ToolStripStatusLabel _versionLabel = new() { Spring = false };
    private readonly ToolStripStatusLabel _updateLink = new() { IsLink = true, Visible = false };
    private readonly RunStatusPanel _runStatus = new();
    private readonly ToolStripProgressBar _statusProgress = new() { Visible = false, Maximum = 1000, Width = 160 };
    private readonly ToolStripStatusLabel _statusCancel =
        new(L.T(UiStrings.BS()).Replace(UiStrings.gw(), UiStrings.af())) { IsLink = true, Visible = false };
    private readonly ToolTip _tips = new();
    private SplitContainer? _split;
    private Button? _btnCollapse;
    private ToolStripItem[] _connectionOnlyItems = Array.Empty<ToolStripItem>();
    private ToolStripItem[] _nodeOnlyItems = Array.Empty<ToolStripItem>();
    private Panel? _collapsedStrip;
    private readonly ToolStripLabel _editionLabel = new()
    {
        Alignment = ToolStripItemAlignment.Right,
        Margin = new Padding(0, 0, 8, 0),
    };
    /// <summary>
    /// Must be assigned before the constructor calls RefreshGates, which reads it and _jobsMenu
    /// without a null check.
    /// </summary>
    private Button _btnActivate = null!;
    /// <summary>
    /// Holds each item created by AddGatedMenu with the capability it needs; RefreshGates walks
    /// this list, so an item added any other way is never styled or hidden by licence.
    /// </summary>
    private readonly List<(ToolStripItem Item, Capability Capability)> _gatedMenus = new();
    private ToolStripItem _jobsMenu = null!;
    private ToolStripMenuItem? _functionsMenu;
    private ToolStripMenuItem? _referenceBenchmarkMenu;
    private TrayHost? _tray;
    /// <summary>
    /// True only for the duration of the Close call in ExitApplication, which tells OnFormClosing
    /// to skip hiding into the tray.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Set on the first hide into the tray, so the balloon is shown once per form instance.
    /// </summary>
    private bool _hideExplained;
    private readonly TableLayoutPanel _noTabs = new()
    {
        Dock = DockStyle.Fill,
        Visible = false,
        ColumnCount = 1,
        RowCount = 4,
    };

    public MainShellForm(IProfileService profiles, ISyncService sync, ICompareService compare, IExportService export,
        IProviderFactory factory, ISyncHistory history, ISyncCheckpoint checkpoint, IAppSettings settings,
        ILicenseService license, IUpdateChecker updates, UpdateInstaller updateInstaller,
        IReleaseHistoryProvider releaseHistory, IUpdateLinkProvider updateLinkProvider,
        IUpdateCredentialProvider updateCredentials, JobRunner jobRunner, IReferenceBenchmark referenceBenchmark,
        IDataGeneratorService dataGen, IIntegrationService integration,
        IIntegrationDestinationFactory integrationDestinations, IIntegrationSecrets integrationSecrets,
        INoSqlConnectorFactory? noSql = null)
    {
        _profiles = profiles;
        _referenceBenchmark = referenceBenchmark;
        _jobRunner = jobRunner;
        _factory = factory;
        _history = history;
        _settings = settings;
        _license = license;
        _updates = updates;
        _updateInstaller = updateInstaller;
        _releaseHistory = releaseHistory;
        _updateLinkProvider = updateLinkProvider;
        _updateCredentials = updateCredentials;
        _integrationDestinations = integrationDestinations;
        _integrationSecrets = integrationSecrets;
        _syncService = sync;

        // All panels share the service instances passed to the constructor, and each is docked to
        // fill whatever container later hosts it. noSql may be null and is passed on unchanged.
        _syncPanel = new SyncPanel(profiles, sync, compare, factory, checkpoint, settings, noSql, integrationDestinations, integrationSecrets) { Dock = DockStyle.Fill };
        _replicatorPanel = new ReplicatorPanel(profiles, sync, compare, factory, settings) { Dock = DockStyle.Fill };
        _clonePanel = new CloneTableForm(profiles, sync, factory, settings) { Dock = DockStyle.Fill };
        _exportPanel = new ExportPanel(profiles, export, factory, settings, license, noSql) { Dock = DockStyle.Fill };
        _codeGenPanel = new CodeGenPanel(profiles, export, factory, settings) { Dock = DockStyle.Fill };
        _dataGenPanel = new DataGeneratorPanel(profiles, factory, dataGen, settings) { Dock = DockStyle.Fill };
        _integrationPanel = new IntegrationPanel(profiles, integration, integrationDestinations, integrationSecrets, factory, settings, license, history, false) { Dock = DockStyle.Fill };
        // A second IntegrationPanel that differs from _integrationPanel only by the final true
        // argument.
        _healthPanel = new IntegrationPanel(profiles, integration, integrationDestinations, integrationSecrets, factory, settings, license, history, true) { Dock = DockStyle.Fill };
        _dataViewPanel = new DataViewPanel(profiles, factory, settings, noSql) { Dock = DockStyle.Fill };
        _structurePanel = new StructureComparePanel(profiles, factory, settings) { Dock = DockStyle.Fill };
        _dataComparePanel = new DataComparePanel(profiles, factory, compare, settings) { Dock = DockStyle.Fill };

        // Falls back to a UiStrings value when L.T returns null.
        Text = L.T(UiStrings.Bb()) ?? UiStrings.af();
        MinimumSize = new Size(1024, 720);
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);
        ApplyWindowBounds();
        if (HoverInspector.Enabled)
        {
            _inspector = new HoverInspector();
            // The inspector is registered as a message filter on the application loop; its
            // FormClosed handler is subscribed only when the inspector exists.
            System.Windows.Forms.Application.AddMessageFilter(_inspector);
            FormClosed += OnFormClosedDisposeInspector;
        }
        BuildMenusAndLayout();
        Load += OnShownStartupAsync;
        FormClosing += OnFormClosing;
        // The licence service holds a reference to this form as long as this handler stays
        // subscribed, which is why a FormClosed handler is added right after.
        _license.Changed += OnLicenseChanged;
        FormClosed += OnFormClosedUnsubscribeLicense;
        // Runs after BuildMenusAndLayout so the null! fields it reads are already assigned;
        // calling it earlier would dereference null.
        RefreshGates();
        // Handlers start in subscription order: OnShownStartupAsync before OnLicenseChangedAsync
        // on Load, and settings before the tree refresh on Shown.
        Load += OnLicenseChangedAsync;
        Shown += OnSettingsChangedAsync;
        Shown += OnTreeRefreshAsync;
    }

    /// <summary>
    /// Prefers the informational version, then the assembly version, then a UiStrings value;
    /// anything from '+' on is cut, so 1.4.2+abc123 becomes 1.4.2.
    /// </summary>
    private static string GetAppVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? UiStrings.Ji();
        int plus = version.IndexOf('+');
        // A '+' at index 0 is left in place, since cutting there would leave an empty string.
        if (plus > 0) version = version.Substring(0, plus);
        return version;
    }

    /// <summary>
    /// Returns false without opening anything when the licence is already activated; otherwise it
    /// asks the shell to open a UiStrings target and returns true even when Process.Start throws,
    /// because the catch discards the exception.
    /// </summary>
    private bool TryOpenActivation()
    {
        if (_license.Current.IsActivated) return false;
        try
        {
            Process.Start(new ProcessStartInfo(UiStrings.JJ()) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
        return true;
    }

    /// <summary>
    /// The link starts hidden from its initialiser and is only shown here; the full result is kept
    /// in Tag next to the link text.
    /// </summary>
    private void ShowUpdateLink(UpdateCheckResult result)
    {
        _updateLink.Text = L.T(UiStrings.Jj(), result.LatestVersion ?? UiStrings.af());
        _updateLink.Tag = result;
        _updateLink.Visible = true;
    }

    /// <summary>
    /// The dialog is modal on this form, disposed when it returns, and gets the licence snapshot
    /// taken at the moment it opens.
    /// </summary>
    private void OpenUpdateDialog(UpdateCheckResult result)
    {
        using UpdateDialog dialog = new(result, _updateInstaller, _releaseHistory, _updateLinkProvider, _updateCredentials, _license.Current, null);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// BeginInvoke queues the reset onto the UI thread whatever thread raised the event; before the
    /// window handle exists BeginInvoke would throw, so the event is ignored then.
    /// </summary>
    private void OnLicenseChanged()
    {
        if (IsHandleCreated) BeginInvoke(new Action(ResetAndRefreshTabs));
    }

    /// <summary>
    /// Reads one licence snapshot and applies it everywhere, so all gates agree: each locked item
    /// gets LockIcon, grey text and a tooltip naming the lowest edition that allows its capability.
    /// </summary>
    private void RefreshGates()
    {
        LicenseSnapshot snapshot = _license.Current;
        foreach ((ToolStripItem item, Capability capability) in _gatedMenus)
        {
            bool allowed = snapshot.Allows(capability);
            item.Image = allowed ? null : LockIcon;
            item.ForeColor = allowed ? SystemColors.ControlText : SystemColors.GrayText;
            item.ToolTipText = allowed
                ? null
                : L.T(UiStrings.JK(), EditionCapabilities.DisplayName(EditionCapabilities.MinTier(capability)));
        }
        _editionLabel.Text = EditionText(snapshot);
        _editionLabel.ForeColor = DarkModeTheme.ThemeColor(
            snapshot.IsActivated ? UiBuilders.BrandNavy : Color.FromArgb(156, 96, 0), false);
        _btnActivate.Visible = !snapshot.IsActivated;
        _jobsMenu.Visible = snapshot.Allows(Capability.Jobs);
        bool replicatorAllowed = snapshot.Allows(Capability.Replicator);
        // Replicator items are hidden outright rather than only greyed; this second pass sets
        // visibility after the styling pass above.
        foreach ((ToolStripItem item, Capability capability) in _gatedMenus)
        {
            if (capability == Capability.Replicator) item.Visible = replicatorAllowed;
        }
        foreach ((string name, TabPage tab) in _functions)
        {
            Capability? capability = CapabilityForTab(name);
            // A tab whose name maps to no capability is always enabled: CapabilityForTab returns
            // null, the pattern does not match, and Enabled becomes true.
            tab.Enabled = capability is not { } required || snapshot.Allows(required);
        }
        // The panels apply their own inner gates from the licence as well.
        _exportPanel.RefreshLicenseGate();
        _integrationPanel.RefreshLicenseGate();
        _healthPanel.RefreshLicenseGate();
    }

    /// <summary>
    /// Matches by exact string equality against UiStrings values, so a tab name must match one
    /// exactly to be gated; any other name returns null.
    /// </summary>
    private static Capability? CapabilityForTab(string name)
    {
        if (name == UiStrings.HQ()) return Capability.Replicator;
        if (name == UiStrings.Jk()) return Capability.DataGen;
        if (name == UiStrings.ib()) return Capability.SendData;
        if (name == UiStrings.JL()) return Capability.HealthData;
        if (name == UiStrings.Jl()) return Capability.CompareData;
        return null;
    }

    /// <summary>
    /// The licence is checked again at click time, so a locked item that is still visible opens the
    /// activation dialog instead of running action.
    /// </summary>
    private ToolStripMenuItem AddGatedMenu(ToolStripItemCollection items, string text, Action action, Capability capability)
    {
        ToolStripMenuItem item = new(text);
        item.Click += (_, _) =>
        {
            if (_license.Current.Allows(capability)) action();
            else ShowActivationDialog();
        };
        items.Add(item);
        _gatedMenus.Add((item, capability));
        return item;
    }

    /// <summary>
    /// Takes ownership of form: it is disposed when the modal dialog returns, so a caller must not
    /// show it again.
    /// </summary>
    private void ShowGatedForm(Form form, Capability capability)
    {
        using (form)
        {
            LicenseHelper.ApplyLicenseGate(form, capability);
            form.ShowDialog(this);
        }
    }

    /// <summary>
    /// Only a Win32Exception from starting the target falls back to the activation dialog; any
    /// other exception propagates to the caller.
    /// </summary>
    private void OpenWebsite()
    {
        try
        {
            Process.Start(new ProcessStartInfo(UiStrings.FS()) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            ShowActivationDialog();
        }
    }

    /// <summary>
    /// For an unactivated snapshot, StatusReason is compared with a UiStrings value to pick one of
    /// two texts; an activated one shows a prefix plus the tier's display name.
    /// </summary>
    private static string EditionText(LicenseSnapshot snapshot)
    {
        if (!snapshot.IsActivated)
            return L.T(snapshot.StatusReason == UiStrings.JM() ? UiStrings.JN() : UiStrings.Jm());
        return UiStrings.ak() + EditionCapabilities.DisplayName(snapshot.Tier);
    }

    /// <summary>
    /// RefreshGates runs after the modal dialog closes, so the menus reflect whatever the dialog
    /// changed without waiting for the Changed event.
    /// </summary>
    private void ShowActivationDialog()
    {
        using LicenseForm dialog = new(_license, _releaseHistory);
        dialog.ShowDialog(this);
        RefreshGates();
    }

    /// <summary>
    /// Saved bounds are applied whole only when they start at non-negative coordinates and overlap
    /// some screen's working area; otherwise only the saved size is kept, so a window saved at X =
    /// 2000 on a screen no longer attached keeps its size but not its position.
    /// </summary>
    private void ApplyWindowBounds()
    {
        AppSettings s = _settings.Current;
        if (s.HasWindowBounds)
        {
            StartPosition = FormStartPosition.Manual;
            Rectangle bounds = new(s.WindowX, s.WindowY, s.WindowWidth, s.WindowHeight);
            if (s.WindowX >= 0 && s.WindowY >= 0 && Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds)))
                Bounds = bounds;
            else
                Size = new Size(s.WindowWidth, s.WindowHeight);
            // Maximized state is restored separately, on top of the normal bounds set above.
            WindowState = s.WindowMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
            return;
        }
        StartPosition = FormStartPosition.CenterScreen;
        // Used when no window bounds were ever saved.
        Size = DefaultShellSize;
    }

    /// <summary>
    /// Static so it can be set before the form is built; SetVisibleCore clears it once the hidden
    /// start has been handled.
    /// </summary>
    public static bool StartHidden { get; set; }

    /// <summary>
    /// Only the first show with StartHidden and a tray host is intercepted; on Windows the handle
    /// is created without showing the window, so BeginInvoke and tray callbacks work while it stays
    /// hidden, and StartHidden is cleared so later Show calls go through.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (value && StartHidden && _tray is not null)
        {
            if (!UiBuilders.IsMono)
            {
                StartHidden = false;
                if (!IsHandleCreated) CreateHandle();
                value = false;
            }
            // Mono fires no timer before the main form has loaded, and spins on the overdue ones: there the window
            // loads at once and hides again, and the start stays a hidden one until the window is opened.
            else if (!Created)
            {
                // The form is shown once to finish loading; the base call below then hides it
                // again with value set to false.
                base.SetVisibleCore(true);
                value = false;
            }
            else StartHidden = false;
        }
        base.SetVisibleCore(value);
    }

    /// <summary>The tray icon is shown when the window starts hidden, or when something could keep
    /// working after the shell is hidden and the licence allows it: the local control API, recurring
    /// schedules, or enabled background instances.</summary>
    private static bool ShouldStartHidden()
    {
        // An explicit hidden start wins before any settings are loaded.
        if (StartHidden) return true;
        // Loads a fresh AppSettings2 on each call, separate from the injected _settings.
        AppSettings2 s = AppSettings2.Load();
        if (LicenseHelper.IsAllowed(Capability.Api) &&
            (s.ApiEnabled || s.KeepInTray))
            return true;
        if (LicenseHelper.IsAllowed(Capability.EngineService) &&
            s.EngineRepeats.Any(r => !r.Paused)) return true;
        if (!LicenseHelper.IsAllowed(Capability.ScheduledTasks)) return false;
        // Enumerating instances can fail with COM, access or state errors; each of those counts as
        // no enabled instance, so it does not force the tray on.
        try { return SliceHost.GetInstances().Any(w => w.Enabled); }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or InvalidOperationException)
        { return false; }
    }

    /// <summary>
    /// Does nothing when a tray already exists or there is no MainMenuStrip yet, since the tray is
    /// built from that menu; it is only created when ShouldStartHidden finds a reason.
    /// </summary>
    private void ShowTrayIcon(bool firstRun)
    {
        if (_tray is not null || MainMenuStrip is null) return;
        if (!ShouldStartHidden()) return;
        // If _tray stays null, OnFormClosing treats a user close as a normal close.
        _tray = TrayHost.TryCreate(MainMenuStrip, RestoreFromTray, ExitApplication, firstRun);
    }

    private void RestoreFromTray()
    {
        Show();
        // Show alone does not undo a minimized state, so it is reset before the window is brought
        // to the front.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ExitApplication()
    {
        // _exiting is reset after Close returns, so if a closing handler cancelled, a later user
        // close still hides into the tray.
        _exiting = true;
        Close();
        _exiting = false;
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Close button / system close → hide into the tray while background work keeps running.
        // Exit quits for real. Without a tray, fall through to a normal close.
        if (!_exiting && _tray is not null && e.CloseReason == CloseReason.UserClosing)
        {
            // Cancelling keeps the form and its panels alive, so background work continues while
            // the window is hidden.
            e.Cancel = true;
            Hide();
            if (!_hideExplained)
            {
                _hideExplained = true;
                _tray.ShowBalloon(L.T("tray.hidden_balloon"), ToolTipIcon.Info);
            }
            return;
        }

        // Only these panels are polled; the data view, structure compare, data compare and code
        // generation panels are not checked before closing.
        bool busy = _syncPanel.IsBusy || _replicatorPanel.IsBusy || _exportPanel.IsBusy
            || _dataGenPanel.IsBusy || _integrationPanel.IsBusy || _healthPanel.IsBusy || _clonePanel.IsBusy;
        if (busy)
        {
            // No is the default button, so pressing Enter keeps the work running and cancels the
            // close.
            DialogResult r = MessageBox.Show(this,
                L.T("shell.close_busy_msg"), L.T("shell.close_busy_title"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) { e.Cancel = true; return; }
            // After Yes, each of the polled panels is asked to cancel, then the close goes on.
            _syncPanel.CancelRunning();
            _replicatorPanel.CancelRunning();
            _exportPanel.CancelRunning();
            _dataGenPanel.CancelRunning();
            _integrationPanel.CancelRunning();
            _healthPanel.CancelRunning();
            _clonePanel.CancelRun();
        }
        // Reached for every close not cancelled above, including Exit from the tray.
        SaveWindowState();
    }

    private void SaveWindowState()
    {
        // Persist the main window state: size, position and maximized flag.
        AppSettings s = _settings.Current;
        s.WindowMaximized = WindowState == FormWindowState.Maximized;
        // When maximized or minimized, Bounds is not the normal-state rectangle, so RestoreBounds
        // is saved instead; a maximized window saves its earlier 1200x800 rectangle along with
        // WindowMaximized = true.
        Rectangle restore = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        s.WindowX = restore.X; s.WindowY = restore.Y;
        s.WindowWidth = restore.Width; s.WindowHeight = restore.Height;
        // Persist the split position, the collapsed connection groups and the open tabs.
        if (_split is not null && _split.Orientation == Orientation.Vertical) s.SplitterDistance = _split.SplitterDistance;
        // Skipped when the tree is empty, so an early close does not wipe the saved collapsed
        // groups.
        if (_tree.Nodes.Count > 0) s.CollapsedConnectionGroups = GetTreeNodeNames();
        if (_rightTabs is not null)
        {
            s.OpenTabs = _functions.Where(IsTabOpen).Select(f => f.Name).ToList();
            // With no selected tab, FirstOrDefault yields a default tuple, so SelectedTab becomes
            // null.
            s.SelectedTab = _functions.FirstOrDefault(IsTabSelected).Name;
        }
        // Writes all the changes at once, after every field above has been set.
        _settings.Save();
    }
}
