/*
 * Builds the whole main window in one pass. It creates a menu bar whose items are gated by
 * capabilities, the connection tree with its context menu and image lists, and a collapsible left
 * panel. It also creates the function tab pages with matching Functions menu entries and a status
 * strip. Nearly every event is bound to one MainMenuHandlers instance created at the start, which
 * also keeps the left header. The two helpers at the end share state: status-strip progress is
 * shown only while the left panel, which holds _runStatus, is collapsed and a run is active.
 */
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Domain.Entities;
using DorvaRo.UI.Controls;
using L = DorvaRo.Localization.L;
using Ui = Resources.UiStrings;

namespace DorvaRo.UI;

/// <summary>
/// Головне вікно: ліворуч — дерево з'єднань, праворуч — вкладки функцій.
/// </summary>
public sealed partial class MainShellForm : Form
{
    /// <summary>
    /// Nothing here clears earlier state, so a second call would add every menu item, tab,
    /// _functions entry and event subscription again.
    /// </summary>
    private void BuildMenusAndLayout()
    {
        // Every handler delegate below is bound to this one instance, so state it keeps, such as
        // leftHeader assigned further down, is shared across menus, tree and panels.
        var handlers = new MainMenuHandlers { Owner = this };

        var menu = new MenuStrip();
        var fileMenu = new ToolStripMenuItem(L.T(Ui.JP()));
        var fd = fileMenu.DropDownItems;
        fd.Add(L.T(Ui.Jp()), null, handlers.OnRefreshClicked);
        fd.Add(new ToolStripSeparator());
        fd.Add(L.T(Ui.JQ()), null, handlers.OnSyncClicked);
        fd.Add(L.T(Ui.Jq()), null, handlers.OnImportClicked);
        fd.Add(L.T(Ui.JR()), null, handlers.OnExportClicked);
        fd.Add(new ToolStripSeparator());
        fd.Add(L.T(Ui.Jr()), null, handlers.OnReloadClicked);
        // Kept in a field because the loop over _functions appends one entry per function tab
        // after the item and separator added here.
        _functionsMenu = new ToolStripMenuItem(L.T(Ui.JS()));
        _functionsMenu.DropDownItems.Add(L.T(Ui.Js()), null, handlers.OnCheckClicked);
        _functionsMenu.DropDownItems.Add(new ToolStripSeparator());
        var connMenu = new ToolStripMenuItem(L.T(Ui.JT()));
        var ci = connMenu.DropDownItems;
        // AddGatedMenu ties each item to a Capability; its returned item is stored only for the
        // jobs and reference-benchmark entries.
        AddGatedMenu(ci, L.T(Ui.Jt()), ShowHistoryDialog, Capability.History);
        ci.Add(new ToolStripSeparator());
        _jobsMenu = AddGatedMenu(ci, L.T(Ui.JU()), ShowSyncSettingsDialog, Capability.Jobs);
        AddGatedMenu(ci, L.T(Ui.Iq()), handlers.ShowAboutDialog, Capability.ScheduledTasks);
        AddGatedMenu(ci, L.T(Ui.Ju()), handlers.OpenFormL, Capability.EngineQueues);
        AddGatedMenu(ci, L.T(Ui.JV()), handlers.OpenForml, Capability.EngineService);
        ci.Add(new ToolStripSeparator());
        AddGatedMenu(ci, L.T(Ui.Jv()), handlers.OpenFormO, Capability.Api);
        AddGatedMenu(ci, L.T(Ui.JW()), handlers.OpenSettingsForm, Capability.Mcp);
        ci.Add(new ToolStripSeparator());
        _referenceBenchmarkMenu = AddGatedMenu(ci, L.T(Ui.Jw()), RunReferenceBenchmark, Capability.ReferenceBenchmark);
        ci.Add(new ToolStripSeparator());
        ci.Add(L.T(Ui.JX()), null, handlers.OnRunClicked);

        var dbMenu = new ToolStripMenuItem(L.T(Ui.Jx()));
        dbMenu.DropDownItems.Add(
            L.T(Ui.JY()), null, handlers.OnStopClicked);

        var helpMenu = new ToolStripMenuItem(L.T(Ui.Jy()));
        var hd = helpMenu.DropDownItems;
        hd.Add(L.T(Ui.JZ()), null, handlers.OnHelpClicked);
        hd.Add(new ToolStripSeparator());
        AddGatedMenu(hd, L.T(Ui.Jz()), ShowLogViewer, Capability.Logs);
        // When updates are managed externally, the two Updates-gated items are skipped and the log
        // item is followed directly by the separator.
        if (!PackageEnvironment.UpdatesManagedExternally)
        {
            AddGatedMenu(hd, L.T(Ui.jA()), handlers.RunRefreshAsync, Capability.Updates);
            AddGatedMenu(hd, L.T(Ui.ja()), handlers.RunSyncAsync, Capability.Updates);
        }
        hd.Add(new ToolStripSeparator());
        hd.Add(L.T(Ui.jB()), null, handlers.OnRefreshMenu);

        menu.Items.Add(fileMenu);
        menu.Items.Add(_functionsMenu);
        menu.Items.Add(connMenu);
        menu.Items.Add(dbMenu);
        menu.Items.Add(helpMenu);
        // _editionLabel sits on the menu bar after the five menus; MenuStrip.ShowItemToolTips
        // defaults to false, so it must be enabled for this ToolTipText to appear.
        _editionLabel.ToolTipText = L.T(Ui.jb());
        _editionLabel.Font = new Font(Ui.P(), 10.5f);
        _editionLabel.Click += handlers.OnResetMenu;
        menu.ShowItemToolTips = true;
        menu.Items.Add(_editionLabel);
        MainMenuStrip = menu;
        ShowTrayIcon(true);
        TrayHost.CreateRequested = handlers.HideOverlay;

        // A second FormClosed handler is added further down; both run, in subscription order.
        FormClosed += handlers.OnFormClosed;

        // Assigned as the tree's ContextMenuStrip, so the same menu opens on right-click anywhere
        // in the tree.
        var connMenu2 = new ContextMenuStrip();
        connMenu2.Items.Add(L.T(Ui.jC()), null, handlers.OnShownAsync);
        connMenu2.Items.Add(L.T(Ui.jc()), null, handlers.OnConnectAsync);
        connMenu2.Items.Add(L.T(Ui.jD()), null, handlers.OnDisconnectAsync);
        connMenu2.Items.Add(L.T(Ui.jd()), null, handlers.OnSchemaReloadAsync);
        connMenu2.Items.Add(new ToolStripSeparator());
        connMenu2.Items.Add(L.T(Ui.jE()), null, handlers.OnSyncSourceSelected);
        connMenu2.Items.Add(L.T(Ui.je()), null, handlers.OnSyncTargetSelected);
        connMenu2.Items.Add(L.T(Ui.jF()), null, handlers.OnExportSourceSelected);
        connMenu2.Items.Add(L.T(Ui.jf()), null, handlers.OnDataViewOpened);
        connMenu2.Items.Add(L.T(Ui.jG()), null, handlers.OnStructureOpened);
        connMenu2.Items.Add(new ToolStripSeparator());
        connMenu2.Items.Add(L.T(Ui.jg()), null, handlers.OnCompareAsync);
        connMenu2.Items.Add(new ToolStripSeparator());
        connMenu2.Items.Add(L.T(Ui.jH()), IconFactory.TreeNodeIcon(true, true), handlers.OnExpandAllClick);
        connMenu2.Items.Add(L.T(Ui.jh()), IconFactory.TreeNodeIcon(false, true), handlers.OnCollapseAllClick);
        _tree.ContextMenuStrip = connMenu2;
        _tree.NodeMouseClick += handlers.OnTreeNodeClicked;
        _tree.AfterSelect += handlers.OnTreeSelectionChanged;

        // State images are indexed by insertion order: index 0 is CreateStatusBitmap(true), index
        // 1 is CreateStatusBitmap(false), and node StateImageIndex values must follow that order.
        var stateImages = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
        stateImages.Images.Add(StatusIndicator.CreateStatusBitmap(true));
        stateImages.Images.Add(StatusIndicator.CreateStatusBitmap(false));
        _tree.StateImageList = stateImages;

        var treeImages = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
        // When LoadEmbeddedBitmap returns null, FolderIcon is used instead, so both keys always
        // exist in the list.
        treeImages.Images.Add(Ui.jI(), DatabaseIcons.LoadEmbeddedBitmap(Ui.ck()) ?? IconFactory.FolderIcon());
        treeImages.Images.Add(Ui.ji(), DatabaseIcons.LoadEmbeddedBitmap(Ui.jJ()) ?? IconFactory.FolderIcon());
        // Expand and collapse go to DelegateCache.Instance rather than the shared handlers object.
        _tree.AfterExpand += DelegateCache.Instance.OnTreeNodeSelected;
        _tree.AfterCollapse += DelegateCache.Instance.OnTreeNodeActivated;

        // One image per DatabaseType member, keyed by its name, so a new enum member gets a key
        // matching its ToString without further changes here.
        foreach (var dbType in Enum.GetValues<DatabaseType>())
            treeImages.Images.Add(dbType.ToString(), DatabaseIcons.GetIcon(dbType));
        _tree.ImageList = treeImages;
        // RefreshNodeTooltips reruns on every StatusIndicator change.
        StatusIndicator.Changed += RefreshNodeTooltips;

        FormClosed += handlers.OnFormClosed2;
        _tree.NodeMouseDoubleClick += handlers.OnTreeNodeClickedAsync;

        var leftPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };

