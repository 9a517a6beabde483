/*
 * Defines the job editor window: its services, state and controls, with the whole layout built in
 * the constructor. The constructor fills the type, mode and format combos and wires events to the
 * action methods in the other parts of the class. It assembles a left panel with the jobs folder
 * and file list, a scrolling right panel with the job groups, a toolbar, and a log below a
 * splitter. Profiles are loaded when the form loads, and only then is the list filled and a new
 * job shown. _loading guards list changes made in code, and _cts and _closing coordinate a running
 * job with cancel and close.
 */
using App.Buttons;
using DorvaRo.Application.Cli;
using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;

namespace App.ColumnMappingUi;

/// <summary>
/// Job editor: a list of files from the configured folder, a form with the
/// job definition, and buttons to open/save/run.
/// </summary>
internal sealed partial class JobEditorForm : Form
{
    /// <summary>
    /// Source of connection profiles. It is read at load and again each time the postback settings
    /// dialog opens.
    /// </summary>
    private readonly IProfileService _profiles;
    /// <summary>
    /// Passed to both pickers, and used to get a data provider for the field-mapping preview.
    /// </summary>
    private readonly IProviderFactory _factory;
    /// <summary>
    /// Stores the jobs folder, and supplies the environments and webhook defaults.
    /// </summary>
    private readonly IAppSettings _settings;
    /// <summary>
    /// Runs a collected definition on a worker thread in RunAsync.
    /// </summary>
    private readonly JobRunner _runner;
    /// <summary>
    /// Controls whether jobs may run, and handles the maintenance grace period check.
    /// </summary>
    private readonly ILicenseService _license;
    /// <summary>
    /// Optional services. ConfigurePostback refuses to open its dialog unless both are present.
    /// </summary>
    private readonly IIntegrationDestinationFactory? _destinations;
    private readonly IIntegrationSecrets? _secrets;

    /// <summary>
    /// The folder shown in the list. New jobs are saved here, and it moves to the directory of a
    /// file opened from elsewhere.
    /// </summary>
    private string _folder;
    /// <summary>
    /// Full path of the open job file, or null for an unsaved job. SaveJob writes to it, DeleteFile
    /// removes it and CopyCli needs it.
    /// </summary>
    private string? _currentFile;
    /// <summary>
    /// True while code changes the list, so the SelectedIndexChanged handler does not call
    /// OpenSelected.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Records that a close was turned into a cancel, so RunAsync closes the form when the run
    /// ends.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Non-null only while a job runs. Cancel and Closing use it to tell whether a run is active.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Supported profiles loaded in OnLoadAsync, used to match endpoint profiles when a job is
    /// applied. It stays empty until loading succeeds.
    /// </summary>
    private List<ConnectionProfile> _allProfiles = [];
    // Obfuscation exclude list: columns dismissed in the mapping dialog.
    private Dictionary<string, string>? _ofuscarCampos;
    /// <summary>
    /// The source picker shows the Where filter. The destination picker hides it, shows the key
    /// column and makes the key optional.
    /// </summary>
    private readonly SourcePickerControl _source;
    private readonly SourcePickerControl _dest;
    /// <summary>
    /// Validate sets these markers and clears them at the start of each check.
    /// </summary>
    private readonly ErrorProvider _errors = new() { BlinkStyle = ErrorBlinkStyle.NeverBlink };
    /// <summary>
    /// The order here fixes each type's index in the type combo. Apply and CurrentType translate
    /// between index and type through this array.
    /// </summary>
    private static readonly (string Label, JobType Type)[] Types =
    [
        (L.JBT, JobType.Export), (L.SYNC, JobType.Sync), (L.JBM, JobType.Insert),
        (L.DATAGEN, JobType.Clone), (L.JBS, JobType.Status),
        (L.JBI, JobType.Send), (L.JBR, JobType.Replicate)
    ];
    /// <summary>
    /// Collect splits the email box on either character.
    /// </summary>
    private static readonly char[] EmailSeparators = [';', ','];

