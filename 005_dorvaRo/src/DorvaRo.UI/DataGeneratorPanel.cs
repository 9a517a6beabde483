/*
 * Main part of the panel: it builds the controls, the strategy, format and file-kind catalogs, and
 * all event wiring and layout. Clicks lead into the other partial files, from schema or model
 * loading through grid editing to Verify and Generate. `_plans` and `_cts` are the shared state
 * most methods read. The grid is not placed in the panel; OpenFieldMapping lends it to a modal
 * dialog. ReloadProfilesAsync refreshes the connection combos on each visit and restores the last
 * run's settings once.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Application.Services.DataGen;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.Shared;
using DorvaRo.UI.Controls;

namespace DorvaRo.UI;

/// <summary>Synthetic-data workbench: read the layout from a source table
/// (or an inference model) and write generated data into a target table or
/// into a file.</summary>
public sealed partial class DataGeneratorPanel : UserControl, IRunStatusSource
{
    private readonly IProfileService _profiles;
    private readonly IProviderFactory _factory;
    private readonly IDataGeneratorService _dataGen;
    private readonly IAppSettings _settings;
    private readonly RadioButton _rbFromTable;
    private readonly RadioButton _rbFromModel;
    private readonly ProfileComboBox _cboSourceConn;
    private readonly ComboBox _cboSourceTable;
    private readonly Button _btnLoadSchema;
    private readonly TextBox _txtModel;
    private readonly ComboBox _cboModelFormat;
    private readonly Button _btnValidateModel;
    private readonly Button _btnAnalyze;
    private readonly Button _btnSaveLayout;
    private readonly Button _btnLoadLayout;
    private readonly DataGridView _grid;
    private readonly NumericUpDown _numRows;
    private readonly TextBox _txtSeed;
    private readonly RadioButton _rbToTable;
    private readonly RadioButton _rbToFile;
    private readonly ProfileComboBox _cboTargetConn;
    private readonly ComboBox _cboTargetTable;
    private readonly ComboBox _cboFileKind;
    private readonly TextBox _txtFile;
    private readonly Button _btnBrowse;
    private readonly Label _lblImpact;
    private readonly Button _btnMapFields;
    private readonly Label _lblMapState;
    /// <summary>
    /// Number of columns with warnings; set by RefreshWarnings and reset by RefreshPlanGrid.
    /// </summary>
    private int _warningCount;
    private readonly Button _btnVerify;
    private readonly Button _btnGenerate;
    private readonly RichTextBox _log;
    /// <summary>
    /// Non-null only while Generate runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Index-paired with the grid rows: plan i belongs to row i.
    /// </summary>
    private List<ColumnGenPlan> _plans = [];
    /// <summary>
    /// Cleared whenever the model text or format changes.
    /// </summary>
    private bool _modelValidated;
    /// <summary>
    /// Passed by reference to HeaderComboBox when header items are drawn.
    /// </summary>
    private Font? _groupFont;
    private const string LastRunKey = "datagen";
    /// <summary>
    /// Makes sure the last run's settings are applied on the first reload only.
    /// </summary>
    private bool _lastRunRecalled;
    /// <summary>
    /// Path of the last saved or loaded layout, used by the copy buttons and copy lines.
    /// </summary>
    private string? _layoutFile;

    /// <summary>
    /// Busy exactly while a cancellation source exists.
    /// </summary>
    public bool IsBusy => _cts is not null;
    public string RunTitle => L.T(S.dg_title);

    /// <summary>Raised with each user-facing status line.</summary>
    public event Action<string>? StatusChanged;

    /// <summary>Structured run telemetry: rows processed / inserted, rows/s,
    /// and the current target.</summary>
    public event Action<RunStatus>? RunStatusChanged;

    /// <summary>
    /// Does nothing when no run is active or cancellation was already requested; GenerateAsync then
    /// sees the request as an OperationCanceledException.
    /// </summary>
    public void CancelRunning()
    {
        if (_cts is null || _cts.IsCancellationRequested) return;
        _cts.Cancel();
        Log(L.T(S.dg_log_stop), Color.Orange);
    }

    // ---------------------------------------------------------- controls

    private static readonly (ModelFormat Format, string Label)[] ModelFormats =
    [
        (ModelFormat.Csv, L.T(S.dg_format_examples)),
        (ModelFormat.JsonObject, L.T(S.dg_format_datatypes)),
        (ModelFormat.Xml, L.T(S.dg_format_ddl)),
        (ModelFormat.JsonArray, L.T(S.dg_format_json)),
    ];

    /// <summary>
    /// Order matches the file-kind combo items, so SelectedIndex indexes this array; Ext includes
    /// the leading dot.
    /// </summary>
    private static readonly (DataGenFileKind Kind, string Label, string Ext)[] FileKinds =
    [
        (DataGenFileKind.Csv, L.T(S.dg_file_csv), ".csv"),
        (DataGenFileKind.Json, L.T(S.dg_file_jsonl), ".json"),
        (DataGenFileKind.SqliteDatabase, L.T(S.dg_file_excel), ".db"),
        (DataGenFileKind.SqlInsert, L.T(S.dg_file_sql), ".sql"),
    ];

    // Generation-type catalog, grouped for the drop-down. A group is a
    // header row (never selectable); a member is one GenStrategy.
    private static readonly (string Group, GenStrategy[] Members)[] StrategyGroups =
    [
        (S.dg_grp_string, [GenStrategy.Text, GenStrategy.Words, GenStrategy.FullName, GenStrategy.FirstName, GenStrategy.LastName, GenStrategy.Email]),
        (S.dg_grp_numeric, [GenStrategy.Sequence, GenStrategy.Range, GenStrategy.IntRange, GenStrategy.RandomDecimal, GenStrategy.DecimalRange, GenStrategy.Skip]),
        (S.dg_grp_basic, [GenStrategy.PickList, GenStrategy.BoolPair, GenStrategy.MaskedSequence, GenStrategy.PostalCode]),
        (S.dg_grp_dateTime, [GenStrategy.DateBetween, GenStrategy.Auto]),
        (S.dg_grp_other, [GenStrategy.Bool, GenStrategy.Guid, GenStrategy.Fixed, GenStrategy.Null, GenStrategy.City, GenStrategy.Phone, GenStrategy.Cep]),
        (S.dg_grp_reference, [GenStrategy.ForeignKey, GenStrategy.Cpf, GenStrategy.Cnpj]),
    ];

    /// <summary>
    /// All members flattened in drop-down order, without headers.
    /// </summary>
    private static readonly GenStrategy[] Strategies = StrategyGroups.SelectMany(group => group.Members).ToArray();

    /// <summary>Display label of a strategy, also used to recover the
    /// strategy from a grid cell.</summary>
    private static string GenLabel(GenStrategy s) => L.T(S.dg_strategy_prefix + s);

    /// <summary>
    /// Header label in the "── name ──" form that GroupKeyOf parses back.
    /// </summary>
    private static string GroupLabel(string groupKey) => "── " + L.T(groupKey) + " ──";

    /// <summary>Extracts the group key from a header item ("── Key ──"). Null
    /// for an ordinary member.</summary>
    private static string? GroupKeyOf(string? label)
        => label is not null && label.StartsWith("── ", StringComparison.Ordinal)
            ? label.Trim(['─', ' '])
            : null;

    /// <summary>Default options cell text for a strategy; null when the
    /// strategy takes no example options.</summary>
    private static string? DefaultOptions(GenStrategy s) => s switch
    {
        GenStrategy.IntRange => "1,100",
        GenStrategy.DecimalRange => "0,1000",
        GenStrategy.PickList => "A,B,C",
        GenStrategy.BoolPair => "Y,N,50",
        GenStrategy.DateBetween => "2020-01-01,2025-12-31",
        _ => null
    };

    /// <summary>The complete option-example set users can type or pick.</summary>
    private static readonly string[] OptionsExamples = Strategies
        .Select(DefaultOptions).OfType<string>().Distinct().ToArray();

    /// <summary>
    /// Builds every control before InitializeComponent wires events and lays them out.
    /// </summary>
    public DataGeneratorPanel(IProfileService profiles, IProviderFactory factory,
        IDataGeneratorService dataGen, IAppSettings settings)
    {
        _profiles = profiles;
        _factory = factory;
        _dataGen = dataGen;
        _settings = settings;

        // Defaults to reading from a table and writing to a table.
        _rbFromTable = new RadioButton { Text = L.T(S.dg_from_table), AutoSize = true, Checked = true };
        _rbFromModel = new RadioButton { Text = L.T(S.dg_from_model), AutoSize = true };
        _cboSourceConn = new ProfileComboBox();
        _cboSourceTable = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
        _btnLoadSchema = UiBuilders.CreateSecondaryButton(L.T(S.dg_load_schema));

        _txtModel = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both,
            WordWrap = false, Font = new Font(Cond.GridFont, 9f)
        };
        _cboModelFormat = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        _btnValidateModel = UiBuilders.CreateSecondaryButton(L.T(S.dg_validate_model));
        _btnAnalyze = UiBuilders.CreateSecondaryButton(L.T(S.dg_analyze));
        _btnSaveLayout = UiBuilders.CreateSecondaryButton(L.T(S.dg_save_layout));
        _btnLoadLayout = UiBuilders.CreateSecondaryButton(L.T(S.dg_load_layout));

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            EditMode = DataGridViewEditMode.EditOnEnter,
            BackgroundColor = SystemColors.Window
        };
        UiBuilders.KeepGridEdits(_grid);

        // From 1 to 5,000,000 rows, starting at 100 and stepping by 100.
        _numRows = new NumericUpDown
        {
            Dock = DockStyle.Fill, Minimum = 1, Maximum = 5_000_000,
            Value = 100, Increment = 100, ThousandsSeparator = true
        };
        _txtSeed = new TextBox { Dock = DockStyle.Fill };

        _rbToTable = new RadioButton { Text = L.T(S.dg_to_table), AutoSize = true, Checked = true };
        _rbToFile = new RadioButton { Text = L.T(S.dg_to_file), AutoSize = true };
        _cboTargetConn = new ProfileComboBox();
        _cboTargetTable = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
        _cboFileKind = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        _txtFile = new TextBox { Dock = DockStyle.Fill };
        _btnBrowse = UiBuilders.CreateSecondaryButton(L.T(S.common_browse));
        _lblImpact = new Label
        {
            Dock = DockStyle.Fill, Height = 28, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = System.Drawing.Color.FromArgb(90, 90, 90)
        };

        // An inline state label beside the button shows how many columns are
        // mapped and how many carry warnings.
        _btnMapFields = UiBuilders.CreateSecondaryButton(L.T(S.dg_map_fields));
        _lblMapState = new Label
        {
            AutoSize = true, ForeColor = System.Drawing.Color.Gray,
            TextAlign = ContentAlignment.MiddleLeft
        };

        _btnVerify = UiBuilders.CreateSecondaryButton(L.T(S.dg_verify));
        _btnGenerate = UiBuilders.CreatePrimaryButton(L.T(S.dg_generate));

        _log = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true,
            BackColor = System.Drawing.Color.FromArgb(30, 30, 36),
            ForeColor = System.Drawing.Color.Gainsboro,
            Font = new Font(Cond.GridFont, 9f), BorderStyle = BorderStyle.None
        };

        InitializeComponent();
    }

    /// <summary>
    /// Combo indexes are set before their handlers are attached, so SwapExtension does not run at
    /// startup; visibility and labels are applied last, once every control is in place.
    /// </summary>
    private void InitializeComponent()
    {
        // Analyze stays disabled until the model has been validated.
        _btnAnalyze.Enabled = false;

        foreach ((ModelFormat _, string label) in ModelFormats)
            _cboModelFormat.Items.Add(label);
        _cboModelFormat.SelectedIndex = 0;

        foreach ((DataGenFileKind _, string label, string _) in FileKinds)
            _cboFileKind.Items.Add(label);
        _cboFileKind.SelectedIndex = 0;

        _rbFromTable.CheckedChanged += OnSourceModeChanged;
        _rbToTable.CheckedChanged += OnTargetModeChanged;
        _txtModel.TextChanged += (_, _) => { _modelValidated = false; _btnAnalyze.Enabled = false; };
        _cboModelFormat.SelectedIndexChanged += (_, _) => { _modelValidated = false; _btnAnalyze.Enabled = false; };
        _btnLoadSchema.Click += async (_, _) => await LoadSourceSchemaAsync();
        _btnValidateModel.Click += (_, _) => ValidateModel();
        _btnAnalyze.Click += (_, _) => AnalyzeModel();
        _btnSaveLayout.Click += (_, _) => SaveLayout();
        _btnLoadLayout.Click += (_, _) => LoadLayout();
        _btnBrowse.Click += (_, _) => BrowseFile();
        _cboFileKind.SelectedIndexChanged += (_, _) => { SwapExtension(); ApplyTargetVisibility(); };
        _cboSourceConn.SelectedIndexChanged += (_, _) => _cboSourceTable.Items.Clear();
        _cboTargetConn.SelectedIndexChanged += (_, _) => { _cboTargetTable.Items.Clear(); UpdateImpullet(); };
        // Fetch the selected profile's table list when the user opens the list.
        _cboSourceTable.DropDown += async (_, _) => await LoadProfileTablesAsync(_cboSourceConn, _cboSourceTable);
        _cboTargetTable.DropDown += async (_, _) => await LoadProfileTablesAsync(_cboTargetConn, _cboTargetTable);
        _cboTargetTable.TextChanged += (_, _) => UpdateImpullet();
        _btnMapFields.Click += (_, _) => OpenFieldMapping();
        Disposed += (_, _) => _grid.Dispose();
        _btnVerify.Click += async (_, _) => await VerifyAsync();
        _btnGenerate.Click += async (_, _) => await GenerateAsync();

        BuildGridColumns();

        // ---------------------------------------------- layout
        var modelBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 4, 0, 0)
        };
        modelBar.Controls.Add(new Label { Text = L.T(S.dg_format), AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
        _cboModelFormat.Dock = DockStyle.None;
        _cboModelFormat.Width = 190;
        modelBar.Controls.Add(_cboModelFormat);
        modelBar.Controls.Add(_btnValidateModel);
        modelBar.Controls.Add(_btnAnalyze);
        modelBar.Controls.Add(_btnSaveLayout);
        modelBar.Controls.Add(_btnLoadLayout);
        var helpDg = UiBuilders.CreateSecondaryButton(L.T(S.dg_help));
        var deviceList = UiBuilders.CreateSecondaryButton(L.T(S.dg_device));
        helpDg.Click += (_, _) =>
        {
            if (ScheduleHelper.TryCopyToClipboard(this, _layoutFile, "datagen", "datagen"))
                Rowsmessage(L.T(S.common_copied));
        };
        deviceList.Click += (_, _) => ScheduleHelper.ShowCopyDialog(this, _layoutFile, "datagen", "datagen");
        modelBar.Controls.Add(helpDg);
        modelBar.Controls.Add(deviceList);

        var modelPanel = new Panel { Dock = DockStyle.Top, Height = 150 };
        modelPanel.Controls.Add(_txtModel);
        modelPanel.Controls.Add(modelBar);

        var sourcePanel = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        sourcePanel.Controls.Add(UiBuilders.CreateLabeledRow(L.T(S.dg_table), _cboSourceTable, _btnLoadSchema));
        sourcePanel.Controls.Add(UiBuilders.CreateLabeledRow(L.T(S.common_connection), _cboSourceConn, null));
        var modePanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 28 };
        modePanel.Controls.Add(_rbFromTable);
        modePanel.Controls.Add(_rbFromModel);
        var sourceGroup = UiBuilders.CreateGroupBox(L.T(S.dg_source),
            new Control[] { modePanel, sourcePanel, modelPanel });

        var targetModePanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 28 };
        targetModePanel.Controls.Add(_rbToTable);
        targetModePanel.Controls.Add(_rbToFile);

        // Row count sits next to the Map-fields button and its state label.
        var rowsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, WrapContents = false,
            Margin = Padding.Empty, Padding = Padding.Empty
        };
        _numRows.Dock = DockStyle.None;
        _numRows.Width = 140;
        _numRows.Margin = new Padding(0, 1, 12, 0);
        _btnMapFields.Height = 26;
        _btnMapFields.Margin = new Padding(0, 0, 8, 0);
        _lblMapState.Margin = new Padding(0, 5, 0, 0);
        rowsPanel.Controls.Add(_numRows);
        rowsPanel.Controls.Add(_btnMapFields);
        rowsPanel.Controls.Add(_lblMapState);
        new ToolTip().SetToolTip(_btnMapFields, L.T(S.dg_map_fields_help));

        var rowsRow = UiBuilders.CreateLabeledRow(L.T(S.dg_rows), rowsPanel, null);
        var seedRow = UiBuilders.CreateLabeledRow(L.T(S.dg_seed), _txtSeed, null);
        var targetConnRow = UiBuilders.CreateLabeledRow(L.T(S.dg_target_conn), _cboTargetConn, null);
        var targetTableRow = UiBuilders.CreateLabeledRow(L.T(S.dg_target_table), _cboTargetTable, null);
        var fileKindRow = UiBuilders.CreateLabeledRow(L.T(S.dg_file_kind), _cboFileKind, null);
        var fileRow = UiBuilders.CreateLabeledRow(L.T(S.dg_file), _txtFile, _btnBrowse);
        var impactRow = UiBuilders.CreateLabeledRow("", _lblImpact, null);
        var targetGroup = UiBuilders.CreateGroupBox(L.T(S.dg_target),
            new Control[] { rowsRow, seedRow, targetModePanel,
                targetConnRow, targetTableRow, fileKindRow, fileRow, impactRow });

        var btnRow = UiBuilders.CreateFlowPanel(DockStyle.Bottom);
        btnRow.Controls.Add(_btnVerify);
        btnRow.Controls.Add(_btnGenerate);

        var logPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 2, 8, 4) };
        logPanel.Controls.Add(_log);
        logPanel.Controls.Add(ExportHelper.BuildToolStrip(_log, "datagen-log", BuildCopyLines));

        var actionPanel = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(4) };
        actionPanel.Controls.Add(targetGroup);
        actionPanel.Controls.Add(sourceGroup);

        var bottom = new Panel { Dock = DockStyle.Fill };
        bottom.Controls.Add(btnRow);
        bottom.Controls.Add(new MaxWidthPanel(actionPanel, 1600));

        Controls.Add(LogSplitter.CreateLogSplitter(bottom, logPanel, _settings, "datagen", true, true));

        ApplySourceVisibility();
        ApplyTargetVisibility();
        UpdateImpullet();
        UpdateFieldMappingState();
        Log(L.T(S.dg_hint), Color.LightSkyBlue);
    }

    /// <summary>Enables the Map-fields button and describes the mapped
    /// columns and their warnings beside it.</summary>
    private void UpdateFieldMappingState()
    {
        // Enabled only when a plan exists and no run is active.
        _btnMapFields.Enabled = _plans.Count > 0 && _cts is null;
        // Three states: no plan, a plan with warnings (column and warning counts), or a ready
        // plan.
        _lblMapState.Text = _plans.Count == 0
            ? L.T(S.dg_map_state_none)
            : _warningCount > 0
                ? L.T(S.dg_map_state_warnings, _plans.Count, _warningCount)
                : L.T(S.dg_map_state_ready, _plans.Count);
        // Amber only when warnings exist.
        _lblMapState.ForeColor = _plans.Count > 0 && _warningCount > 0 ? Color.DarkGoldenrod : Color.Gray;
    }

    /// <summary>Shows the column plan grid in a modal dialog; the grid is
    /// handed back out of the dialog when it closes.</summary>
    private void OpenFieldMapping()
    {
        // With no plan there is nothing to map.
        if (_plans.Count == 0) return;

        var form = new Form
        {
            Text = L.T(S.dg_map_fields_title),
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(1040, 560),
            MinimumSize = new Size(720, 360),
            ShowInTaskbar = false,
            MinimizeBox = false,
            ShowIcon = false
        };
        // Uses the host form's font so the dialog matches it.
        form.Font = FindForm()?.Font ?? Font;
        using var dialog = form;

        var btnClose = UiBuilders.CreatePrimaryButton(L.T(S.common_close));
        btnClose.DialogResult = DialogResult.OK;
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(8),
            FlowDirection = FlowDirection.RightToLeft
        };
        footer.Controls.Add(btnClose);
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 8, 0) };
        // Moves `_grid` into the dialog; the panel itself never shows it.
        host.Controls.Add(_grid);
        dialog.Controls.Add(host);
        dialog.Controls.Add(footer);
        // The header's Verify button runs validation while the dialog is open, painting warnings
        // into the grid.
        dialog.Controls.Add(UiBuilders.CreateSectionHeader(dialog.Text, UiBuilders.CreateToolStrip(new ToolStripItem[]
        {
            UiBuilders.CreateToolStripButton(L.T(S.dg_verify), IconFactory.FlashIcon(), null, Revalidate)
        })));
        DarkModeTheme.ApplyToForm(dialog);
        dialog.AcceptButton = btnClose;
        dialog.CancelButton = btnClose;
        try
        {
            // Modal: returns when the dialog is closed with the Close button or Escape.
            dialog.ShowDialog(FindForm());
        }
        finally
        {
            // Commits an open cell edit, then takes the grid out before the dialog is disposed, so
            // the dialog's disposal does not dispose the grid; the panel's Disposed handler does
            // that.
            _grid.EndEdit();
            host.Controls.Remove(_grid);
        }
    }

    /// <summary>
    /// Bridges the toolstrip click to VerifyAsync without awaiting it at the caller.
    /// </summary>
    private async void Revalidate() => await VerifyAsync();

    /// <summary>Lines for the log's copy menu: the current source, target,
    /// row count, file and layout.</summary>
    private IEnumerable<string> BuildCopyLines()
    {
        var lines = new List<string>();
        // Profile lines for the source connection, followed by the source table.
        lines.AddRange(ExportHelper.ProfileLines(L.T(S.dg_current), _cboSourceConn.SelectedProfile));
        lines.Add($"{L.T(S.dg_current)} {L.T(S.common_table)}={_cboSourceTable.Text}");
        lines.AddRange(ExportHelper.ProfileLines(L.T(S.dg_target), _cboTargetConn.SelectedProfile));
        lines.Add($"{L.T(S.dg_target)} {L.T(S.common_table)}={_cboTargetTable.Text}");
        lines.Add($"{L.T(S.dg_rows)}={_numRows.Value.ToString(Cond.KeyColumn)}");
        lines.Add(L.T(S.dg_file) + "=" + _txtFile.Text);
        lines.AddRange(ExportHelper.FileLines(_layoutFile));
        // Returns a new list built from the collected lines.
        return [.. lines];
    }

    /// <summary>Refreshes the profile-backed combos with the current
    /// connection list; called on every tab visit. Also recalls the last
    /// run's combo state exactly once.</summary>
    public async Task ReloadProfilesAsync()
    {
        // Only profiles whose database type is supported are offered.
        var profiles = (await _profiles.GetAllAsync())
            .Where(p => DatabaseTypeInfo.IsSupported(p.Type)).ToList();
        var environments = _settings.Current.EffectiveEnvironments;
        _cboSourceConn.SetProfiles(profiles, environments);
        _cboTargetConn.SetProfiles(profiles, environments);
        // Later visits only refresh the profile lists.
        if (_lastRunRecalled) return;
        _lastRunRecalled = true;
        // Stops when no earlier run was stored.
        if (LastRunMemory.Recall<LastGen>(_settings, LastRunKey) is not { } last) return;
        if (last.SourceProfileId is { } sid) _cboSourceConn.SelectById(sid);
        _cboSourceTable.Text = last.SourceTable;
        if (last.TargetProfileId is { } tid) _cboTargetConn.SelectById(tid);
        _cboTargetTable.Text = last.TargetTable;
        (last.ToTable ? _rbToTable : _rbToFile).Checked = true;
        // Clamped to the existing items, e.g. a stored index of 7 with four kinds becomes 3.
        _cboFileKind.SelectedIndex = Math.Clamp(last.FileKindIndex, 0, _cboFileKind.Items.Count - 1);
        _txtFile.Text = last.File;
        // Rows clamped to the control's range as decimals.
        _numRows.Value = Math.Clamp(last.Rows, _numRows.Minimum, _numRows.Maximum);
    }

    /// <summary>Selects a profile as the table-path data source — the entry
    /// point from the Connections tab's context menu.</summary>
    public void SetSource(ConnectionProfile profile)
    {
        // Switching the radio also shows the source rows through OnSourceModeChanged.
        _rbFromTable.Checked = true;
        _cboSourceConn.SelectById(profile.Id);
    }

    /// <summary>Fills a table combo with the tables of the profile selected
    /// in the matching connection combo.</summary>
    private async Task LoadProfileTablesAsync(ProfileComboBox conn, ComboBox target)
    {
        // Cleared first, so a failed load or a missing profile leaves an empty list.
        target.Items.Clear();
        if (conn.SelectedProfile is not { } profile) return;
        try
        {
            IDatabaseProvider provider = _factory.GetProvider(profile.Type);
            var tables = await Task.Run(() => provider.GetTablesAsync(profile));
            // Sorted by table name ignoring case and schema-qualified when a schema exists, e.g.
            // "dbo.Orders".
            foreach (var table in tables.OrderBy(t => t.TableName, StringComparer.OrdinalIgnoreCase))
                target.Items.Add(string.IsNullOrWhiteSpace(table.SchemaName)
                    ? table.TableName
                    : table.SchemaName + "." + table.TableName);
        }
        catch (Exception ex)
        {
            // Failures are only logged in orange; the user can still type a table name.
            Log(ex.Message, Color.Orange);
        }
    }
}