        // Two columns: the label takes all width left after the fixed 24-pixel button column. With
        // a 250-pixel left panel, its 4-pixel padding leaves a 242-pixel header, the 6-pixel left
        // padding leaves 236, so the label gets 212.
        handlers.leftHeader = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 28,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = ConnectionsHeaderBack,
            Padding = new Padding(6, 0, 0, 0)
        };
        var leftHeader = handlers.leftHeader;
        leftHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        leftHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24));
        leftHeader.Controls.Add(new Label
        {
            Text = L.T(Ui.jj()),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font(L.UiFont, 9f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = ConnectionsHeaderBack
        }, 0, 0);
        _btnCollapse = new Button
        {
            Text = "◀",
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            TabStop = false,
            Margin = new Padding(0),
            Font = new Font(L.UiFont, 8f),
            ForeColor = Color.White,
            BackColor = ConnectionsHeaderBack,
            UseVisualStyleBackColor = false
        };
        // Zero border and explicit hover and press colours keep the flat button inside the
        // header's background colour scheme.
        _btnCollapse.FlatAppearance.BorderSize = 0;
        _btnCollapse.FlatAppearance.MouseOverBackColor = Color.FromArgb(44, 70, 112);
        _btnCollapse.FlatAppearance.MouseDownBackColor = Color.FromArgb(60, 90, 138);
        _btnCollapse.Click += handlers.OnShowConnectionsPanel;
        _tips.SetToolTip(_btnCollapse, L.T(Ui.jK()));
        leftHeader.Controls.Add(_btnCollapse, 1, 0);

        // Docked controls lay out last-added first: the control from BuildToolStrip claims its
        // edge, then the one-pixel top line, and the tree fills what remains.
        var treeFrame = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        _tree.BorderStyle = BorderStyle.None;
        treeFrame.Controls.Add(_tree);
        treeFrame.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = DarkModeTheme.ThemeColor(SystemColors.ControlDark, false) });
        treeFrame.Controls.Add(BuildToolStrip());

        // Same rule: treeFrame is added first so it fills whatever space leftHeader and _runStatus
        // leave.
        leftPanel.Controls.Add(treeFrame);
        leftPanel.Controls.Add(_runStatus);
        leftPanel.Controls.Add(leftHeader);                    // шапка — зверху

        // FixedPanel.Panel1 keeps the connections panel width when the window resizes; only Panel2
        // grows or shrinks.
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            FixedPanel = FixedPanel.Panel1
        };
        _split.Panel1.Controls.Add(leftPanel);

        _rightTabs = new ShellTabControl { Dock = DockStyle.Fill };
        leftHeader.SizeChanged += handlers.OnHeaderLayoutChanged;
        leftHeader.LocationChanged += handlers.OnHeaderSizeChanged;
        // Called once directly because neither header event has fired yet at this point.
        handlers.ApplyLeftHeaderLayout();

        // This method never adds these pages to _rightTabs directly; they are reached through
        // _functions and the Functions menu entries.
        _tabSync = new TabPage(L.T(Ui.jk())) { Padding = new Padding(3) };
        _tabReplicator = new TabPage(L.T(Ui.jL())) { Padding = new Padding(3) };
        _tabReplicator.Controls.Add(_replicatorPanel);
        var tabExport = new TabPage(L.T(Ui.hw())) { Padding = new Padding(3) };
        var tabCode = new TabPage(L.T(Ui.jl())) { Padding = new Padding(3) };
        _tabDataGen = new TabPage(L.T(Ui.jM())) { Padding = new Padding(3) };
        _tabDataView = new TabPage(L.T(Ui.dO())) { Padding = new Padding(3) };
        _tabStructure = new TabPage(L.T(Ui.jm())) { Padding = new Padding(3) };
        _tabDataCompare = new TabPage(L.T(Ui.jN())) { Padding = new Padding(3) };

        _tabSync.Controls.Add(_syncPanel);
        tabExport.Controls.Add(_exportPanel);
        tabCode.Controls.Add(_codeGenPanel);
        _tabDataGen.Controls.Add(_dataGenPanel);
        _tabIntegration = new TabPage(L.T(Ui.jn())) { Padding = new Padding(3) };
        _tabIntegration.Controls.Add(_integrationPanel);
        var tabHealth = new TabPage(L.T(Ui.jO())) { Padding = new Padding(3) };
        tabHealth.Controls.Add(_healthPanel);
        _tabDataView.Controls.Add(_dataViewPanel);
        _tabStructure.Controls.Add(_structurePanel);
        _tabDataCompare.Controls.Add(_dataComparePanel);
        _tabClone = new TabPage(L.T(Ui.jo())) { Padding = new Padding(3) };
        _tabClone.Controls.Add(_clonePanel);

        // The first element of each pair is passed to CapabilityForTab, while menu text comes from
        // page.Text; the order here sets the order of the menu entries.
        _functions.AddRange(new[]
        {
            (Ui.Hp(), _tabSync),
            (Ui.HQ(), _tabReplicator),
            (Ui.jP(), _tabClone),
            (Ui.Hq(), tabExport),
            (Ui.Jk(), _tabDataGen),
            (Ui.ib(), _tabIntegration),
            (Ui.JL(), tabHealth),
            (Ui.jp(), tabCode),
            (Ui.jQ(), _tabDataView),
            (Ui.jq(), _tabStructure),
            (Ui.Jl(), _tabDataCompare)
        });
        foreach (var (title, page) in _functions)
        {
            // Each entry gets its own activator holding its page and the shared handlers.
            var activator = new PageActivator { Handlers = handlers, page = page };
            // A non-null capability routes the entry through AddGatedMenu via ActivatePage; null
            // adds it ungated via OnPageActivated.
            if (CapabilityForTab(title) is { } optionCapability)
                AddGatedMenu(_functionsMenu.DropDownItems, page.Text, activator.ActivatePage, optionCapability);
            else
                _functionsMenu.DropDownItems.Add(page.Text, null, activator.OnPageActivated);
        }
        ((ShellTabControl)_rightTabs).AddCloseHandler(CloseTab);
        // Runs after the close handler and all menu entries exist, and before _rightTabs is placed
        // into Panel2.
        RestoreOpenTabs();
        _split.Panel2.Controls.Add(_rightTabs);
        // Must run before _noTabs is added, so that the field is set.
        BuildNoTabsPanel();
        _split.Panel2.Controls.Add(_noTabs);

        // Hidden at start; SetConnectionsCollapsed shows it when the left panel collapses.
        _collapsedStrip = new Panel { Dock = DockStyle.Left, Width = 24, Visible = false };
        var expand = new Button
        {
            Text = "▶",
            Dock = DockStyle.Top,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            TabStop = false,
            Font = new Font(L.UiFont, 8f)
        };
        expand.FlatAppearance.BorderSize = 0;
        expand.Click += handlers.OnHideConnectionsPanel;
        _tips.SetToolTip(expand, L.T(Ui.jR()));
        _collapsedStrip.Controls.Add(expand);

        // Spring makes the label take all free width, pushing the progress bar, cancel button,
        // link and version to the right.
        _statusLabel.Spring = true;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;

        _updateLink.Click += handlers.OnUpdateLinkClicked;
        _versionLabel.Text = Ui.jr() + GetAppVersion();
        _versionLabel.ForeColor = DarkModeTheme.ThemeColor(Color.Gray, false);
        _status.Items.AddRange(new ToolStripItem[] { _statusLabel, _statusProgress, _statusCancel, _updateLink, _versionLabel });

        // Only these six panels feed _runStatus; the code-generation, data-view, structure and
        // comparison panels report only through StatusChanged below.
        foreach (IRunStatusSource runSource in new IRunStatusSource[]
                 { _syncPanel, _replicatorPanel, _exportPanel, _dataGenPanel, _integrationPanel, _healthPanel })
            _runStatus.Attach(runSource);
        _statusCancel.Click += handlers.OnRunStatusRefresh;
        // Each render of _runStatus re-evaluates whether and how the status-strip progress is
        // shown.
        _runStatus.Rendered += RefreshStatusProgress;

        // Each panel's StatusChanged goes to a different handler method.
        _syncPanel.StatusChanged += handlers.SetStatusText;
        _replicatorPanel.StatusChanged += handlers.SetStatusMessage;
        _replicatorPanel.CompareRequested += handlers.OpenDataCompare;
        _exportPanel.StatusChanged += handlers.SetStatusLabel;
        _codeGenPanel.StatusChanged += handlers.SetStatusCaption;
        _dataGenPanel.StatusChanged += handlers.SetStatusDetail;
        _integrationPanel.StatusChanged += handlers.SetStatusNote;
        _healthPanel.StatusChanged += handlers.SetStatusError;
        _dataViewPanel.StatusChanged += handlers.SetStatusHint;
        _structurePanel.StatusChanged += handlers.SetStatusProgress;
        _dataComparePanel.StatusChanged += handlers.SetStatusSummary;

        // The menu, added last, docks first at the top; then the status strip (StatusStrip docks
        // bottom by default); then the left strip; _split fills the rest.
        Controls.Add(_split);
        Controls.Add(_collapsedStrip);
        Controls.Add(_status);
        Controls.Add(menu);

        // Splitter layout waits for Load, when the form has its real size.
        Load += handlers.RestoreSplitterLayout;
    }

    /// <summary>
    /// Writes the flag to _settings.Current and refreshes progress, because visibility of the
    /// status-strip progress depends on Panel1Collapsed.
    /// </summary>
    private void SetConnectionsCollapsed(bool collapsed)
    {
        _split.Panel1Collapsed = collapsed;
        _collapsedStrip.Visible = collapsed;
        _settings.Current.ConnectionsPanelCollapsed = collapsed;
        RefreshStatusProgress();
    }

    private void RefreshStatusProgress()
    {
        // The property pattern is false while _split is still null, so IsRunning is not read and
        // both controls are hidden.
        var show = _split is { Panel1Collapsed: true } && _runStatus.IsRunning;
        _statusProgress.Visible = _statusCancel.Visible = show;
        if (!show)
            return;
        // A known permille such as 425 is written straight into Value, which throws if it exceeds
        // the bar's Maximum; null means unknown progress and switches to Marquee.
        if (_runStatus.Permille is int permille)
        {
            _statusProgress.Style = ProgressBarStyle.Blocks;
            _statusProgress.Value = permille;
            return;
        }
        _statusProgress.Style = ProgressBarStyle.Marquee;
    }
}
