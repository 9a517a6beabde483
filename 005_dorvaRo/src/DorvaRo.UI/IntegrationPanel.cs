/*
 * Builds a docked workspace whose steps run from source to field mapping to destination, with
 * preview, test, sample, run and retry actions and a colour-coded log underneath. The constructor
 * stores the injected services, creates the database source picker, lays out the toolbar, the
 * three step tabs, the action row and the log splitter, and then sets source visibility, an empty
 * destination, license gating and a ready message, in that order. The `_health` flag picks the
 * panel's role, which changes its run title, ready message, log export name and the settings key
 * under which the log height is saved. `IsBusy` is true while a cancellation source is held, and
 * `CancelRunning` signals that source.
 */
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;

namespace DorvaRo.UI;

/// <summary>
/// Docked integration workspace: source (live connection / file / CSV / JSON / HL7-FHIR)
/// → field mapping → destination → preview / test / sample / run / retry, with a log.
/// </summary>
public sealed partial class IntegrationPanel : UserControl, IRunStatusSource
{
    /// <summary>
    /// Services injected through the constructor; none of them are reassigned after construction.
    /// </summary>
    private readonly IProfileService _profiles;
    private readonly DorvaRo.Application.Services.Integration.IIntegrationService _service;
    private readonly IIntegrationDestinationFactory _destinations;
    private readonly IIntegrationSecrets _secrets;
    private readonly IAppSettings _settings;
    private readonly IProviderFactory _factory;
    private readonly ILicenseService _license;
    private readonly ISyncHistory _history;
    // ---- source ----
    private readonly ComboBox _cboSourceKind = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Left unassigned here because it needs the provider factory, so the constructor creates it
    /// before `BuildMainLayout` runs.
    /// </summary>
    private readonly SourcePickerControl _dbSource;
    /// <summary>
    /// Page size ranges from 1 to 100,000 and starts at 5,000.
    /// </summary>
    private readonly NumericUpDown _numPage = new() { Minimum = 1, Maximum = 100000, Value = 5000, ThousandsSeparator = true, Width = 110 };
    private readonly TextBox _txtFile = new() { Dock = DockStyle.Fill };
    private readonly Button _btnBrowse = UiBuilders.CreateSecondaryButton(L.T(S.CommonBrowse)), _btnView = UiBuilders.CreateSecondaryButton(L.T(S.IntegrationViewFile));
    /// <summary>
    /// `DropDown` style lets the user type an encoding name that is not in the list, as well as
    /// pick one.
    /// </summary>
    private readonly ComboBox _cboEncoding = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
    private readonly CheckBox _chkJsonLines = new() { Text = L.T(S.IntegrationJsonLines), AutoSize = true };
    private readonly TextBox _txtJsonPath = new() { Dock = DockStyle.Fill, PlaceholderText = S.IntegrationJsonPathPlaceholder };
    private readonly ComboBox _cboDelimiter = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
    /// <summary>
    /// `MaxLength` of 1 keeps the CSV quote to a single character.
    /// </summary>
    private readonly TextBox _txtQuote = new() { Dock = DockStyle.Fill, Text = S.CsvDefaultQuote, MaxLength = 1 };
    private readonly CheckBox _chkHeader = new() { Text = L.T(S.IntegrationFirstRowHeader), AutoSize = true, Checked = true };
    private readonly TextBox _txtNull = new() { Dock = DockStyle.Fill, PlaceholderText = S.NullPlaceholder };
    private readonly Button _btnReadStructure = UiBuilders.CreatePrimaryButton(L.T(S.IntegrationReadStructure));
    /// <summary>
    /// Declared with `null!`, so they count as non-null without being set here; reading them before
    /// they are assigned would yield null.
    /// </summary>
    private GroupBox _grpDb = null!, _grpFile = null!, _grpJson = null!, _grpCsv = null!;
    private Control _rowEncoding = null!, _rowSheet = null!;
    private readonly ComboBox _cboSheet = new() { Dock = DockStyle.Fill };
    // ---- HL7 / FHIR -----------------------------------------------------
    private readonly bool _health;   // this panel's role: HL7/FHIR vs DB
    private readonly ComboBox _cboFormat = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _cboHlInput = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _txtPattern = new() { Dock = DockStyle.Fill, Text = S.IntegrationDefaultPattern };
    private readonly CheckBox _chkRecursive = new() { Text = L.T(S.IntegrationRecursive), AutoSize = true };
    private readonly TextBox _txtMessageColumn = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _cboRowPer = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
    private readonly Hl7InspectorControl _inspector = new() { Dock = DockStyle.Fill };
    private Control _rowPattern = null!;
    private readonly ComboBox _cboFhirVersion = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private Control _rowFhirVersion = null!;
    private Label _lblFile = null!;
    // ---- mapping ----
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToResizeRows = false,
        RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        BackgroundColor = SystemColors.Window,
        BorderStyle = BorderStyle.FixedSingle,
        EditMode = DataGridViewEditMode.EditOnEnter
    };
    // ---- preview -----------------------------------------------------
    private readonly HighlightPreview _preview = new() { Dock = DockStyle.Fill };
    private readonly Label _lblPreview = new() { AutoSize = true, Padding = new Padding(4, 7, 4, 0) };
    /// <summary>
    /// Preview results start as an empty array rather than null, and `_previewIndex` selects one
    /// entry from them.
    /// </summary>
    private IReadOnlyList<IntegrationPreviewItem> _previewItems = Array.Empty<IntegrationPreviewItem>();
    private int _previewIndex;
    private List<IntegrationSourceField> _sourceFields = new();
    // ---- destination ----
    private readonly ComboBox _cboDestKind = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Panel _destFields = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    /// <summary>
    /// Both maps compare keys case-insensitively, so looking up a destination field under a
    /// different casing finds the same editor or row.
    /// </summary>
    private readonly Dictionary<string, Control> _destEditors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Control> _destRows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one destination per kind.
    /// </summary>
    private readonly Dictionary<IntegrationDestinationKind, IntegrationDestination> _destByKind = new();
    private readonly ComboBox _cboEndpoint = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private List<EndpointProfile> _endpointProfiles = new();
    private string _endpointActive = System.Guid.Empty.ToString();
    private IntegrationDestination? _endpointBase = new();
    private IntegrationDestination _endpointView = new();
    private bool _endpointLoading;
    private List<ConnectionProfile> _allProfiles = new();
    private IntegrationDestinationKind _currentKind;
    private readonly DataGridView _gridHeaders = CreateGrid(), _gridQuery = CreateGrid();
    private GroupBox _grpHeaders = null!, _grpQuery = null!;
    // ---- error handling ----
    private readonly ComboBox _cboOnError = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _cboResume = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Name = S.IntegrationResumeName };
    /// <summary>
    /// Error cap ranges from 1 to 1,000,000 and starts at 100.
    /// </summary>
    private readonly NumericUpDown _numMaxErrors = new() { Minimum = 1, Maximum = 1000000, Value = 100, ThousandsSeparator = true, Width = 110 };
    private readonly CheckBox _chkLogDetails = new() { Text = L.T(S.IntegrationLogDetails), AutoSize = true };
    /// <summary>
    /// Unlike the other counters, the minimum here is 0, and the control starts at 0.
    /// </summary>
    private readonly NumericUpDown _numLimit = new() { Minimum = 0, Maximum = 2000000000, Value = 0, ThousandsSeparator = true, Width = 110 };
    // grouped steps, a tab each; the run buttons sit below.
    private readonly TabControl _steps = new ShellTabControl { Dock = DockStyle.Fill };
    private readonly Button _btnPreview = UiBuilders.CreateSecondaryButton(L.T(S.IntegrationPreview)),
        _btnTest = UiBuilders.CreateSecondaryButton(L.T(S.CommonTest)),
        _btnSample = UiBuilders.CreateSecondaryButton(L.T(S.IntegrationSample)),
        _btnRun = UiBuilders.CreatePrimaryButton(S.RunGlyph + L.T(S.IntegrationRun)),
        _btnRetry = UiBuilders.CreateSecondaryButton(L.T(S.IntegrationRetryErrors));
    /// <summary>
    /// Sample size ranges from 1 to 1,000 and starts at 5.
    /// </summary>
    private readonly NumericUpDown _numSample = new() { Minimum = 1, Maximum = 1000, Value = 5, Width = 56 };
    private string? _lastErrorFile;
    private readonly RichTextBox _log = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        BackColor = Color.FromArgb(30, 30, 36),
        ForeColor = Color.Gainsboro,
        Font = new Font(S.MonoFont, 9f),
        BorderStyle = BorderStyle.None,
        WordWrap = false
    };
    private readonly ToolTip _tips = new();
    // ---- state -------------------------------------------------------
    public event Action<string>? StatusChanged;
    /// <summary>
    /// Acts as the busy marker as well as the cancellation handle: `IsBusy` stays true for as long
    /// as this is non-null.
    /// </summary>
    private CancellationTokenSource? _cts;
    public bool IsBusy => _cts is not null;
    private string? _currentFile;
    private RunStatus _runStatus = new();
    public string RunTitle => L.T(_health ? S.IntegrationHealthTitle : S.IntegrationPullTitle);
    public event Action<RunStatus>? RunStatusChanged;

    /// <summary>
    /// Does nothing when no run is held or when cancellation was already requested, so pressing
    /// cancel twice logs the orange notice only once.
    /// </summary>
    public void CancelRunning()
    {
        if (_cts is null || _cts.IsCancellationRequested) return;
        _cts.Cancel();
        AppendLog(L.T(S.IntegrationPullCancelRequested), Color.Orange);
    }

    /// <summary>
    /// `health` defaults to false, which builds the database role; passing true builds the HL7/FHIR
    /// role.
    /// </summary>
    public IntegrationPanel(IProfileService profiles, DorvaRo.Application.Services.Integration.IIntegrationService service,
        IIntegrationDestinationFactory destinations, IIntegrationSecrets secrets, IProviderFactory factory,
        IAppSettings settings, ILicenseService license, ISyncHistory history, bool health = false)
    {
        _health = health;
        _profiles = profiles;
        _service = service;
        _destinations = destinations;
        _secrets = secrets;
        _settings = settings;
        _factory = factory;
        _license = license;
        _history = history;
        // Assigned before `BuildMainLayout` so that the layout code finds the picker already
        // constructed.
        _dbSource = new SourcePickerControl(factory) { KeyOptional = true };

        // The layout must exist first, because the next three steps work on controls that it
        // creates and places.
        BuildMainLayout();
        UpdateSourceVisibility();
        // Starts with the default destination kind and a fresh, empty destination.
        LoadDestination(default, new IntegrationDestination());
        ApplyLicenseGate();
        // The ready message depends on the panel's role.
        AppendLog(L.T(health ? S.IntegrationHealthReady : S.IntegrationPullReady), Color.LightSkyBlue);
    }

    private void BuildMainLayout()
    {
        // The toolbar holds New, Open and Save, then separators, then the schedule copy items.
        var toolbar = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(16, 16)
        };
        var btnNew = new ToolStripButton(L.T(S.CommonNew), IconFactory.NewFileIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        var btnOpen = new ToolStripButton(L.T(S.CommonOpen), IconFactory.FolderIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        var btnSave = new ToolStripButton(L.T(S.CommonSave), IconFactory.DiskIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        // Attaches the handlers to the toolbar buttons.
        btnNew.Click += ResetSession;
        btnOpen.Click += OnRetryClick;
        btnSave.Click += OnCancelClick;
        toolbar.Items.AddRange(new ToolStripItem[] { btnNew, btnOpen, btnSave });
        UiBuilders.AddSeparators(toolbar);
        // Passes `GetCurrentFile` as a delegate, so the menu items read the current file when they
        // are clicked rather than when they are built.
        toolbar.Items.AddRange(ScheduleHelper.CreateCopyMenuItems(this, GetCurrentFile, S.IntegrationJobTitle, S.IntegrationPanelKey, LogInfo));

        // one tab per step
        _steps.TabPages.Add(new TabPage(S.StepPrefix1 + L.T(S.IntegrationStepSource)) { Padding = new Padding(3) });
        // Tabs are filled by index below, so indexes 0, 1 and 2 must follow this order of `Add`
        // calls.
        _steps.TabPages.Add(new TabPage(S.StepPrefix2 + L.T(S.IntegrationStepMapping)) { Padding = new Padding(3) });
        _steps.TabPages.Add(new TabPage(S.StepPrefix3 + L.T(S.CommonDestination)) { Padding = new Padding(3) });
        _steps.TabPages[0].Controls.Add(BuildFormPanel());
        _steps.TabPages[1].Controls.Add(BuildFieldMapView());
        _steps.TabPages[2].Controls.Add(BuildLayout());

        var actions = UiBuilders.CreateFlowPanel(DockStyle.Bottom);
        actions.Controls.AddRange(new Control[] { _btnPreview, _btnTest, _btnSample, _numSample, _btnRun, _btnRetry });
        // Realigns the sample box now and again whenever its size changes.
        _numSample.SizeChanged += OnLayoutChanged;
        AlignSampleControl();

        _tips.SetToolTip(_btnPreview, L.T(S.IntegrationPreviewTip));
        _tips.SetToolTip(_btnTest, L.T(S.IntegrationTestTip));
        _tips.SetToolTip(_btnSample, L.T(S.IntegrationSampleTip));
        _tips.SetToolTip(_numSample, L.T(S.IntegrationSampleTip));
        _tips.SetToolTip(_btnRetry, L.T(S.IntegrationRetryTip));

        // WinForms docks the control added last first, so the action row takes the bottom edge,
        // the divider sits above it, and `_steps` fills the remaining space.
        var stepsHost = new Panel { Dock = DockStyle.Fill };
        var divider = new Panel { Dock = DockStyle.Bottom, Height = 9, Padding = new Padding(8, 4, 8, 4) };
        // The inner panel draws a thin grey line inside the divider's padding.
        divider.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(176, 184, 198) });
        stepsHost.Controls.Add(_steps);
        stepsHost.Controls.Add(divider);
        stepsHost.Controls.Add(actions);

        // The log's export strip is added after the log and so is docked first, and the log fills
        // the rest.
        var logHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 8) };
        logHost.Controls.Add(_log);
        // `BuildSummaryLines` is passed as a delegate, and the export file name depends on the
        // panel's role.
        logHost.Controls.Add(ExportHelper.BuildToolStrip(_log, _health ? S.IntegrationHealthLogName : S.IntegrationPullLogName, BuildSummaryLines));

        // Each role uses its own key, so the two roles save separate log heights. A default of 170
        // is written only when no height is saved, which leaves a stored height unchanged.
        string heightKey = _health ? S.HealthPanelKey : S.IntegrationPanelKey;
        if (!_settings.Current.PanelLogHeights.ContainsKey(heightKey))
            _settings.Current.PanelLogHeights[heightKey] = 170;

        // The splitter is added before the toolbar, so the toolbar docks to the top first and the
        // splitter fills what remains.
        Controls.Add(LogSplitter.CreateLogSplitter(stepsHost, logHost, _settings, heightKey, false, false));
        Controls.Add(toolbar);

        // Connects the action buttons to their async handlers once the layout is complete.
        _btnPreview.Click += OnValidateAsync;
        _btnTest.Click += OnLoadAsync;
        _btnSample.Click += OnSendSampleAsync;
        _btnRun.Click += OnSendAllAsync;
        _btnRetry.Click += OnRefreshAsync;
    }
}
