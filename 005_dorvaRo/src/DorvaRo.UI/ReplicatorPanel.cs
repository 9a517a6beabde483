/*
 * A WinForms panel that replicates tables from a source connection profile to a target profile.
 * Connecting a side lists its tables into that side's combo column, and a pairing step merges them
 * into grid rows of source table and key, target table and key. Empty key cells are then filled in
 * the background under a generation counter. The checked rows feed three operations: sync, status
 * (row differences) and checksum. Each of them validates the grid into a preset, sets _cts, locks
 * the inputs, draws Progress<T> callbacks into row status cells, the log and RunStatusChanged, and
 * then clears _cts. Presets save and restore the whole form, and the last valid run is recalled on
 * the first profile reload.
 */
using System.ComponentModel;
using DorvaRo.Application.Config;
using DorvaRo.Domain;
using System.Text.Json;
using DorvaRo.Application;
using DorvaRo.Application.Presets;
using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using App.Buttons;
using App.ColumnMappingUi;
using UiStrings = global::Resources.UiStrings;

namespace DorvaRo.UI;

public sealed partial class ReplicatorPanel : UserControl, DorvaRo.UI.Controls.IRunStatusSource
{
    readonly IProfileService _profiles;
    readonly ISyncService _sync;
    readonly ICompareService _compare;
    readonly IProviderFactory _factory;
    readonly IAppSettings _settings;
    /// <summary>
    /// Non-null only while SuggestOrderAsync, RunAsync, StatusAsync or ChecksumAsync is running.
    /// IsBusy, Report and CancelRunning depend on this, and each of those methods disposes it and
    /// sets it back to null in its finally block.
    /// </summary>
    CancellationTokenSource? _cts;