    private readonly TextBox _txtFolder = new() { Dock = DockStyle.Fill, ReadOnly = true };
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _nome = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _tipo = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _mode = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _btnPostback = UiBuilders.CreateIconButton(L.JB_POSTBACK);
    private PostbackOptions? _postback;
    private readonly GroupBox _grpDst = new() { Text = L.T(L.JB_DESTINATION), Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8) };
    private readonly GroupBox _grpExp = new() { Text = L.T(L.JB_EXPORT_GROUP), Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8) };
    private readonly ComboBox _format = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _diretory = new() { Dock = DockStyle.Fill };
    private readonly Button _diretoryBrowse = new() { Text = L.BROWSE, Width = 30 };
    private readonly GroupBox _grpSend = new() { Text = L.T(L.JB_SEND), Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8) };
    private readonly GroupBox _grpSrc = new() { Text = L.T(L.JB_SOURCE_GROUP), Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8) };
    private readonly TextBox _integrationFile = new() { Dock = DockStyle.Fill, PlaceholderText = L.JB_INTEGRATION_HINT };
    private readonly Button _integrationBrowse = new() { Text = L.BROWSE, Width = 30 };
    /// <summary>
    /// Accepts 0 to 2,000,000,000, and Apply clamps stored values into that range.
    /// </summary>
    private readonly NumericUpDown _maxRecords = new() { Dock = DockStyle.Fill, Minimum = 0, Maximum = 2000000000, Increment = 1000, ThousandsSeparator = true };
    private readonly TextBox _file = new() { Dock = DockStyle.Fill };
    private readonly Label _lblDefinitionHint = new() { Dock = DockStyle.Fill, ForeColor = Color.Gray, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(L.UiFont, 8.25f) };
    /// <summary>
    /// Assigned in the constructor. Pages collapses its row 2 for replicator jobs.
    /// </summary>
    private TableLayoutPanel _defGrid = default!;
    /// <summary>
    /// Defaults to 10,000 and is limited to 100..1,000,000. Apply clamps stored values to these
    /// bounds.
    /// </summary>
    private readonly NumericUpDown _pageSize = new()
    { Dock = DockStyle.Fill, Minimum = 100, Maximum = 1000000, Increment = 1000, Value = 10000, ThousandsSeparator = true };
    private readonly NumericUpDown _writers = UiBuilders.CreateNumericUpDown();
    private readonly CheckBox _chkTempStaging = new() { Text = L.T(L.JB_TEMP_STAGING), AutoSize = true };
    private readonly CheckBox _chkAdvanceIdentity = new() { Text = L.T(L.JB_ADVANCE_IDENTITY), AutoSize = true };
    private readonly CheckBox _chkOfuscar = new() { Text = L.T(L.JB_OBFUSCATE), AutoSize = true };
    private readonly Button _btnMapFields = UiBuilders.CreateSecondaryButton(L.T(L.JB_OB_MAP));
    private readonly Label _lblMapFields = new() { AutoSize = true, ForeColor = Color.Gray, Anchor = AnchorStyles.Left, Margin = new Padding(8, 0, 0, 0) };
    private readonly CheckBox _chkEmail = new() { Text = L.T(L.JB_EMAIL_NOTIFY), AutoSize = true };
    private readonly TextBox _email = new() { Dock = DockStyle.Fill };
    private readonly CheckBox _chkWebhook = new() { Text = L.T(L.JB_WEBHOOK_NOTIFY), AutoSize = true };
    private readonly TextBox _hookOk = new() { Dock = DockStyle.Fill };
    private readonly TextBox _hookFail = new() { Dock = DockStyle.Fill };
    private readonly Label _lblModeRow = new()
    { Text = L.T(L.JB_SYNC_MODE), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill };
    /// <summary>
    /// Assigned in the constructor. Pages collapses its row 2 for every type except Sync.
    /// </summary>
    private TableLayoutPanel _genGrid = default!;
    private readonly Label _lblCurrentFile = new()
    { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray };

    private readonly ToolStripButton _btnOpen = new(L.T(L.JB_BTN_OPEN), IconFactory.FolderIcon());
    private readonly ToolStripButton _btnNew = new(L.T(L.JB_BTN_NEW));
    private readonly ToolStripButton _btnSave = new(L.T(L.JB_BTN_SAVE), IconFactory.DiskIcon());
    private readonly ToolStripButton _btnDelete = new(L.T(L.JB_BTN_DELETE));
    private readonly ToolStripButton _btnRun = new(L.T(L.JB_BTN_RUN));
    /// <summary>
    /// Starts disabled, and only SetBusy(true) enables it.
    /// </summary>
    private readonly ToolStripButton _btnCancel = new(L.T(L.JB_BTN_CANCEL)) { Enabled = false };
    private readonly ToolStripButton _btnCopy = new(L.T(L.JB_BTN_CLI));
    private readonly RichTextBox _log = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        BackColor = Color.FromArgb(30, 30, 36),
        ForeColor = Color.Gainsboro,
        Font = new Font(L.MonoFont, 8.5f),
        BorderStyle = BorderStyle.None
    };

    /// <summary>
    /// Only stores the services and builds the controls. Apart from the jobs folder path taken from
    /// settings, nothing is read here; profiles and the file list are loaded in OnLoadAsync.
    /// </summary>
    public JobEditorForm(IProfileService profiles, IProviderFactory factory,
        IAppSettings settings, JobRunner runner, ILicenseService license,
        IIntegrationDestinationFactory? destinations = null,
        IIntegrationSecrets? secrets = null)
    {
        _destinations = destinations;
        _secrets = secrets;
        _profiles = profiles;
        _factory = factory;
        _settings = settings;
        _runner = runner;
        _license = license;
        _source = new SourcePickerControl(factory);
        _dest = new SourcePickerControl(factory) { ShowWhere = false, ShowKey = true, KeyOptional = true };
        _folder = ScheduleHelper.GetJobsFolder(settings.Current.JobsFolder);

        Text = L.T(L.JB_TITLE);
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(980, 720);
        Size = new Size(1060, 896);
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        // Items are added in the same order as Types, JobDefinition.SyncModeNames and Formats, so
        // a selected index indexes those arrays directly.
        foreach (var (label, _) in Types)
            _tipo.Items.Add(L.T(label));
        foreach (var sync in JobDefinition.SyncModeNames)
            _mode.Items.Add(sync);
        foreach (var fmt in Formats)
            _format.Items.Add(fmt);
        // These indexes are set before any handler is attached, so no handler runs yet. Pages is
        // called once at the end of the constructor.
        _tipo.SelectedIndex = 0;
        _mode.SelectedIndex = 0;
        _format.SelectedIndex = 0;
        _nome.PlaceholderText = L.T(L.JB_NAME_HINT);
        _diretory.PlaceholderText = L.T(L.JB_EXPORT_DIRECTORY);
        _file.PlaceholderText = L.T(L.JB_EXPORT_FILE);
        _email.PlaceholderText = L.T(L.JB_EMAIL_HINT);
        _tipo.SelectedIndexChanged += (_, _) => Pages();
        // Picker notices go to the log, in red for errors and green otherwise.
        _source.Notify += (m, err) => Info(m, err ? Color.OrangeRed : Color.LightGreen);
        _dest.Notify += (m, err) => Info(m, err ? Color.OrangeRed : Color.LightGreen);
        // Only selection changes made by the user open a job, because code that changes the list
        // sets _loading first.
        _list.SelectedIndexChanged += (_, _) => { if (!_loading) OpenSelected(); };
        _diretoryBrowse.Click += (_, _) => Browse(_diretory);
        _integrationBrowse.Click += (_, _) => BrowseIntegration();
        var maxHint = new ToolTip();
        maxHint.SetToolTip(_maxRecords, L.T(L.JB_MAX_RECORDS_HINT));
        // Typing in the definition path clears its required-field marker.
        _integrationFile.TextChanged += (_, _) => _errors.SetError(_integrationFile, "");
        _btnOpen.Click += (_, _) => OpenFile();
        _btnNew.Click += (_, _) => NewJob();
        _btnSave.Click += (_, _) => SaveJob();
        _btnDelete.Click += (_, _) => DeleteFile();
        // The handler is async void, and RunAsync reports its own errors through the log and
        // message boxes.
        _btnRun.Click += async (_, _) => await RunAsync();
        _btnCancel.Click += (_, _) => Cancel();
        _btnCopy.Click += (_, _) => CopyCli();
        _chkEmail.CheckedChanged += (_, _) => _email.Enabled = _chkEmail.Checked;
        _hookOk.PlaceholderText = _hookFail.PlaceholderText = L.T(L.JB_WEBHOOK_URL);
        // Passing true makes switching webhooks on fill blank URLs from the settings defaults.
        _chkWebhook.CheckedChanged += (_, _) => Webhook(true);
        // Closing intercepts a close while a job is running.
        FormClosing += Closing;

        // Jobs list on the left.
        var left = new Panel { Dock = DockStyle.Left, Width = 260, Padding = new Padding(6) };
        // A read-only folder box plus a narrow browse button that calls ChangeFolder.
        var folderRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 28,
            ColumnCount = 2
        };
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30f));
        var folderBrowse = new Button { Text = L.BROWSE, Dock = DockStyle.Fill };
        folderBrowse.Click += (_, _) => ChangeFolder();
        folderRow.Controls.Add(_txtFolder, 0, 0);
        folderRow.Controls.Add(folderBrowse, 1, 0);
        _txtFolder.Text = _folder;
        var leftHeader = new Label
        {
            Text = L.JB_LIST,
            Dock = DockStyle.Top,
            Height = 28,
            Padding = new Padding(6, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font(L.UiFont, 9f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = UiBuilders.BrandNavy
        };
        // Docked controls are laid out in reverse order of adding. The header added last sits at
        // the top, the folder row below it, and the list fills the rest.
        left.Controls.Add(_list);
        left.Controls.Add(folderRow);
        left.Controls.Add(leftHeader);

        // Form on the right.
        var conn = new GroupBox { Text = L.T(L.JB_FIELDS), Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8) };
        // Four rows: name, type, sync mode with the postback button, and current file.
        _genGrid = GridTable(4);
        Row(_genGrid, 0, L.T(L.JB_FIELD_NAME), _nome);
        Row(_genGrid, 1, L.T(L.JB_FIELD_TYPE), _tipo);
        // The mode row is built by hand instead of with Row so that Pages can hide _lblModeRow
        // together with the combo.
        _genGrid.Controls.Add(_lblModeRow, 0, 2);
        UiBuilders.ApplyInputLayout(_mode);
        _genGrid.Controls.Add(_mode, 1, 2);
        _genGrid.Controls.Add(_btnPostback, 2, 2);
        var hint = new ToolTip();
        hint.SetToolTip(_btnPostback, L.T(L.JB_POSTBACK_HINT));
        _btnPostback.Click += async (_, _) => await ConfigurePostback();
        // The postback button shows only when the mode row is visible and Postback mode is
        // selected. Pages applies the same rule when the type changes.
        _mode.SelectedIndexChanged += (_, _) => _btnPostback.Visible = _mode.Visible && IsPostbackMode;
        _lblModeRow.Margin = new Padding(0, 0, 6, 0);
        // Current job file, under the Sync mode row.
        Row(_genGrid, 3, L.T(L.JB_FIELD_CURRENT_FILE), _lblCurrentFile);
        conn.Controls.Add(_genGrid);

        var srcGrp = _grpSrc;
        srcGrp.Controls.Add(_source);

        // Integration and replicator jobs collapse to a file picker plus an optional cap on records per run.
        _defGrid = GridTable(3);
        // Row 0 holds the definition path and browse button, row 1 a hint label, and row 2 the
        // max-records box that Pages hides for replicators.
        Row(_defGrid, 0, L.T(L.JB_INTEGRATION_FILE), _integrationFile, _integrationBrowse);
        Row(_defGrid, 1, L.AI_LABEL, _lblDefinitionHint);
        Row(_defGrid, 2, L.T(L.JB_MAX_RECORDS), _maxRecords);
        _grpSend.Controls.Add(_defGrid);
        _grpDst.Controls.Add(_dest);
        var expGrid = GridTable(3);
        Row(expGrid, 0, L.T(L.JB_EXPORT_FORMAT), _format);
        Row(expGrid, 1, L.T(L.JB_EXPORT_DIRECTORY), _diretory, _diretoryBrowse);
        Row(expGrid, 2, L.T(L.JB_EXPORT_FILE), _file);
        _grpExp.Controls.Add(expGrid);
        var opts = new GroupBox { Text = L.T(L.JB_OPTIONS), Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8) };
        var optGrid = GridTable(9);
        Row(optGrid, 0, L.T(L.APP_ROWS), UiBuilders.CreateNumericRangeRow(_pageSize, _writers));
        Row(optGrid, 1, L.AI_LABEL, _chkTempStaging);
        Row(optGrid, 2, L.AI_LABEL, _chkAdvanceIdentity);
        var ofuscarRow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0),
            Anchor = AnchorStyles.Left
        };
        _chkOfuscar.Anchor = AnchorStyles.Left;
        _chkOfuscar.Margin = new Padding(0, 5, 12, 0);
        _btnMapFields.Height = 26;
        _btnMapFields.Width = Math.Max(130, _btnMapFields.Width);
        _btnMapFields.Margin = new Padding(0, 1, 0, 1);
        _lblMapFields.Margin = new Padding(8, 7, 0, 0);
        ofuscarRow.Controls.AddRange([_chkOfuscar, _btnMapFields, _lblMapFields]);
        optGrid.Controls.Add(new Label { Margin = new Padding(0) }, 0, 3);
        optGrid.Controls.Add(ofuscarRow, 1, 3);
        optGrid.SetColumnSpan(ofuscarRow, 2);
        _btnMapFields.Click += async (_, _) => await MapFields();
        _chkOfuscar.CheckedChanged += (_, _) => RefreshObfuscation();
        Row(optGrid, 4, L.AI_LABEL, _chkEmail);
        Row(optGrid, 5, L.T(L.JB_EMAIL), _email);
        Row(optGrid, 6, L.AI_LABEL, _chkWebhook);
        Row(optGrid, 7, L.T(L.JB_WEBHOOK_OK), _hookOk);
        Row(optGrid, 8, L.T(L.JB_WEBHOOK_FAIL), _hookFail);
        opts.Controls.Add(optGrid);

        // The top-docked groups are added in reverse, so they appear in order: general fields,
        // source, destination, export, send, then options.
        var right = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(8) };
        right.Controls.Add(opts);
        right.Controls.Add(_grpSend);
        right.Controls.Add(_grpExp);
        right.Controls.Add(_grpDst);
        right.Controls.Add(srcGrp);
        right.Controls.Add(conn);

        // Toolbar: icon + text buttons.
        var tools = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(16, 16)
        };
        // Each toolbar button shows its icon and text, with magenta treated as transparent in the
        // icons.
        foreach (var tb in new[] { _btnOpen, _btnNew, _btnSave, _btnDelete, _btnRun, _btnCancel, _btnCopy })
        {
            tb.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            tb.ImageTransparentColor = Color.Magenta;
        }
        _btnOpen.ToolTipText = L.T(L.JB_BTN_OPEN_TIP);
        _btnSave.ToolTipText = L.T(L.JB_BTN_SAVE_TIP);
        _btnRun.ToolTipText = L.T(L.JB_BTN_RUN_TIP);
        // The last two buttons are created inline. One opens ScheduleHelper's copy dialog for the
        // current file; the other opens TaskForm as a modal dialog.
        tools.Items.AddRange(
        [
            _btnOpen, new ToolStripSeparator(),
            _btnNew, _btnSave, _btnDelete, new ToolStripSeparator(),
            _btnRun, _btnCancel, new ToolStripSeparator(), _btnCopy,
            new ToolStripButton(L.T(L.JB_LICENSE_BTN), IconFactory.RefreshIcon(),
                (_, _) => ScheduleHelper.ShowCopyDialog(this, _currentFile, null, null))
            {
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T(L.JB_LICENSE_TIP)
            },
            new ToolStripButton(L.T(L.APP_BTN_RESTART), IconFactory.TableIcon(), (_, _) =>
            {
                using var tasks = new TaskForm();
                tasks.ShowDialog(this);
            })
            {
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T(L.JB_RESTART_TIP)
            }
        ]);
        UiBuilders.AddSeparators(tools);

        var logPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };
        logPanel.Controls.Add(_log);
        // LogContext is passed as a callback, so the source, destination and file lines are built
        // when the toolbar calls it, not at construction.
        logPanel.Controls.Add(ExportHelper.BuildToolStrip(_log, L.JB_COPY_LOG, LogContext));

        tools.Dock = DockStyle.Fill;
        tools.Margin = new Padding(0);
        tools.BackColor = BackColor;
        // The row height equals the left panel's top padding plus the header height, so the
        // toolbar lines up with the list header. The second row is a 2px BrandNavy rule.
        var toolsRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = left.Padding.Top + leftHeader.Height,
            Padding = new Padding(0, left.Padding.Top, 0, 0),
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0)
        };
        toolsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        toolsRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        toolsRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 2f));
        toolsRow.Controls.Add(tools, 0, 0);
        toolsRow.Controls.Add(new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = UiBuilders.BrandNavy }, 0, 1);

        var splitHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(3) };
        // The splitter puts the job panel above the log. It receives the settings and the
        // "JobEditor" key.
        splitHost.Controls.Add(LogSplitter.CreateLogSplitter(right, logPanel, _settings, "JobEditor", false, false));
        var main = new Panel { Dock = DockStyle.Fill };
        main.Controls.Add(splitHost);
        main.Controls.Add(toolsRow);

        // main is added before left, so left docks first and main fills the space that remains.
        Controls.Add(main);
        Controls.Add(left);
        // Sets the initial visibility for index 0 of Types, which is Export.
        Pages();
        _email.Enabled = _chkEmail.Checked;
        UpdateCurrentFileLabel();
        Load += OnLoadAsync;
    }

    /// <summary>
    /// async void Load handler. It keeps only profiles whose type is supported and hands them to
    /// both pickers with the effective environments. A failure is shown in a message box, and the
    /// list and new job are still set up afterwards. _allProfiles stays empty if the fetch itself
    /// failed.
    /// </summary>
    private async void OnLoadAsync(object? sender, EventArgs e)
    {
        try
        {
            _allProfiles = (await _profiles.GetAllAsync()).Where(p => DatabaseTypeInfo.IsSupported(p.Type)).ToList();
            var env = _settings.Current.EffectiveEnvironments;
            _source.SetProfiles(_allProfiles, env);
            _dest.SetProfiles(_allProfiles, env);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, L.T(L.ERROR), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        ListJobs();
        // NewJob runs after ListJobs and clears any selection under _loading, so the form opens on
        // a blank, unsaved Sync job.
        NewJob();
    }
}