    readonly DorvaRo.UI.Controls.ProfileComboBox _cboSource = new();
    readonly DorvaRo.UI.Controls.ProfileComboBox _cboTarget = new();
    readonly Button _btnConnectSource = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel13));
    readonly Button _btnConnectTarget = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel13));
    readonly ComboBox _cboMode = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// The default of 10,000 is replaced in BuildLayout by the settings value when that value lies
    /// within 100..1,000,000. ApplyPreset clamps preset values to the same Minimum and Maximum, so
    /// a preset value of 50 becomes 100.
    /// </summary>
    readonly NumericUpDown _numPageSize = new()
    {
        Dock = DockStyle.Fill,
        Minimum = 100,
        Maximum = 1_000_000,
        Increment = 1000,
        Value = 10_000,
        ThousandsSeparator = true,
    };
    /// <summary>
    /// ApplyPreset clamps to the literal bounds 1 and 4 rather than reading Minimum and Maximum, so
    /// those numbers must change together with these.
    /// </summary>
    readonly NumericUpDown _numParallel = new()
    {
        Dock = DockStyle.Fill,
        Minimum = 1,
        Maximum = 4,
        Value = 1,
    };
    readonly CheckBox _chkTempStaging = new() { Text = L.T(TextKey.ForMtUiReplicatorpanel17), AutoSize = true };
    readonly CheckBox _chkAdvanceIdentity = new() { Text = L.T(TextKey.ForMtUiReplicatorpanel18), AutoSize = true };
    readonly CheckBox _chkKeepIdentity = new() { Text = L.T(TextKey.ForMtUiReplicatorpanel19), AutoSize = true };
    readonly CheckBox _chkSkipRowCount = new() { Text = L.T(TextKey.ForMtUiReplicatorpanel20), AutoSize = true };
    /// <summary>
    /// Selection is by cell, so the row operations (remove, move) work on the distinct owning rows
    /// of the selected cells. Edits start on entering a cell, which lets the handler in BuildLayout
    /// commit checkbox and combo changes at once.
    /// </summary>
    readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.CellSelect,
        EditMode = DataGridViewEditMode.EditOnEnter,
        BackgroundColor = Color.White,
        BorderStyle = BorderStyle.FixedSingle,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
    };
    /// <summary>
    /// The item lists of these two combo columns are rebuilt each time a side connects. Fill adds
    /// any row value that is missing from the list.
    /// </summary>
    readonly DataGridViewComboBoxColumn _colSourceTable = Column(L.T(TextKey.ForMtUiReplicatorpanel37));
    readonly DataGridViewComboBoxColumn _colTargetTable = Column(L.T(TextKey.ForMtUiReplicatorpanel38));
    readonly Button _btnSelectAll = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel39));
    readonly Button _btnSelectNone = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel40));
    readonly Button _btnRemove = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel41));
    readonly Button _btnMoveUp = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel42));
    readonly Button _btnMoveDown = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel43));
    readonly Button _btnSuggestOrder = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel44));
    readonly Label _lblCount = new() { AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(0, 8, 0, 0) };
    readonly TextBox _txtSourceMask = new() { Width = 110, PlaceholderText = UiStrings.aDl() };
    readonly TextBox _txtTargetMask = new() { Width = 110, PlaceholderText = UiStrings.aDM() };
    readonly Button _btnRebuild = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel47));
    readonly TextBox _txtFind = new() { Width = 180 };
    readonly TextBox _txtPattern = new() { Width = 150, PlaceholderText = UiStrings.aDN() };
    readonly Button _btnRun = UiBuilders.CreatePrimaryButton(L.T(TextKey.ForMtUiReplicatorpanel49));
    readonly Button _btnStatus = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel50));
    readonly Button _btnChecksum = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel51));
    /// <summary>
    /// Stays hidden until a checksum run finds at least one table whose checksums differ.
    /// </summary>
    readonly Button _btnCompareDiff = UiBuilders.CreateSecondaryButton(L.T(TextKey.ForMtUiReplicatorpanel52));
    /// <summary>
    /// Written at the end of ChecksumAsync and read by ShowCompareMenu. The two profiles are the
    /// endpoints that the differing tables were checked against.
    /// </summary>
    List<ReplicatorTable> _diffTables = new();
    ConnectionProfile? _diffSource;
    ConnectionProfile? _diffTarget;
    readonly Label _lblStats = new()
    {
        Dock = DockStyle.Bottom,
        Height = 24,
        Padding = new Padding(8, 0, 8, 0),
        TextAlign = ContentAlignment.MiddleLeft,
        Text = L.T(TextKey.ForMtUiReplicatorpanel53),
    };
    readonly RichTextBox _log = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        BackColor = Color.FromArgb(30, 30, 36),
        ForeColor = Color.Gainsboro,
        Font = new Font(UiStrings.BQ(), 9F),
        BorderStyle = BorderStyle.None,
    };
    readonly ErrorProvider _errors = new() { BlinkStyle = ErrorBlinkStyle.NeverBlink };
    readonly EnvironmentWarningLabel _envWarn = new();

    /// <summary>
    /// The array order is the order of the mode combo's items. CurrentMode and ApplyPreset map
    /// between the combo index and SyncMode by position, and index 0 (Upsert) is the fallback for
    /// an unknown or missing mode.
    /// </summary>
    static readonly (SyncMode Mode, string Label)[] Modes =
    {
        (SyncMode.Upsert, L.T(TextKey.ForMtUiReplicatorpanel55)),
        (SyncMode.InsertNew, L.T(TextKey.ForMtUiReplicatorpanel56)),
        (SyncMode.UpdateOnly, L.T(TextKey.ForMtUiReplicatorpanel57)),
        (SyncMode.InsertOnly, L.T(TextKey.ForMtUiReplicatorpanel58)),
        (SyncMode.ForceLoad, L.T(TextKey.ForMtUiReplicatorpanel59)),
    };

    /// <summary>
    /// Status-cell colours. SetStatus treats ResultNeutral as "no colour" for the selected state.
    /// </summary>
    static readonly Color ResultNeutral = Color.Black;
    static readonly Color ResultOk = Color.FromArgb(0, 120, 70);
    static readonly Color ResultWarn = Color.FromArgb(175, 95, 0);
    static readonly Color ResultError = Color.FromArgb(175, 35, 35);

    /// <summary>
    /// These indexes follow the order in which BuildLayout adds the columns. Changing DisplayIndex
    /// only moves the target columns on screen, so the constants stay valid.
    /// </summary>
    const int ColSel = 0;
    const int ColSrcTable = 1;
    const int ColSrcKey = 2;
    const int ColDstTable = 3;
    const int ColDstKey = 4;
    const int ColStatus = 5;

    /// <summary>
    /// One key serves several purposes: the last-run entry in settings, the log splitter, the
    /// schedule copy items, and the default preset file name when no source is selected.
    /// </summary>
    const string LastRunKey = "replicator";

    /// <summary>
    /// Požadavek na vizuální porovnání; argumenty mají pořadí zdroj, cíl, tabulka.
    /// </summary>
    public event Action<ConnectionProfile, ConnectionProfile, ReplicatorTable>? CompareRequested;

    /// <summary>
    /// Carries short progress text during an operation and a reset text when it ends or a
    /// connection finishes loading.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Raised through Report, so no status is sent outside an operation except the final one.
    /// </summary>
    public event Action<DorvaRo.UI.Controls.RunStatus>? RunStatusChanged;

    public string RunTitle => L.T(TextKey.ForMtUiReplicatorpanel60);

    /// <summary>
    /// True exactly while _cts exists, meaning a long operation started here has not yet reached
    /// its finally block.
    /// </summary>
    public bool IsBusy => _cts is not null;

    /// <summary>
    /// Stopwatch timestamp of the last Info progress line written to the log. RunAsync uses it to
    /// log such lines at most once every two seconds.
    /// </summary>
    long _lastProgressLogTicks;

    /// <summary>
    /// Set while rows are filled or moved by code, so that OnCellValueChangedAsync does not clear
    /// keys or start key loading for those changes.
    /// </summary>
    bool _filling;

    public void CancelRunning()
    {
        // The field is copied to a local before it is checked. A second call after cancellation
        // returns without logging again.
        var cts = _cts;
        if (cts is null || cts.IsCancellationRequested) return;
        cts.Cancel();
        Log(L.T(TextKey.ForMtUiReplicatorpanel61), Color.Orange);
    }

    void Report(DorvaRo.UI.Controls.RunStatus status)
    {
        // Progress that arrives after _cts has been cleared is dropped, while a status marked
        // Finished is still passed on.
        if (_cts is not null || status.Finished) RunStatusChanged?.Invoke(status);
    }

    /// <summary>
    /// FillKeyColumnsAsync increments this at its start. An older pass stops as soon as it sees a
    /// newer value, so two passes never write keys at the same time.
    /// </summary>
    int _keyLoadGeneration;
    /// <summary>
    /// The profile each side was last loaded from, or null when that side is not connected since
    /// its selection changed. The table lists keep their old contents after a reset, so code checks
    /// these fields before it uses a list.
    /// </summary>
    ConnectionProfile? _sourceLoaded;
    ConnectionProfile? _targetLoaded;
    List<string> _sourceTables = new();
    List<string> _targetTables = new();

    /// <summary>
    /// Builds a combo column whose first item is an empty string. A row without a table therefore
    /// holds a valid value, and LoadEndpointAsync adds that empty item back after it clears the
    /// list.
    /// </summary>
    static DataGridViewComboBoxColumn Column(string header)
    {
        var col = new DataGridViewComboBoxColumn
        {
            HeaderText = header,
            FillWeight = 26,
            FlatStyle = FlatStyle.Flat,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing,
            DisplayStyleForCurrentCellOnly = true,
        };
        _ = col.Items.Add(string.Empty);
        return col;
    }

    public ReplicatorPanel(IProfileService profiles, ISyncService sync, ICompareService compare,
                           IProviderFactory factory, IAppSettings settings)
    {
        _profiles = profiles;
        _sync = sync;
        _compare = compare;
        _factory = factory;
        _settings = settings;
        // All controls are built and wired here. No profiles are loaded until ReloadProfilesAsync
        // is called.
        BuildLayout();
    }

    void BuildLayout()
    {
        // Manual connects pass addRows = true, so the loaded tables are merged into the rows.
        // Preset loads pass false.
        _btnConnectSource.Click += async (_, _) => await LoadEndpointAsync(true, true);
        _btnConnectTarget.Click += async (_, _) => await LoadEndpointAsync(false, true);

        foreach (var (_, label) in Modes) _cboMode.Items.Add(label);
        _cboMode.SelectedIndex = 0;

        // Velikost bloku z Nastavení; hodnota z presetu ji přepíše.
        var defaultPage = _settings.Current.DefaultPageSize;
        // The value is applied only when it lies inside the control's bounds, because
        // NumericUpDown.Value throws for out-of-range values. A value outside keeps 10,000.
        if (defaultPage >= _numPageSize.Minimum && defaultPage <= _numPageSize.Maximum)
            _numPageSize.Value = defaultPage;

        // Checkbox column, index ColSel. Its value is true, false or null, and only true counts as
        // checked.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = string.Empty,
            FillWeight = 6,
            MinimumWidth = 32,
        });
        _grid.Columns.Add(_colSourceTable);
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = L.T(TextKey.ForMtUiReplicatorpanel63),
            FillWeight = 14,
        });
        _grid.Columns.Add(_colTargetTable);
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = L.T(TextKey.ForMtUiReplicatorpanel66),
            FillWeight = 14,
        });
        // Status column, index ColStatus. It is written only through SetStatus.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = L.T(TextKey.ForMtUiReplicatorpanel69),
            ReadOnly = true,
            FillWeight = 26,
        });
        // Cíl zobrazíme před zdrojem; indexy sloupců zůstávají.
        var tabDst = _grid.Columns[ColDstTable]; var keyDst = _grid.Columns[ColDstKey];
        tabDst!.DisplayIndex = 1; keyDst!.DisplayIndex = 2;

        // Committing at once raises CellValueChanged as soon as a checkbox is ticked or a combo
        // item is picked, instead of when the cell is left. UpdateCount and key loading depend on
        // that.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += async (_, e) => await OnCellValueChangedAsync(e.RowIndex, e.ColumnIndex);
        // DataError is swallowed. For example, a combo value that is not in the column's item list
        // produces no exception dialog.
        _grid.DataError += (_, e) => e.ThrowException = false;
        UiBuilders.KeepGridEdits(_grid);
        // Also covers rows removed by RemoveSelectedRows and Rows.Clear, so the count label stays
        // current.
        _grid.RowsRemoved += (_, _) => UpdateCount();

        _btnSelectAll.Click += (_, _) => SetVisibleSelected(true);
        _btnSelectNone.Click += (_, _) => SetVisibleSelected(false);
        _btnRemove.Click += (_, _) => RemoveSelectedRows();
        _btnMoveUp.Click += (_, _) => MoveSelectedRows(-1);
        _btnMoveDown.Click += (_, _) => MoveSelectedRows(1);
        _btnSuggestOrder.Click += async (_, _) => await SuggestOrderAsync();
        new ToolTip().SetToolTip(_btnSuggestOrder, L.T(TextKey.ForMtUiReplicatorpanel70));
        _btnRebuild.Click += async (_, _) => await RebuildAsync();
        _txtFind.TextChanged += (_, _) => FilterRules();
        var tips = new ToolTip { AutoPopDelay = 20_000 };
        tips.SetToolTip(_btnRebuild, L.T(TextKey.ForMtUiReplicatorpanel71));
        tips.SetToolTip(_txtSourceMask, L.T(TextKey.ForMtUiReplicatorpanel72));
        tips.SetToolTip(_txtTargetMask, L.T(TextKey.ForMtUiReplicatorpanel72));
        tips.SetToolTip(_txtFind, L.T(TextKey.ForMtUiReplicatorpanel73));
        tips.SetToolTip(_txtPattern, L.T(TextKey.ForMtUiReplicatorpanel74));
        _txtPattern.KeyDown += (_, e) =>
        {
            // Enter applies the pattern and suppresses the key press, so the key is not passed on
            // to the text box.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ApplyPattern(); }
        };
        // Leaving the box also applies the pattern, so typing a pattern and clicking elsewhere has
        // the same effect as pressing Enter.
        _txtPattern.Leave += (_, _) => ApplyPattern();

        _btnRun.Click += async (_, _) => await RunAsync();
        _btnStatus.Click += async (_, _) => await StatusAsync();
        _btnChecksum.Click += async (_, _) => await ChecksumAsync();
        tips.SetToolTip(_btnChecksum, L.T(TextKey.ForMtUiReplicatorpanel75));

        // The selection-change handlers are attached first. Both connect buttons then start in the
        // not-connected state.
        ConfigureConnectionLayout();
        SetConnected(_btnConnectSource, false);
        SetConnected(_btnConnectTarget, false);

        var endpointBar = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(4),
        };
        endpointBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        endpointBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        var sourceBox = UiBuilders.CreateGroupBox(L.T(TextKey.ForMtUiReplicatorpanel86), new Control[]
        {
            UiBuilders.CreateLabeledRow(L.T(TextKey.ForMtUiReplicatorpanel76), _cboSource, _btnConnectSource),
        });
        sourceBox.Dock = DockStyle.Fill;
        endpointBar.Controls.Add(sourceBox, 0, 0);

        var targetBox = UiBuilders.CreateGroupBox(L.T(TextKey.ForMtUiReplicatorpanel87), new Control[]
        {
            UiBuilders.CreateLabeledRow(L.T(TextKey.ForMtUiReplicatorpanel76), _cboTarget, _btnConnectTarget),
        });
        targetBox.Dock = DockStyle.Fill;
        endpointBar.Controls.Add(targetBox, 1, 0);

        var setupBox = UiBuilders.CreateGroupBox(L.T(TextKey.ForMtUiReplicatorpanel88), new Control[]
        {
            UiBuilders.CreateColumnsLayout(new[] { 45, 55 }, new[]
            {
                new Control[]
                {
                    UiBuilders.CreateLabeledRow(L.T(TextKey.ForMtUiReplicatorpanel77), _cboMode, null),
                    UiBuilders.CreateLabeledRow(L.T(TextKey.ForMtUiReplicatorpanel78), _numPageSize, null),
                    UiBuilders.CreateLabeledRow(L.T(TextKey.ForMtUiReplicatorpanel79), _numParallel, null),
                },
                new Control[]
                {
                    UiBuilders.CreateHostPanel(_chkTempStaging, 24),
                    UiBuilders.CreateHostPanel(_chkAdvanceIdentity, 24),
                    UiBuilders.CreateHostPanel(_chkKeepIdentity, 24),
                    UiBuilders.CreateHostPanel(_chkSkipRowCount, 24),
                },
            }),
        });

        var rulesButtons = UiBuilders.CreateFlowPanel(DockStyle.Top);
        rulesButtons.Controls.Add(_btnSelectAll);
        rulesButtons.Controls.Add(_btnSelectNone);
        rulesButtons.Controls.Add(new Label { Text = L.T(TextKey.ForMtUiReplicatorpanel80), AutoSize = true, Padding = new Padding(8, 8, 0, 0) });
        rulesButtons.Controls.Add(_txtPattern);
        rulesButtons.Controls.Add(_btnRemove);
        rulesButtons.Controls.Add(_btnMoveUp);
        rulesButtons.Controls.Add(_btnMoveDown);
        rulesButtons.Controls.Add(_btnSuggestOrder);
        rulesButtons.Controls.Add(_lblCount);

        var ruleBar = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 46,
            Padding = new Padding(8, 6, 8, 6),
            ColumnCount = 8,
            RowCount = 1,
        };
        ruleBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // Each call adds an AutoSize column and places the control in the next free cell. Seven
        // calls plus the final percent column account for ColumnCount = 8.
        void AddRuleSetting(Control control, int left = 3)
        {
            control.Anchor = AnchorStyles.Left;
            control.Margin = new Padding(left, 0, 3, 0);
            ruleBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ruleBar.Controls.Add(control, ruleBar.Controls.Count, 0);
        }

        AddRuleSetting(new Label { Text = L.T(TextKey.ForMtUiReplicatorpanel81), AutoSize = true });
        AddRuleSetting(_txtSourceMask);
        AddRuleSetting(new Label { Text = L.T(TextKey.ForMtUiReplicatorpanel82), AutoSize = true }, 8);
        AddRuleSetting(_txtTargetMask);
        AddRuleSetting(_btnRebuild, 8);
        AddRuleSetting(new Label { Text = L.T(TextKey.ForMtUiReplicatorpanel83), AutoSize = true }, 24);
        AddRuleSetting(_txtFind);
        // The last column takes the remaining width, so the seven settings stay packed to the
        // left.
        ruleBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var rulesBox = new GroupBox
        {
            Text = L.T(TextKey.ForMtUiReplicatorpanel84),
            Dock = DockStyle.Fill,
            Padding = new Padding(8),
        };
        // The grid, docked Fill, is added before the two top bars. WinForms docks controls in
        // reverse order of addition, so the bars take their height first and the grid fills the
        // rest.
        rulesBox.Controls.Add(_grid);
        rulesBox.Controls.Add(rulesButtons);
        rulesBox.Controls.Add(ruleBar);

        var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 0, 4, 0), MinimumSize = new Size(0, 240) };
        middle.Controls.Add(rulesBox);

        var runButtons = UiBuilders.CreateFlowPanel(DockStyle.Bottom);
        runButtons.Controls.Add(_btnRun);
        runButtons.Controls.Add(_btnStatus);
        runButtons.Controls.Add(_btnChecksum);
        runButtons.Controls.Add(_btnCompareDiff);
        // Shown only by ChecksumAsync, when some tables differ.
        _btnCompareDiff.Visible = false;
        _btnCompareDiff.Click += (_, _) => ShowCompareMenu();

        var bottom = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 8) };
        bottom.Controls.Add(_log);
        bottom.Controls.Add(ExportHelper.BuildToolStrip(_log, UiStrings.aDw(), BuildInfoLines));

        var presetBar = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(16, 16),
        };
        var btnOpen = new ToolStripButton(L.T(UiStrings.BT()), IconFactory.FolderIcon())
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = L.T(UiStrings.Bt()),
        };
        var btnSave = new ToolStripButton(L.T(UiStrings.BU()), IconFactory.DiskIcon())
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = L.T(UiStrings.Bu()),
        };
        var btnReset = new ToolStripButton(L.T(UiStrings.Bs()), IconFactory.NewFileIcon())
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
        };
        btnReset.Click += (_, _) => ResetForm();
        btnOpen.Click += async (_, _) => await OpenPresetAsync();
        btnSave.Click += (_, _) => SavePreset();
        presetBar.Items.Add(btnReset);
        presetBar.Items.Add(new ToolStripSeparator());
        presetBar.Items.Add(btnOpen);
        presetBar.Items.Add(new ToolStripSeparator());
        presetBar.Items.Add(btnSave);
        presetBar.Items.AddRange(ScheduleHelper.CreateCopyMenuItems(this, () => _presetFile!, UiStrings.Su(), LastRunKey,
            () => Log(L.T(UiStrings.bi()), Color.LightSkyBlue)));

        var content = new Panel { Dock = DockStyle.Fill };
        // Same docking order as in the rules box: the Fill panel is added first and gets the space
        // left by the Top and Bottom controls added after it.
        content.Controls.Add(middle);
        content.Controls.Add(new MaxWidthPanel(setupBox, 1600));
        content.Controls.Add(new MaxWidthPanel(endpointBar, 1600));
        content.Controls.Add(_lblStats);
        content.Controls.Add(runButtons);
        Controls.Add(LogSplitter.CreateLogSplitter(content, bottom, _settings, LastRunKey, true, false));
        Controls.Add(presetBar);
        Controls.Add(_envWarn);
        UpdateCount();
        Log(L.T(TextKey.ForMtUiReplicatorpanel89), Color.LightSkyBlue);
    }

    IEnumerable<string> BuildInfoLines()
    {
        // The info lines for the log export: both profiles, the current mode text and the preset
        // file.
        var lines = new List<string>();
        lines.AddRange(ExportHelper.ProfileLines(L.T(UiStrings.iX()), _cboSource.SelectedProfile!));
        lines.AddRange(ExportHelper.ProfileLines(L.T(UiStrings.ix()), _cboTarget.SelectedProfile!));
        lines.Add(L.T(UiStrings.SR()) + UiStrings.hj() + _cboMode.Text);
        lines.AddRange(ExportHelper.FileLines(_presetFile!));
        return lines.AsReadOnly();
    }

    public void SetSource(ConnectionProfile profile) => _cboSource.SelectById(profile.Id);

    public void SetTarget(ConnectionProfile profile) => _cboTarget.SelectById(profile.Id);

    public async Task ReloadProfilesAsync()
    {
        // The source combo lists every supported profile. The target combo lists only profiles
        // whose type can be a sync target.
        var all = await _profiles.GetAllAsync();
        var supportedAll = all.Where(p => DatabaseTypeInfo.IsSupported(p.Type)).ToList();
        var envs = _settings.Current.EffectiveEnvironments;
        _cboSource.SetProfiles(supportedAll, envs);
        _cboTarget.SetProfiles(all.Where(p => DatabaseTypeInfo.IsSyncTarget(p.Type)).Select(p => p.Clone()), envs);

        // The last run is recalled only on the first reload of this panel. Later reloads refresh
        // the profile lists but leave the form unchanged.
        if (_lastRunRecalled) return;
        _lastRunRecalled = true;
        var recalled = LastRunMemory.Recall<ReplicatorPreset>(_settings, LastRunKey);
        // A recalled preset is applied without connecting either side, so the table combos list
        // only the names stored in the rows.
        if (recalled is not null) ApplyPreset(recalled);
    }

    async Task OpenPresetAsync()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = L.T(TextKey.ForMt113156),
            InitialDirectory = PresetDir(),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await OpenPresetFileAsync(dlg.FileName);
    }

    /// <summary>
    /// Opens a preset. Load errors are written to the log and the form is left unchanged. After
    /// applying the preset, each selected side is connected with addRows = false, so the rows stay
    /// exactly as saved and only the table lists and missing keys are filled.
    /// </summary>
    public async Task OpenPresetFileAsync(string file)
    {
        ReplicatorPreset preset;
        try { preset = ReplicatorPreset.Load(file); }
        catch (Exception ex) { Log(ex.Message, Color.OrangeRed); return; }

        ApplyPreset(preset);
        _presetFile = file;
        Log(L.T(TextKey.ForMtUiReplicatorpanel90, Path.GetFileName(file)), Color.LightSkyBlue);

        // The sides connect one after the other, and each success starts FillKeyColumnsAsync. The
        // target's pass increments the generation, so it ends the source's pass and fills the keys
        // for both sides.
        if (_cboSource.SelectedProfile is not null) await LoadEndpointAsync(true, false);
        if (_cboTarget.SelectedProfile is not null) await LoadEndpointAsync(false, false);
    }

    // ---------------------------------------------------------------- sloupec zdroj / cíl

    void RefreshEnvWarning()
    {
        // Receives the environments of both selected profiles, or null for a side with no
        // selection.
        _envWarn.Refresh(_cboSource.SelectedProfile?.Environment, _cboTarget.SelectedProfile?.Environment);
    }

    void ConfigureConnectionLayout()
    {
        // Changing either profile clears its error and its loaded state and marks its button as
        // disconnected. The next rebuild, merge or key fill then treats that side as unloaded
        // until it is connected again.
        _cboSource.SelectedIndexChanged += (_, _) =>
        {
            _errors.SetError(_cboSource, string.Empty);
            _sourceLoaded = null;
            SetConnected(_btnConnectSource, false);
            RefreshEnvWarning();
        };
        _cboTarget.SelectedIndexChanged += (_, _) =>
        {
            _errors.SetError(_cboTarget, string.Empty);
            _targetLoaded = null;
            SetConnected(_btnConnectTarget, false);
            RefreshEnvWarning();
        };
    }

    static void SetConnected(Button button, bool connected)
    {
        // Both the prefix and the colour show the state: green when connected, red when not.
        button.Text = (connected ? UiStrings.Xp() : UiStrings.XP())
                    + L.T(TextKey.ForMtUiReplicatorpanel13);
        button.ForeColor = connected ? Color.FromArgb(0, 120, 70) : Color.FromArgb(175, 35, 35);
    }

    // ---------------------------------------------------------------- načítání profilu

    async Task LoadEndpointAsync(bool source, bool addRows, bool fillKeys = true)
    {
        // Loads one side's tables into its combo column. On success it can merge the tables into
        // the rows and fill missing keys. Without a selected profile it only shows an error.
        var combo = source ? _cboSource : _cboTarget;
        var button = source ? _btnConnectSource : _btnConnectTarget;
        if (combo.SelectedProfile is not { } p)
        {
            var message = source ? L.T(TextKey.ForMtUiReplicatorpanel92) : L.T(TextKey.ForMtUiReplicatorpanel0);
            _errors.SetError(combo, message);
            UiBuilders.ShowError(this, message);
            return;
        }

        var ok = false;
        try
        {
            UseWaitCursor = true;
            StatusChanged?.Invoke(L.T(TextKey.ForMtUiReplicatorpanel93, p.Name));
            var tabs = await _factory.GetProvider(p.Type).GetTablesAsync(p);
            // A schema prefix is added unless the schema is empty or equals the UiStrings.adB()
            // value, compared case-insensitively. In that case only the table name is kept.
            var names = tabs.Select(t => t.SchemaName is { Length: > 0 } schema
                    && !schema.Equals(UiStrings.adB(), StringComparison.OrdinalIgnoreCase)
                ? schema + UiStrings.CA() + t.TableName
                : t.TableName).ToList();

            var col = source ? _colSourceTable : _colTargetTable;
            // The rows are read before the column's items are cleared. Fill then adds back any row
            // value that is missing from the new list, so a table name absent from the database
            // stays visible in its cell.
            var kept = Endpoints();
            col.Items.Clear(); col.Items.Add(string.Empty);
            foreach (var n in names) col.Items.Add(n);
            // A side that is not loaded is passed to Merge as null instead of its list. Its list
            // may still hold tables from a previously selected profile.
            if (source) (_sourceLoaded, _sourceTables) = (p, names);
            else (_targetLoaded, _targetTables) = (p, names);

            // Načtení Zdroje se z presetu volá s addRows=false, s příznakem false
            // rozpárování přeskočí, aby přidělené Sloupce Cíle přežily.
            Fill(addRows ? ReplicatorPairing.Merge(
                kept,
                _sourceLoaded is null ? null : _sourceTables,
                _targetLoaded is null ? null : _targetTables,
                EndpointMask(_txtSourceMask), EndpointMask(_txtTargetMask)) : kept);
            ok = true;
            // Both outcomes are recorded for the profile id, so other views that use
            // StatusIndicator show the result of this connection attempt.
            StatusIndicator.SetStatus(p.Id, true);

            Log(L.T(TextKey.ForMtUiReplicatorpanel94, names.Count, p.Name), Color.LightGreen);
            // When the source is connected first with merging on, a hint follows, because the
            // target side is still empty.
            if (addRows && source && _targetLoaded is null)
                Log(L.T(TextKey.ForMtUiReplicatorpanel95), Color.LightSkyBlue);
        }
        catch (Exception ex)
        {
            StatusIndicator.SetStatus(p.Id, false);
            Log(L.T(TextKey.ForMtUiReplicatorpanel96, ex.Message), Color.OrangeRed);
        }
        finally
        {
            // Runs on success and on failure alike: the wait cursor is reset, StatusChanged sends
            // the reset text, and the button shows whether the load worked.
            UseWaitCursor = false;
            StatusChanged?.Invoke(L.T(TextKey.ForMtUiReplicatorpanel53));
            SetConnected(button, ok);
        }

        // Keys are loaded only after a successful load and outside the try block, so a key error
        // is never logged as a failed connection.
        if (ok && fillKeys) await FillKeyColumnsAsync();
    }

    static string? EndpointMask(TextBox box)
    {
        // Trims the text and returns null when nothing is left. The masks and the pattern are all
        // read this way, so blank input counts as "no mask".
        var s = box.Text.Trim();
        return s.Length > 0 ? s : null;
    }

    void Fill(IEnumerable<ReplicatorTable> tables)
    {
        // The flag stops clearing a row from also clearing its keys and refilling them for each
        // value written.
        _filling = true;
        try
        {
            _grid.Rows.Clear();
            foreach (var t in tables)
            {
                // Adding each row's names to the combo items lets values from a preset appear even
                // when the current database does not list them.
                AddToColumn(_colSourceTable, t.Table);
                AddToColumn(_colTargetTable, t.TargetTable);
                _ = _grid.Rows.Add(t.Selected, t.Table ?? string.Empty, t.Key ?? string.Empty,
                    t.TargetTable ?? string.Empty, t.TargetKey ?? string.Empty, string.Empty);
            }
        }
        finally { _filling = false; }
        // The Find filter and the count label are applied again, because the old rows and their
        // visibility are gone.
        FilterRules();
        UpdateCount();
    }

    async Task RebuildAsync()
    {
        // Rebuild needs both profiles selected. With existing rows it asks for confirmation,
        // because the grid is replaced.
        if (_cboSource.SelectedProfile is null || _cboTarget.SelectedProfile is null)
        {
            UiBuilders.ShowError(this, L.T(UiStrings.agB()));
            return;
        }
        if (_grid.Rows.Count > 0
            && MessageBox.Show(FindForm(), L.T(UiStrings.agb()), L.T(UiStrings.Bb()),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;

        _sourceLoaded = null;
        _targetLoaded = null;
        // Both sides are reloaded without merging and without filling keys. If either load fails,
        // its loaded field stays null and the rebuild stops.
        await LoadEndpointAsync(true, false, false);
        await LoadEndpointAsync(false, false, false);
        if (_sourceLoaded is null || _targetLoaded is null) return;

        var rebuilt = ReplicatorPairing.Rebuild(Endpoints(), _sourceTables, _targetTables,
            EndpointMask(_txtSourceMask), EndpointMask(_txtTargetMask));
        Fill(rebuilt);
        // The log shows three counts: rows with both tables, rows with a source table but no
        // target, and rows with no source table.
        Log(L.T(UiStrings.agC(),
            rebuilt.Count(t => t.Table.Length > 0 && !string.IsNullOrEmpty(t.TargetTable)),
            rebuilt.Count(t => string.IsNullOrEmpty(t.TargetTable)),
            rebuilt.Count(t => t.Table.Length == 0)), Color.LightGreen);
        await FillKeyColumnsAsync();
    }

    async Task SuggestOrderAsync()
    {
        // Needs at least two rows, since one row cannot be reordered.
        var supportedTables = Endpoints();
        if (supportedTables.Count < 2) return;
        var source = _sourceLoaded ?? _cboSource.SelectedProfile;
        // Foreign keys are read from the target when it is loaded and from the source otherwise.
        // Row counts always come from the source.
        var fkSide = _targetLoaded ?? source;
        if (source is null) { UiBuilders.ShowError(this, L.T(TextKey.ForMtUiReplicatorpanel92)); return; }

        _cts = new CancellationTokenSource();
        SetBusy(true);
        Log(L.T(TextKey.ForMtUiReplicatorpanel97, supportedTables.Count), Color.LightSkyBlue);
        Report(new DorvaRo.UI.Controls.RunStatus { Detail = L.T(TextKey.ForMtUiReplicatorpanel97, supportedTables.Count), Total = supportedTables.Count, Processed = 0 });
        var cancelled = false;
        var parents = new Dictionary<ReplicatorTable, List<string>>();
        var counts = new Dictionary<ReplicatorTable, long>();
        try
        {
            var token = _cts.Token;
            for (var i = 0; i < supportedTables.Count; i++)
            {
                var table = supportedTables[i];
                token.ThrowIfCancellationRequested();
                Report(new DorvaRo.UI.Controls.RunStatus { Detail = $"[{i + 1}{UiStrings.HO()}{supportedTables.Count}] {table.Table}", Total = supportedTables.Count, Processed = i });
                // When reading from the target, each row's target name is used, because the
                // foreign keys are the target's.
                var fkTable = ReferenceEquals(fkSide, _targetLoaded) && _targetLoaded is not null
                    ? ReplicatorRun.TargetName(table) : table.Table;
                try
                {
                    if (!string.IsNullOrWhiteSpace(fkTable))
                        parents[table] = (await Task.Run(() => _factory.GetProvider(fkSide!.Type)
                            .GetForeignKeyReferencesAsync(fkSide, fkTable, token), token))
                            .Select(f => f.RefTable).ToList();
                    if (!string.IsNullOrWhiteSpace(table.Table))
                        counts[table] = await Task.Run(() => _factory.GetProvider(source.Type)
                            .CountAsync(source, DataOrigin.Table(table.Table), null, token), token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log(L.T(TextKey.ForMtUiReplicatorpanel98, table.Table, ex.Message), Color.Orange);
                }
            }
            var suggested = ReplicatorPairing.SuggestOrder(supportedTables,
                table => parents.TryGetValue(table, out var refs) ? refs : new List<string>(),
                table => counts.TryGetValue(table, out var rc) ? rc : long.MaxValue);
            Fill(suggested);
            // Logs the new order as a numbered list with each table's row count, or a placeholder
            // when the count is missing.
            for (var i = 0; i < suggested.Count; i++)
                Log(L.T(TextKey.ForMtUiReplicatorpanel33, i + 1, suggested[i].Table, counts.TryGetValue(suggested[i], out var rc) ? rc.ToString(UiStrings.DB()) : UiStrings.tk()), Color.Gainsboro);
            Log(L.T(TextKey.ForMtUiReplicatorpanel99), Color.LightGreen);
        }
        catch (OperationCanceledException) { cancelled = true; }
        finally
        {
            // On cancel, Processed is left null instead of claiming that all tables were done. The
            // reordered rows are not applied in that case.
            Report(new DorvaRo.UI.Controls.RunStatus { Processed = cancelled ? null : supportedTables.Count, Total = supportedTables.Count, Finished = true, Cancelled = cancelled });
            SetBusy(false);
            _cts.Dispose();
            _cts = null;
        }
    }

    // ---------------------------------------------------------------- pravidla (grid)

    void FilterRules()
    {
        // Shows the rows whose source or target table contains the Find text as a case-insensitive
        // substring. For example, "ord" matches "dbo.Orders". Empty text shows all rows.
        var text = _txtFind.Text.Trim();
        _grid.CurrentCell = null;
        foreach (DataGridViewRow row in _grid.Rows)
            row.Visible = text.Length == 0 || new[] { ColSrcTable, ColDstTable }
                .Any(col => (row.Cells[col].Value as string)
                    ?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);
    }

    static void AddToColumn(DataGridViewComboBoxColumn col, string? value)
    {
        // Blank values are never added, and each name appears at most once in a column's list.
        if (!string.IsNullOrEmpty(value) && !col.Items.Contains(value)) col.Items.Add(value);
    }

    async Task OnCellValueChangedAsync(int row, int col)
    {
        // Row index -1 (header) and changes made by code during Fill or a move are ignored.
        if (_filling || row < 0) return;
        if (col == ColSel)
        {
            UpdateCount();
            return;
        }
        // A new table makes the old key meaningless. Only that side's key is cleared, and the key
        // pass below fills it with the new table's primary key or first column.
        if (col == ColSrcTable)
            _grid.Rows[row].Cells[ColSrcKey].Value = string.Empty;
        else if (col == ColDstTable)
            _grid.Rows[row].Cells[ColDstKey].Value = string.Empty;
        else
            return;
        await FillKeyColumnsAsync();
    }

    void SetVisibleSelected(bool value)
    {
        // The pending edit is ended first, so it does not overwrite the new values afterwards.
        _grid.EndEdit();
        foreach (DataGridViewRow row in _grid.Rows)
            if (row.Visible) row.Cells[ColSel].Value = value;
        UpdateCount();
    }

    void ApplyPattern()
    {
        // Empty input does nothing. Otherwise every row, hidden or not, is checked when its source
        // table matches the pattern and unchecked when it does not.
        var pattern = EndpointMask(_txtPattern);
        if (pattern is null) return;
        _grid.EndEdit();
        foreach (DataGridViewRow row in _grid.Rows)
            row.Cells[ColSel].Value = ReplicatorPairing.MatchesPattern(row.Cells[ColSrcTable].Value as string, pattern);
        UpdateCount();
    }

    void RemoveSelectedRows()
    {
        _grid.EndEdit();
        // A row with several selected cells is removed once. The RowsRemoved handler also updates
        // the count.
        foreach (var row in _grid.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow).OfType<DataGridViewRow>().Distinct().ToList())
            _grid.Rows.Remove(row);
        UpdateCount();
    }

    /// <summary>Posune vybrané řádky o krok (−1 nahoru, +1 dolů); vybrané buňky si ponechá.</summary>
    void MoveSelectedRows(int step)
    {
        // Moves rows one step up or down. The move is refused entirely when any row would leave
        // the grid, so the selected rows keep their relative order.
        _grid.EndEdit();
        var rows = _grid.SelectedCells.Cast<DataGridViewCell>()
            .Select(c => c.OwningRow).OfType<DataGridViewRow>().Distinct()
            .OrderBy(r => -step * r.Index).ToList();
        if (rows.Count == 0) return;
        var col = Math.Max(0, _grid.CurrentCell?.ColumnIndex ?? 0);
        if (rows.Any(r => r.Index + step < 0 || r.Index + step >= _grid.Rows.Count)) return;
        // Remove and insert trigger value events, and the flag keeps them from clearing keys.
        _filling = true;
        try
        {
            foreach (var row in rows)
            {
                int to = row.Index + step;
                _grid.Rows.Remove(row);
                _grid.Rows.Insert(to, row);
            }
        }
        finally { _filling = false; }
        // The moved rows are selected again in the column that held the current cell, and the
        // current cell moves to the first moved row.
        _grid.ClearSelection();
        foreach (var row in rows) row.Cells[col].Selected = true;
        _grid.CurrentCell = rows[0].Cells[col];
    }

    async Task FillKeyColumnsAsync()
    {
        // Fills empty key cells for both sides, one row and side at a time, by querying the
        // table's columns in the background.
        var gen = ++_keyLoadGeneration;
        foreach (var row in _grid.Rows.Cast<DataGridViewRow>().ToList())
        {
            var probeSides = new (ConnectionProfile? profile, int tableCol, int keyCol)[]
            {
                (_sourceLoaded, ColSrcTable, ColSrcKey),
                (_targetLoaded, ColDstTable, ColDstKey),
            };
            foreach (var (profile, tableCol, keyCol) in probeSides)
            {
                if (gen != _keyLoadGeneration || IsDisposed) return;  // mezitím jiné načtení obnovilo sloupce klíče
                // A side that is not loaded is skipped. Index -1 means the row was removed in the
                // meantime.
                if (profile is null || row.Index < 0) continue;
                var table = row.Cells[tableCol].Value as string;
                // Only rows with a table and no key are queried, so keys typed by the user or
                // stored in a preset are kept.
                if (string.IsNullOrWhiteSpace(table)
                    || !string.IsNullOrWhiteSpace(row.Cells[keyCol].Value as string)) continue;
                try
                {
                    var cols = await Task.Run(() =>
                        _factory.GetProvider(profile.Type)
                            .GetColumnsAsync(profile, DataOrigin.Table(table)));
                    // The checks are repeated after the await, because the grid may have been
                    // reloaded, closed or edited while the query ran.
                    if (gen != _keyLoadGeneration || IsDisposed || row.Index < 0) return;
                    // The first primary-key column is taken. A table without one gets its first
                    // column, and an empty column list leaves an empty key.
                    if (string.IsNullOrWhiteSpace(row.Cells[keyCol].Value as string))
                        row.Cells[keyCol].Value = cols.FirstOrDefault(c => c.IsPrimaryKey)?.ColumnName
                                               ?? (cols.Count > 0 ? cols[0].ColumnName : string.Empty);
                }
                catch (Exception ex) { SetStatus(row, UiStrings.ls() + ex.Message, ResultError); }
            }
        }
    }

    IEnumerable<DataGridViewRow> CheckedRows() =>
        _grid.Rows.Cast<DataGridViewRow>().Where(row => row.Cells[ColSel].Value is true);

    void UpdateCount()
    {
        var sel = CheckedRows().Count();
        // Shows the checked rows against all rows, including rows hidden by the filter.
        _lblCount.Text = L.T(TextKey.ForMtUiReplicatorpanel100, sel, _grid.Rows.Count);
    }

    static string? CellText(DataGridViewRow row, int col)
    {
        var s = (row.Cells[col].Value as string)?.Trim();
        // Trimmed text, or null when the cell is empty, blank or not a string.
        return s is { Length: > 0 } ? s : null;
    }

    List<ReplicatorTable> Endpoints()
    {
        // Ends any edit so the value being typed is included, then turns every row, checked or
        // not, into a ReplicatorTable in grid order. A missing source table becomes an empty
        // string, while the other blanks become null.
        _grid.EndEdit();
        return _grid.Rows.Cast<DataGridViewRow>()
            .Select(row => new ReplicatorTable
            {
                Table = CellText(row, ColSrcTable) ?? string.Empty,
                Key = CellText(row, ColSrcKey),
                TargetTable = CellText(row, ColDstTable),
                TargetKey = CellText(row, ColDstKey),
                Selected = row.Cells[ColSel].Value is true,
            })
            .ToList();
    }

    // ---------------------------------------------------------------- preset

    static string PresetDir()
    {
        // The folder under the application data root is created if needed, so the file dialogs
        // always have a folder to start in.
        var dir = Path.Combine(DorvaRo.Domain.AppDataDir.Root, UiStrings.ba());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Captures the whole form. Profiles are stored by name with their environment, and an empty
    /// environment is stored as null. Tables come from Endpoints, so their order matches the grid
    /// rows that ValidateForRun maps back.
    /// </summary>
    ReplicatorPreset Build() => new()
    {
        Source = new DorvaRo.Application.Config.SourceEndpointConfig
        {
            SourceProfile = _cboSource.SelectedProfile?.Name,
            Environment = _cboSource.SelectedProfile?.Environment is { Length: > 0 } env ? env : null,
        },
        Target = new DorvaRo.Application.Config.TargetEndpointConfig
        {
            TargetProfile = _cboTarget.SelectedProfile?.Name,
            Environment = _cboTarget.SelectedProfile?.Environment is { Length: > 0 } targetEnv ? targetEnv : null,
        },
        Mode = CurrentMode.ToString(),
        PageSize = (int)_numPageSize.Value,
        ParallelTables = (int)_numParallel.Value,
        UseTempStaging = _chkTempStaging.Checked,
        AdvanceIdentity = _chkAdvanceIdentity.Checked,
        KeepIdentity = _chkKeepIdentity.Checked,
        SkipRowCount = _chkSkipRowCount.Checked,
        SourceNameMask = EndpointMask(_txtSourceMask),
        TargetNameMask = EndpointMask(_txtTargetMask),
        TablePattern = EndpointMask(_txtPattern),
        Tables = Endpoints(),
    };

    void SavePreset()
    {
        // The preset is built before the dialog opens, so the values saved are those shown when
        // Save was pressed.
        var preset = Build();
        var safe = (_cboSource.SelectedProfile?.Name ?? LastRunKey) + UiStrings.SI();
        // Characters that are invalid in file names are removed from the suggested name, which
        // comes from the source profile name or LastRunKey.
        safe = new string(safe.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());

        using var dlg = new SaveFileDialog
        {
            Filter = L.T(TextKey.ForMt113156),
            InitialDirectory = PresetDir(),
            FileName = safe,
            DefaultExt = UiStrings.bc(),
            AddExtension = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            preset.Save(dlg.FileName);
            // The file is remembered only after a successful save, so later export and schedule
            // copies point to a file that was written.
            _presetFile = dlg.FileName;
            Log(L.T(TextKey.ForMtUiReplicatorpanel101, Path.GetFileName(dlg.FileName)), Color.LightGreen);
        }
        catch (Exception ex)
        {
            Log(ex.Message, Color.OrangeRed);
        }
    }

    string? _presetFile;
    bool _lastRunRecalled;

    void ResetForm()
    {
        // Ignored while an operation runs, because SetBusy disables the run button.
        if (!_btnRun.Enabled) return;
        _txtFind.Text = string.Empty;
        // An empty preset resets every field and clears the grid. The loaded state is then cleared
        // so that the next action has to reconnect.
        ApplyPreset(new ReplicatorPreset());
        _presetFile = null;
        _sourceLoaded = null;
        _targetLoaded = null;
        SetConnected(_btnConnectSource, false);
        SetConnected(_btnConnectTarget, false);
        _log.Clear();
        _lblStats.Text = L.T(TextKey.ForMtUiReplicatorpanel53);
    }

    void ApplyPreset(ReplicatorPreset p)
    {
        // Profiles are matched by environment and profile value. What happens when no profile
        // matches is decided inside the combo.
        _cboSource.SelectByIdentity(p.Source.Environment, p.Source.RawProfile);
        _cboTarget.SelectByIdentity(p.Target.Environment, p.Target.RawProfile);

        // An unknown or missing mode name gives index -1, and Math.Max turns it into 0, which is
        // Upsert.
        _cboMode.SelectedIndex = Math.Max(0, Array.FindIndex(Modes,
            m => string.Equals(m.Mode.ToString(), p.Mode, StringComparison.OrdinalIgnoreCase)));
        _numPageSize.Value = Math.Clamp(p.PageSize, (int)_numPageSize.Minimum, (int)_numPageSize.Maximum);
        _numParallel.Value = Math.Clamp(p.ParallelTables, 1, 4);
        _chkTempStaging.Checked = p.UseTempStaging;
        _chkAdvanceIdentity.Checked = p.AdvanceIdentity;
        _chkKeepIdentity.Checked = p.KeepIdentity;
        _chkSkipRowCount.Checked = p.SkipRowCount;
        _txtSourceMask.Text = p.SourceNameMask ?? string.Empty;
        _txtTargetMask.Text = p.TargetNameMask ?? string.Empty;
        _txtPattern.Text = p.TablePattern ?? string.Empty;
        // The rows are filled last, after the masks and pattern are set. The pattern text is not
        // applied to the rows here, so the checkboxes come from the preset.
        Fill(p.Tables);
    }

    /// <summary>
    /// A combo with no selection (-1) is read as index 0.
    /// </summary>
    SyncMode CurrentMode => Modes[Math.Max(0, _cboMode.SelectedIndex)].Mode;

    // ---------------------------------------------------------------- spuštění

    (ReplicatorPreset Preset, List<DataGridViewRow> GridRows, List<string> Names)? ValidateForRun()
    {
        // Checks the form before a run. On failure it marks the errors and returns null. On
        // success it saves the preset as the last run, clears the status of the selected rows and
        // returns the preset, their grid rows and their target names.
        _grid.EndEdit();

        _errors.SetError(_cboSource, string.Empty);
        _errors.SetError(_cboTarget, string.Empty);
        var ok = true;

        if (_cboSource.SelectedProfile is null)
        {
            _errors.SetError(_cboSource, L.T(TextKey.ForMtUiReplicatorpanel92));
            ok = false;
        }

        if (_cboTarget.SelectedProfile is null)
        {
            _errors.SetError(_cboTarget, L.T(TextKey.ForMtUiReplicatorpanel0));
            ok = false;
        }

        var preset = Build();
        var gridRows = _grid.Rows.Cast<DataGridViewRow>().ToList();
        var tooltips = new List<string>();

        // A problem without a table goes into the message box. A problem tied to a table is
        // written into that row's status cell. Either kind stops the run.
        foreach (var (t, text) in ReplicatorRun.Problems(preset))
        {
            if (t is null) tooltips.Add(text);
            else SetStatus(gridRows[preset.Tables.IndexOf(t)], UiStrings.ls() + text, ResultError);
            ok = false;
        }

        if (!ok)
        {
            UiBuilders.ShowError(this, string.Join(UiStrings.GX(), tooltips.Prepend(L.T(TextKey.ForMt42933))));
            return null;
        }

        // Only a valid form is remembered as the last run.
        LastRunMemory.Save(_settings, LastRunKey, preset);

        var selected = ReplicatorRun.Selected(preset);
        // runRows and names run parallel to the selected tables. A progress Index from
        // ReplicatorRun points into both lists, not into the full grid.
        var runRows = selected.Select(t => gridRows[preset.Tables.IndexOf(t)]).ToList();
        foreach (var row in runRows) SetStatus(row, string.Empty, ResultNeutral);
        var names = selected.Select(ReplicatorRun.TargetName).ToList();
        return (preset, runRows, names);
    }

    static void SetStatus(DataGridViewRow row, string text, Color color, string? tooltip = null)
    {
        row.Cells[ColStatus].Value = text;
        // The tooltip defaults to the cell text. StatusAsync passes a longer text for the tooltip
        // only.
        row.Cells[ColStatus].ToolTipText = tooltip ?? text;
        row.Cells[ColStatus].Style.ForeColor = color;
        // A neutral status sets Color.Empty for the selected state, so the grid's default
        // selection colour applies.
        row.Cells[ColStatus].Style.SelectionForeColor = color == ResultNeutral ? Color.Empty : color;
    }

    static string ProgressPrefix(int index, int count, string table, string name) =>
        $"[{index + 1}{UiStrings.HO()}{count}] {table}{UiStrings.hg()}{name}";

    internal static string PairLabel(string? table, string? target) =>
        !string.IsNullOrWhiteSpace(target) && !string.Equals(table, target, StringComparison.OrdinalIgnoreCase)
            ? table + UiStrings.hg() + target
            : table ?? string.Empty;

    async Task RunAsync()
    {
        // Runs the sync for the checked rows after validation and confirmation.
        if (ValidateForRun() is not (var preset, var gridRows, var names)) return;

        var source = _cboSource.SelectedProfile!;
        var target = _cboTarget.SelectedProfile!;
        var mode = CurrentMode;
        // The confirmation lists at most 10 target names. With 12 names, the first 10 are joined
        // and a suffix marks the rest.
        var list = string.Join(UiStrings.Lc(), names.Take(10)) + (names.Count > 10 ? UiStrings.adV() : string.Empty);
        if (!ConfirmationDialogs.ConfirmProfileAction(this, list, target,
            SyncImpact.Of(mode).Writes, mode == SyncMode.ForceLoad,
            _chkKeepIdentity.Checked ? list : null!, source))
            return;

        // The page size used is stored as the new default before the run starts.
        _settings.Current.DefaultPageSize = (int)_numPageSize.Value;
        _settings.Save();

        _cts = new CancellationTokenSource();
        SetBusy(true);
        Log(L.T(TextKey.ForMtUiReplicatorpanel102, names.Count, source.Name, target.Name, Modes[_cboMode.SelectedIndex].Label), Color.LightSkyBlue);
        Report(new DorvaRo.UI.Controls.RunStatus { Detail = L.T(TextKey.ForMtUiReplicatorpanel102, names.Count, source.Name, target.Name, Modes[_cboMode.SelectedIndex].Label) });

        var done = new List<ReplicatorTableDone>();
        var failed = false;
        // The Progress is created on the UI thread, so each callback runs there and may update the
        // grid and log. A report carries Done when a table finishes, Sync for row progress within
        // a table, and neither when a table starts.
        var progress = new Progress<ReplicatorProgress>(p =>
        {
            var row = gridRows[p.Index];
            var prefix = ProgressPrefix(p.Index, p.Count, p.Table.Table, names[p.Index]);
            if (p.Done is { } d)
            {
                SetStatus(row, d.Success
                    ? L.T(TextKey.ForMtUiReplicatorpanel103, d.Inserted.ToString(UiStrings.DB()), d.Updated.ToString(UiStrings.DB()))
                    : UiStrings.ls() + d.Message,
                    d.Success ? ResultOk : ResultError);
                Log(prefix + (d.Success ? UiStrings.aGZ() : UiStrings.aDH()) + d.Message,
                    d.Success ? Color.LightGreen : Color.OrangeRed);
            }
            else if (p.Sync is { } s)
            {
                Report(new DorvaRo.UI.Controls.RunStatus
                {
                    Detail = prefix,
                    Total = s.Total > 0 ? s.Total : null,
                    Processed = s.Processed,
                    Inserted = s.Inserted,
                    Updated = s.Updated,
                    Errors = s.Errors,
                    RowsPerSecond = s.RowsPerSecond,
                });
                // When the total is unknown (0 or less), the bar shows only the message. Otherwise
                // it shows processed of total, inserted, updated and rows per second.
                _lblStats.Text = prefix + " — " + (s.Total <= 0
                    ? s.Message
                    : L.T(TextKey.ForMtUiReplicatorpanel11, s.Processed.ToString(UiStrings.DB()), s.Total.ToString(UiStrings.DB()), s.Inserted.ToString(UiStrings.DB()), s.Updated.ToString(UiStrings.DB()), s.RowsPerSecond.ToString(UiStrings.DB())));
                StatusChanged?.Invoke(_lblStats.Text);
                // Warnings and errors are always logged. Info lines pass through the throttle
                // below.
                if (s.Kind != SyncProgressKind.Info)
                    Log(prefix + UiStrings.kM() + s.Message,
                        s.Kind == SyncProgressKind.Error ? Color.OrangeRed : Color.Orange);
                else
                {
                    var now = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Frequency * 2 is two seconds in Stopwatch ticks, so Info lines reach the log
                    // at most once every two seconds across all tables.
                    if (now - _lastProgressLogTicks >= System.Diagnostics.Stopwatch.Frequency * 2)
                    { _lastProgressLogTicks = now; Log(prefix + UiStrings.aGy() + s.Message, Color.Gray); }
                }
            }
            else
            {
                SetStatus(row, UiStrings.db(), ResultNeutral);
                // The grid scrolls to the table being processed, unless the filter hides that row.
                if (row.Visible) _grid.FirstDisplayedScrollingRowIndex = row.Index;
                Report(new DorvaRo.UI.Controls.RunStatus { Detail = prefix });
                Log(prefix, Color.LightSkyBlue);
            }
        });

        try
        {
            var token = _cts.Token;
            // The sync runs on a pool thread. The message callback uses BeginInvoke to post log
            // lines back to the UI thread without waiting.
            done = await Task.Run(() => ReplicatorRun.RunAsync(_sync, preset,
                source.Id, target.Id, progress, false, token,
                (_factory.GetProvider(target.Type), target), m =>
                {
                    _ = BeginInvoke(new Action(() => Log(m, Color.Khaki)));
                },
                UiBuilders.CreateConfirmHandler(this)));
        }
        catch (Exception ex)
        {
            // An exception ends the whole run. Results collected so far stay empty, so every table
            // counts as not done in the summary.
            failed = true;
            Log(UiStrings.ls() + L.T(UiStrings.yC(), ex.Message), Color.OrangeRed);
        }
        finally
        {
            // The cancel state is read before the token source is disposed. It then decides the
            // dialog text.
            var cancelled = _cts.IsCancellationRequested;
            SetBusy(false);
            _cts.Dispose();
            _cts = null;
            StatusChanged?.Invoke(L.T(TextKey.ForMtUiReplicatorpanel53));

            var good = done.Count(d => d.Success);
            var bad = done.Count(d => !d.Success);
            // Tables not reached are names.Count minus good minus bad. With 10 names, 6 successes
            // and 1 failure, 3 are counted as not done.
            var summary = L.T(TextKey.ForMtUiReplicatorpanel105, good, bad, names.Count - good - bad);
            Report(new DorvaRo.UI.Controls.RunStatus
            {
                Detail = summary, Total = names.Count, Processed = good + bad,
                Inserted = done.Sum(d => d.Inserted), Updated = done.Sum(d => d.Updated),
                Errors = bad, Finished = true, Cancelled = cancelled, Failed = failed || bad > 0,
            });

            _lblStats.Text = summary;
            Log(summary, bad > 0 ? Color.Orange : Color.LightGreen);
            var (text, icon) = cancelled
                ? (L.T(TextKey.ForMtUiReplicatorpanel16), MessageBoxIcon.Warning)
                : bad > 0 ? (L.T(TextKey.ForMtUiReplicatorpanel23), MessageBoxIcon.Error)
                : (L.T(TextKey.ForMtUiReplicatorpanel21), MessageBoxIcon.Information);
            // The result dialog is shown only while the control has a window handle, owned by the
            // form when there is one.
            if (IsHandleCreated)
            {
                var dialog = (IWin32Window?)FindForm() ?? this;
                _ = MessageBox.Show(dialog, L.T(TextKey.ForMtUiReplicatorpanel60) + UiStrings.BL() + summary,
                    text, MessageBoxButtons.OK, icon);
            }
        }
    }

    async Task StatusAsync()
    {
        // Compares source and target rows for the checked tables and writes a difference report
        // per table into the log.
        if (ValidateForRun() is not (var preset, var gridRows, var names)) return;
        var source = _cboSource.SelectedProfile!;
        var target = _cboTarget.SelectedProfile!;

        _cts = new CancellationTokenSource();
        SetBusy(true);
        Log(L.T(TextKey.ForMtUiReplicatorpanel106, names.Count, source.Name, target.Name), Color.LightSkyBlue);
        var clocks = new Dictionary<int, DiffClock>();
        Report(new DorvaRo.UI.Controls.RunStatus { Detail = L.T(TextKey.ForMtUiReplicatorpanel106, names.Count, source.Name, target.Name) });
        var failed = false;
        var progress = new Progress<ReplicatorStatusProgress>(p =>
        {
            var row = gridRows[p.Index];
            var prefix = ProgressPrefix(p.Index, p.Count, p.Table.Table, names[p.Index]);
            if (p.Done is { } d)
            {
                // A failed table logs only its message and adds no report.
                if (!d.Success)
                {
                    SetStatus(row, UiStrings.ls() + d.Message, ResultError);
                    Log(UiStrings.ls() + d.Message, Color.OrangeRed);
                    return;
                }
                var text = d.Differences != 0
                    ? L.T(TextKey.ForMtUiReplicatorpanel110, d.SourceTotal.ToString(UiStrings.DB()), d.TargetTotal.ToString(UiStrings.DB()), d.MissingInTarget.ToString(UiStrings.DB()), d.MissingInSource.ToString(UiStrings.DB()))
                    : L.T(TextKey.ForMtUiReplicatorpanel109, d.SourceTotal.ToString(UiStrings.DB()));
                // With differences, the cell shows the two missing counts, and the full text with
                // both totals goes into the tooltip.
                var status = d.Differences != 0
                    ? L.T(TextKey.ForMtUiReplicatorpanel12, d.MissingInTarget.ToString(UiStrings.DB()), d.MissingInSource.ToString(UiStrings.DB()))
                    : text;
                SetStatus(row, status, d.Differences == 0 ? ResultOk : ResultWarn, text);
                DiffReportWriter.AppendDiffReport(_log, new DiffReportData(
                    $"{L.T(UiStrings.aGY())}{UiStrings.kM()}{p.Index + 1}{UiStrings.HO()}{p.Count}",
                    PairLabel(d.Table.Table, names[p.Index]),
                    PairLabel(d.Table.Key, d.Table.TargetKey),
                    DatabaseTypeInfo.DisplayName(source.Type) + UiStrings.Dy() + source.Name,
                    DatabaseTypeInfo.DisplayName(target.Type) + UiStrings.Dy() + target.Name,
                    clocks.TryGetValue(p.Index, out var clock) ? clock : new DiffClock(),
                    d.SourceTotal, d.TargetTotal, d.MissingInTarget, d.MissingInSource,
                    d.MissingInTargetSample, d.MissingInSourceSample, null, null, null));
            }
            else if (p.Compare is { } c)
            {
                if (clocks.TryGetValue(p.Index, out var clock)) clock.Track(c);
                // Progress follows the current phase: scanned rows against the source total while
                // scanning the source, indexed rows against the destination total otherwise. An
                // unknown total sends no numbers.
                var total = c.Phase == ComparePhase.ScanningSource ? c.SourceTotal : c.DestinationTotal;
                var processed = c.Phase == ComparePhase.ScanningSource ? c.SourceScanned : c.DestinationIndexed;
                Report(new DorvaRo.UI.Controls.RunStatus
                {
                    Detail = prefix,
                    Total = total > 0 ? total : null,
                    Processed = total > 0 ? processed : null,
                });
                _lblStats.Text = $"{prefix} — {c.Message}";
                StatusChanged?.Invoke(_lblStats.Text);
                if (c.Kind != ComparePhaseKind.Info)
                    Log(UiStrings.aGy() + c.Message, c.Kind == ComparePhaseKind.Error ? Color.OrangeRed : Color.Orange);
            }
            else
            {
                // A new clock is started for each table. The compare events above update it until
                // the table's report is written.
                clocks[p.Index] = new DiffClock();
                SetStatus(row, UiStrings.db(), ResultNeutral);
                if (row.Visible) _grid.FirstDisplayedScrollingRowIndex = row.Index;
                Report(new DorvaRo.UI.Controls.RunStatus { Detail = prefix });
            }
        });

        var done = new List<ReplicatorStatusDone>();
        try
        {
            var token = _cts.Token;
            done = await Task.Run(() => ReplicatorRun.StatusAsync(
                _compare, preset, source.Id, target.Id, progress, false, token));
        }
        catch (Exception ex)
        {
            failed = true;
            Log(UiStrings.ls() + L.T(UiStrings.yC(), ex.Message), Color.OrangeRed);
        }
        finally
        {
            var cancelled = _cts.IsCancellationRequested;
            SetBusy(false);
            _cts.Dispose();
            _cts = null;
            StatusChanged?.Invoke(L.T(TextKey.ForMtUiReplicatorpanel53));

            var same = done.Count(d => d.Success && d.Differences == 0);
            var differ = done.Count(d => d.Success && d.Differences > 0);
            var errors = done.Count(d => !d.Success);
            // Tables without a result, for example after cancellation or an exception, are
            // names.Count minus done.Count.
            var summary = L.T(TextKey.ForMtUiReplicatorpanel26, same, differ, errors, names.Count - done.Count);
            Report(new DorvaRo.UI.Controls.RunStatus { Detail = summary, Total = names.Count, Processed = done.Count, Errors = errors, Finished = true, Cancelled = cancelled, Failed = failed || errors > 0 });
            _lblStats.Text = summary;
            Log(summary, Color.Aqua);
            var (text, icon) = cancelled
                ? (L.T(TextKey.ForMtUiReplicatorpanel16), MessageBoxIcon.Warning)
                : errors > 0 ? (L.T(TextKey.ForMtUiReplicatorpanel23), MessageBoxIcon.Error)
                : (L.T(TextKey.ForMtUiReplicatorpanel21), MessageBoxIcon.Information);
            if (IsHandleCreated)
            {
                var dialog = (IWin32Window?)FindForm() ?? this;
                _ = MessageBox.Show(dialog, L.T(TextKey.ForMtUiReplicatorpanel60) + UiStrings.agf() + summary,
                    text, MessageBoxButtons.OK, icon);
            }
        }
    }

    async Task ChecksumAsync()
    {
        // Compares checksums of source and target for the checked tables. Differing tables are
        // kept for the compare menu.
        if (ValidateForRun() is not (var preset, var gridRows, var names)) return;
        var source = _cboSource.SelectedProfile!;
        var target = _cboTarget.SelectedProfile!;

        _cts = new CancellationTokenSource();
        SetBusy(true);
        Log(L.T(TextKey.ForMtUiReplicatorpanel112, names.Count, source.Name, target.Name), Color.LightSkyBlue);
        // When the database types differ, a note is logged before the run, and the run still goes
        // ahead.
        if (source.Type != target.Type)
            Log(L.T(UiStrings.agd()), Color.Khaki);
        Report(new DorvaRo.UI.Controls.RunStatus { Detail = L.T(TextKey.ForMtUiReplicatorpanel112, names.Count, source.Name, target.Name), Total = names.Count, Processed = 0 });

        var done = new List<ReplicatorChecksumDone>();
        var failed = false;
        var progress = new Progress<ReplicatorChecksumProgress>(p =>
        {
            var row = gridRows[p.Index];
            var prefix = ProgressPrefix(p.Index, p.Count, p.Table.Table, names[p.Index]);
            // A report without Done marks the start of a table. It updates the row and overall
            // progress and returns.
            if (p.Done is not { } d)
            {
                SetStatus(row, UiStrings.db(), ResultNeutral);
                if (row.Visible) _grid.FirstDisplayedScrollingRowIndex = row.Index;
                Report(new DorvaRo.UI.Controls.RunStatus { Detail = prefix, Total = p.Count, Processed = p.Index });
                return;
            }
            // The status is an error on failure, OK when the checksums are equal, and a warning
            // when they differ.
            var color = !d.Success ? ResultError : d.Equal ? ResultOk : ResultWarn;
            SetStatus(row, (d.Success ? d.Equal ? UiStrings.adq() : UiStrings.adQ() : UiStrings.ls()) + d.Message, color);
            Log(prefix + UiStrings.kM() + d.Message,
                !d.Success ? Color.OrangeRed : d.Equal ? Color.LightGreen : Color.Orange);
        });

        try
        {
            var token = _cts.Token;
            done = await Task.Run(() => ReplicatorRun.ChecksumAsync(preset,
                (_factory.GetProvider(source.Type), source),
                (_factory.GetProvider(target.Type), target),
                progress, token));
        }
        catch (Exception ex)
        {
            failed = true;
            Log(UiStrings.ls() + L.T(UiStrings.yC(), ex.Message), Color.OrangeRed);
        }
        finally
        {
            var cancelled = _cts.IsCancellationRequested;
            SetBusy(false);
            _cts.Dispose();
            _cts = null;
            StatusChanged?.Invoke(L.T(TextKey.ForMtUiReplicatorpanel53));
            // Successful tables split into equal and different. Failed ones count as errors.
            var same = done.Count(d => d.Equal);
            var diff = done.Count(d => d.Success && !d.Equal);
            var err = done.Count(d => !d.Success);
            var summary = L.T(TextKey.ForMtUiReplicatorpanel113, same, diff, err);
            Report(new DorvaRo.UI.Controls.RunStatus { Detail = summary, Total = names.Count, Processed = done.Count, Errors = err, Finished = true, Cancelled = cancelled, Failed = failed || err > 0 });
            _lblStats.Text = summary;
            Log(summary, Color.Aqua);
            if (diff > 0) Log(L.T(TextKey.ForMtUiReplicatorpanel29), Color.Khaki);
            // Replaced after every checksum run, even a cancelled or failed one. The compare
            // button is hidden when no differing table remains.
            _diffTables = done.Where(d => d.Success && !d.Equal).Select(d => d.Table).ToList();
            (_diffSource, _diffTarget) = (source, target);
            _btnCompareDiff.Visible = _diffTables.Count > 0;
            // A cancel or any difference gives a warning icon, even when errors also occurred.
            // Errors give the error icon only when nothing differed.
            var icon = cancelled || diff > 0 ? MessageBoxIcon.Warning
                : err > 0 || failed ? MessageBoxIcon.Error
                : MessageBoxIcon.Information;
            if (IsHandleCreated)
            {
                var dialog = (IWin32Window?)FindForm() ?? this;
                _ = MessageBox.Show(dialog,
                    $"{L.T(TextKey.ForMtUiReplicatorpanel60)}{UiStrings.Dy()}{L.T(TextKey.ForMtUiReplicatorpanel51)}{UiStrings.BL()}{summary}",
                    L.T(TextKey.ForMtUiReplicatorpanel51),
                    MessageBoxButtons.OK,
                    icon);
            }
        }
    }
}
