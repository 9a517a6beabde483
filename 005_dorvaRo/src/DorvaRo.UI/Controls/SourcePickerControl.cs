using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using System.ComponentModel;
using App.Buttons;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using System.Threading.Tasks;

namespace DorvaRo.UI.Controls;

/// <summary>
/// A reusable "from which table / view / query and by which key" control.
/// Shared by several flows, so the places stay consistent and a source change
/// means editing one place.
///
/// Table/Column dependence: choose a connection, then Table (or view) or Query —
/// the column dropdown below auto-fills from the source.
/// </summary>
public sealed class SourcePickerControl : UserControl
{
    private static readonly (SourceKind Kind, string Text)[] Kinds =
    [
        (SourceKind.Table, L.T(Loc.SourcePickerControl_Kinds_Table)),
        (SourceKind.View, L.T(Loc.SourcePickerControl_Kinds_View)),
        (SourceKind.Query, L.T(Loc.SourcePickerControl_Kinds_Query))
    ];

    private readonly IProviderFactory _factory;
    private readonly ProfileComboBox _cboConn = new();
    private readonly ComboBox _cboKind = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _cboObject = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
    private readonly TextBox _txtQuery = new() { Dock = DockStyle.Fill, Multiline = true, Height = 56, ScrollBars = ScrollBars.Vertical, Font = new Font(L.LogFontFamily(), 9) };
    private readonly ComboBox _cboKey = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
    private readonly CheckBox _chkWhere = new() { Text = L.T(Loc.SourcePickerControl_chkWhere_Text), AutoSize = true };
    private readonly TextBox _txtWhere = new() { Dock = DockStyle.Fill, Enabled = false };
    private readonly Button _btnLoadTables = UiBuilders.CreateSecondaryButton(L.T(Loc.Shared_FetchTables));
    private readonly Button _btnLoadCols = UiBuilders.CreateIconButton(Loc.Shared_FetchOptions);
    private readonly Button _btnEditQuery = UiBuilders.CreateIconButton("");
    private readonly ToolTip _tips = new();

    // The looks-busy bar shown while the source tables are being fetched.
    private readonly ProgressBar _busyBar = new()
    {
        Style = ProgressBarStyle.Marquee,
        MarqueeAnimationSpeed = 30,
        Dock = DockStyle.Fill,
        Margin = new Padding(0)
    };
    private readonly Button _btnBusyCancel = new()
    {
        Text = L.T(Loc.Sql_Navigator_StatusClear), // Cancel
        Width = 80,
        Dock = DockStyle.Right,
        Margin = new Padding(6, 0, 0, 0)
    };
    private Panel _busyRow = null!;
    private readonly ErrorProvider _errors = new() { BlinkStyle = ErrorBlinkStyle.NeverBlink };
    // Each input gets its own row so they always line up.
    private TableLayoutPanel _rows = null!;
    private Control _queryRow = null!;
    private Control _keyRow = null!;
    private int _keyRowH = RowRow; // measured at startup from the key row
    private Control _whereRow = null!;
    private CancellationTokenSource? _busy;
    private bool _showKey = true;
    private bool _showWhere = true;
    private bool _noSqlMode; // current source profile is NoSQL — SQL-only inputs are hidden
    private const int QueryRowH = 62; // multiline query box only
    private const int RowRow = 30; // connection / sources / key / WHERE
    private const int BusyRowH = 28; // progress bar + cancel button
    // Delays the busy row so a quick fetch never flashes it.
    private readonly System.Windows.Forms.Timer _busyDelay = new() { Interval = 250 };

    /// <summary>Show/hide the WHERE input.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowWhere
    {
        get => _showWhere;
        set { _showWhere = value; ApplyRowVisibility(); }
    }

    /// <summary>Show/hide the 'id column' input.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowKey
    {
        get => _showKey;
        set { _showKey = value; ApplyRowVisibility(); }
    }
    // The NoSQL collections provider registry. Optional: a SQL-only host never sets
    // it and the control stays a plain SQL picker.
    /// <summary>The NoSQL collections provider registry; optional — SQL-only hosts leave it unset.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public INoSqlConnectorFactory? NoSqlConnectors { get; set; }

    /// <summary>True while the selected source profile is a supported NoSQL kind — then it is browsed as collections.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsNoSql => _noSqlMode;

    private void ApplyRowVisibility()
    {
        _keyRow.Visible = _showKey && !_noSqlMode;
        RowHeight(3, _keyRow.Visible ? _keyRowH : 0);
        _whereRow.Visible = _showWhere && !_noSqlMode; // NoSQL reads have no WHERE concept
        RowHeight(4, _whereRow.Visible ? RowRow : 0);
    }

    // The selected connection decides the whole picker shape: a supported NoSQL
    // profile hides the SQL-only rows (Mode/Key/WHERE), and the collections look
    // is set once per switch (not once per keystroke).
    private void SyncMode()
    {
        bool noSql = _cboConn.SelectedProfile is { } p
            && p.Type.IsNoSql()
            && NoSqlConnectors?.Supports(p.Type) == true;
        if (noSql == _noSqlMode) return;
        _noSqlMode = noSql;
        if (noSql) Kind = SourceKind.Table; // collections only — hide Query mode below
        _cboKind.Visible = !noSql;
        ApplyRowVisibility();
    }

    /// <summary>When true, a missing key column is not reported as an input error.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool KeyOptional { get; set; }

    /// <summary>The connection currently selected in the picker (null until one is chosen).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ConnectionProfile? SelectedProfile => _cboConn.SelectedProfile;
    /// <summary>The selected source kind (Table / View / Query), drives what the picker asks for.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public SourceKind Kind { get => Kinds[Math.Max(0, _cboKind.SelectedIndex)].Kind; set => _cboKind.SelectedIndex = Math.Max(0, Array.FindIndex(Kinds, k => k.Kind == value)); }
    /// <summary>The selected table/view name (empty for a Query source).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string ObjectName { get => _cboObject.Text.Trim(); set => _cboObject.Text = value ?? ""; }
    /// <summary>The SQL text when Kind is Query (empty otherwise).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Query
    {
        get => _txtQuery.Text.Trim();
        set => _txtQuery.Text = (value ?? "").ReplaceLineEndings("\r\n");
    }
    /// <summary>The row key column; may be empty when the target table is empty.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string KeyColumn { get => _cboKey.Text.Trim(); set => _cboKey.Text = value ?? ""; }
    /// <summary>True when the picker should emit a filtering WHERE clause.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ApplyWhere { get => _chkWhere.Checked; set => _chkWhere.Checked = value; }
    /// <summary>The raw WHERE expression the user typed (used when ApplyWhere is on).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Where { get => _txtWhere.Text.Trim(); set => _txtWhere.Text = value ?? ""; }
    /// <summary>Raised with a status message and whether it reports an error.</summary>
    public event Action<string, bool>? Notify;
    /// <summary>Raised whenever the source (profile / kind / sources object / key) selection changes, so a host can enable its next step.</summary>
    public event EventHandler? SelectionChanged;
    /// <summary>
    /// Raised on every keystroke of the sources (object) field — the host uses it to
    /// load the table list (the fetch runs on a pause, not here).
    /// </summary>
    public event EventHandler? ObjectTextChanged;

    /// <summary>Creates the source picker, bound to the app's provider factory for table and column lookups.</summary>
    public SourcePickerControl(IProviderFactory factory)
    {
        _factory = factory;
        AutoSize = false;
        Dock = DockStyle.Top; // fill the host panel's width rather than hugging the left
        Build();
    }

    /// <summary>
    /// Fills the connection combo and, once, restores the remembered last selection.
    /// </summary>
    public void SetProfiles(IEnumerable<ConnectionProfile> profiles, IReadOnlyList<AppEnvironment>? environments = null)
    {
        _cboConn.SetProfiles(profiles, environments);
        if (_memory is null || _recalled) return;
        _recalled = true;
        var last = LastRunMemory.Recall<LastPick>(_memory, _memoryKey);
        if (last is null) return;
        _cboConn.SelectById(last.ProfileId);
        if (_cboConn.SelectedProfile is null) return; // the connection was deleted since
        Kind = last.Kind;
        ObjectName = last.Object;
        Query = last.Query;
        KeyColumn = last.Key;
        ApplyWhere = last.ApplyWhere;
        Where = last.Where;
    }
    private IAppSettings? _memory;
    private string _memoryKey = "";
    private bool _recalled;

    // The remembered last selection; stored in the operator's own settings.
    public sealed record LastPick(
        Guid ProfileId, SourceKind Kind, string Object, string Query, string Key,
        bool ApplyWhere, string Where);

    /// <summary>Remembers the selection under the given settings key.</summary>
    public void RememberAs(IAppSettings settings, string key)
    {
        _memory = settings;
        _memoryKey = key;
    }

    /// <summary>Stores the current source selection under the remembered key.</summary>
    public void SaveLastRun()
    {
        if (_memory is null || SelectedProfile is not { } p) return;
        LastRunMemory.Save(_memory, _memoryKey,
            new LastPick(p.Id, Kind, ObjectName, Query, KeyColumn, ApplyWhere, Where));
    }

    /// <summary>Selects a connection by id (e.g. handing off the DDL connection to the download step).</summary>
    public void SelectProfileById(Guid id)
    {
        _cboConn.SelectById(id);
    }

    /// <summary>
    /// Loads the tables of the selected connection and picks the given table, for a handoff
    /// that arrives as a PARAMETER rather than as a remembered last-run.
    ///
    /// Loads FIRST, then picks: loading resets the dependent fields, so a table picked
    /// before the load would be cleared again.
    /// </summary>
    public async Task ConnectAndPickTableAsync(string table)
    {
        Kind = SourceKind.Table;       // the loaded list is the tables list
        await LoadTablesAsync();
        ObjectName = table;
        await LoadKeyColumnsAsync();
    }

    /// <summary>Selects a connection by its (environment, name) identity.</summary>
    public void SelectProfileByIdentity(string environment, string name) =>
        _cboConn.SelectByIdentity(environment, name);

    /// <summary>The data origin the operator chose (table/view or raw query), or null if none is set.</summary>
    public DataOrigin? ResolveOrigin()
    {
        if (Kind == SourceKind.Query)
            return string.IsNullOrWhiteSpace(_txtQuery.Text) ? null : (DataOrigin?)DataOrigin.Query(_txtQuery.Text.Trim());
        return string.IsNullOrWhiteSpace(_cboObject.Text) ? null : (DataOrigin?)DataOrigin.Table(_cboObject.Text.Trim());
    }

    /// <summary>Shared "missing/invalid input" message, kept in one place so consumers don't duplicate the constant.</summary>
    public string MissingInputMessage =>
        Kind == SourceKind.Query ? L.T(Loc.SourcePickerControl_InputMissingQuery) : L.T(Loc.SourcePickerControl_InputMissingObject);

    /// <summary>
    /// Validates the picker's current inputs (connection, source object/query, key column) and
    /// shows per-field error marks. Returns true when everything needed to load the column list
    /// is present; does not notify by itself (each consumer words its own status message).
    /// </summary>
    public bool ValidateInputs()
    {
        ClearErrors();
        bool ok = true;
        if (_cboConn.SelectedProfile is null)
        {
            _errors.SetError(_cboConn, L.T(Loc.SourcePickerControl_InputError_ConnectionRequired));
            ok = false;
        }
        if (Kind == SourceKind.Query)
        {
            if (string.IsNullOrWhiteSpace(_txtQuery.Text)) { _errors.SetError(_txtQuery, L.T(Loc.SourcePickerControl_InputMissingQuery)); ok = false; }
        }
        else if (string.IsNullOrWhiteSpace(_cboObject.Text))
        {
            // The mark goes on the box's panel: the box fills it, so a mark beside the box would be cut off.
            _errors.SetError(_cboObject.Parent, L.T(Loc.SourcePickerControl_InputMissingObject)); ok = false;
        }
        if (ShowKey && !_noSqlMode && !KeyOptional && string.IsNullOrWhiteSpace(_cboKey.Text))
        {
            _errors.SetError(_cboKey, L.T(Loc.SourcePickerControl_InputError_KeyRequired));
            ok = false;
        }
        return ok;
    }

    /// <summary>Clears all per-field validation errors (profile, object/query, key).</summary>
    public void ClearErrors()
    {
        _errors.SetError(_cboConn, "");
        _errors.SetError(_cboObject.Parent, "");
        _errors.SetError(_txtQuery, "");
        _errors.SetError(_cboKey, "");
    }

    /// <summary>Enables or disables every picker input together (used while a fetch is running).</summary>
    public void SetEnabled(bool enabled)
    {
        _cboConn.Enabled = _cboKind.Enabled = _cboObject.Enabled = _txtQuery.Enabled = _cboKey.Enabled =
            _chkWhere.Enabled = _btnLoadCols.Enabled = _btnEditQuery.Enabled = enabled;
        _txtWhere.Enabled = enabled && _chkWhere.Checked;
        _btnLoadTables.Enabled = enabled && Kind != SourceKind.Query;
    }

    private void Build()
    {
        foreach (var k in Kinds) _cboKind.Items.Add(k.Text);
        _cboKind.SelectedIndex = 0;
        _cboKind.SelectedIndexChanged += (s, e) => { Layout_Kind(); OnSelectionChanged(); };
        _cboConn.SelectedIndexChanged += (s, e) => { _errors.SetError(_cboConn, ""); SyncMode(); ResetDependent(); OnSelectionChanged(); };
        _cboObject.TextChanged += (s, e) => { _errors.SetError(_cboObject.Parent, ""); ObjectTextChanged?.Invoke(this, EventArgs.Empty); OnSelectionChanged(); };
        // Mono raises SelectedIndexChanged for a pick of the item it still has selected (New cleared the box, not
        // the index) without putting the item's name in the box: the picked name goes in before the columns load.
        _cboObject.SelectedIndexChanged += async (s, e) => { if (UiBuilders.IsMono && _cboObject.SelectedItem is { } picked) _cboObject.Text = _cboObject.GetItemText(picked); await LoadKeyColumnsAsync(); };
        _txtQuery.TextChanged += (s, e) => _errors.SetError(_txtQuery, "");
        _cboKey.TextChanged += (s, e) => { _errors.SetError(_cboKey, ""); OnSelectionChanged(); };
        _cboKey.DropDown += async (s, e) => await EnsureKeyColumnsAsync();
        _cboKey.Enter += async (s, e) => await EnsureKeyColumnsAsync(); // on focus (Tab all the way in)
        _chkWhere.CheckedChanged += (s, e) => _txtWhere.Enabled = _chkWhere.Checked;
        _btnLoadTables.Click += async (s, e) => await LoadTablesAsync();
        _btnLoadCols.Click += async (s, e) => await LoadKeyColumnsAsync();
        _tips.SetToolTip(_btnLoadCols, L.T(Loc.SourcePickerControl_BtnLoadCols_Tooltip));
        _btnEditQuery.Image = IconFactory.EditIcon();
        _btnEditQuery.ImageAlign = ContentAlignment.MiddleCenter;
        _btnEditQuery.AccessibleName = L.T(Loc.SourcePickerControl_BtnEditQuery_Help);
        _tips.SetToolTip(_btnEditQuery, L.T(Loc.SourcePickerControl_BtnEditQuery_Help));
        _btnEditQuery.Click += (s, e) => OpenQueryEditor();
        _txtQuery.KeyDown += (s, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OpenQueryEditor(); }
        };
        _tips.SetToolTip(_btnLoadTables, L.T(Loc.SourcePickerControl_ButtonLoadObjects_Tooltip));

        ToggleLoadObjectUI(false);

        _busyDelay.Tick += (s, e) =>
        {
            _busyDelay.Stop();
            if (_busy is null) return; // completed in the meantime, never show
            _busyRow.Visible = true; RowHeight(5, BusyRowH);
            _btnBusyCancel.Enabled = true;
        };

        // One fixed-height layout: the root TableLayoutPanel is not AutoSize; its height is
        // the sum of its rows and the control hugs it.
        _rows = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Margin = Padding.Empty,
            ColumnCount = 1,
            RowCount = 6
        };
        _rows.RowStyles.Add(new RowStyle(SizeType.Absolute, RowRow)); // connection
        _rows.RowStyles.Add(new RowStyle(SizeType.Absolute, RowRow)); // sources
        _rows.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));      // query
        _rows.RowStyles.Add(new RowStyle(SizeType.Absolute, RowRow)); // key
        _rows.RowStyles.Add(new RowStyle(SizeType.Absolute, RowRow)); // WHERE
        _rows.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));      // busy

        var objectHost = new Panel { Dock = DockStyle.Fill, Height = 26 };
        _cboObject.Dock = DockStyle.Fill;
        _cboObject.Margin = new Padding(0);
        _cboObject.TabIndex = 1;
        _cboKind.Dock = DockStyle.Left;
        _cboKind.Width = Math.Max(116, Kinds.Max(k => TextRenderer.MeasureText(k.Text, _cboKind.Font).Width) + 28);
        _cboKind.Margin = new Padding(0);
        _cboKind.TabIndex = 0;
        var kindGap = new Panel { Dock = DockStyle.Left, Width = 6 };
        objectHost.Controls.Add(_cboObject);
        objectHost.Controls.Add(kindGap);
        objectHost.Controls.Add(_cboKind);

        _queryRow = UiBuilders.CreateLabeledRow(L.T(Loc.SourcePickerControl_QueryRow_Label), _txtQuery, _btnEditQuery);
        _keyRow = UiBuilders.CreateLabeledRow(L.T(Loc.SourcePickerControl_KeyRow_Label), _cboKey, _btnLoadCols);
        _keyRowH = _keyRow.Height;
        _rows.RowStyles[3].Height = _keyRowH;
        _queryRow.Dock = _keyRow.Dock = DockStyle.Fill;
        _rows.Controls.Add(UiBuilders.CreateLabeledRow(L.T(Loc.SourcePickerControl_ConnectionRow_Label), _cboConn, _btnLoadTables), 0, 0);
        _rows.Controls.Add(UiBuilders.CreateLabeledRow(L.T(Loc.SourcePickerControl_SourceRow_Label), objectHost, null), 0, 1);
        _rows.Controls.Add(_queryRow, 0, 2);
        _rows.Controls.Add(_keyRow, 0, 3);
        var whereInput = UiBuilders.CreatePairRow(_chkWhere, _txtWhere);
        _whereRow = UiBuilders.CreateLabeledRow("", whereInput, null);
        _whereRow.Dock = DockStyle.Fill;
        _rows.Controls.Add(_whereRow, 0, 4);

        _btnBusyCancel.Click += (s, e) => _busy?.Cancel();

        var busyLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0)
        };
        busyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        busyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        busyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        busyLayout.Controls.Add(new Label(), 0, 0);
        busyLayout.Controls.Add(_busyBar, 1, 0);
        busyLayout.Controls.Add(_btnBusyCancel, 2, 0);
        _busyRow = new Panel
        {
            Dock = DockStyle.Fill,
            Height = 26,
            Margin = new Padding(0),
            Visible = false
        };
        _busyRow.Controls.Add(busyLayout);
        _rows.Controls.Add(_busyRow, 0, 5);
        Controls.Add(_rows);

        Layout_Kind();
        ResyncHeight();
    }

    /// <summary>
    /// Sets one row's height and resyncs the panel to the rows — lets a host hide ONE
    /// row (ShowWhere/ShowKey hide theirs) without the panes shifting apart.
    /// </summary>
    private void RowHeight(int index, int height)
    {
        _rows.RowStyles[index].Height = height;
        ResyncHeight();
    }

    private void ResyncHeight()
    {
        int total = 0;
        foreach (RowStyle rs in _rows.RowStyles) total += (int)rs.Height;
        if (_rows.Height != total) _rows.Height = total;
        if (Height != total) Height = total;
    }

    private void Layout_Kind()
    {
        bool query = Kind == SourceKind.Query;
        _cboObject.Visible = !query;
        _queryRow.Visible = query;
        RowHeight(2, query ? QueryRowH : 0);
        _btnLoadTables.Enabled = !query;
    }

    private void OpenQueryEditor()
    {
        if (_cboConn.SelectedProfile is not { } profile)
        {
            _errors.SetError(_cboConn, L.T(Loc.SourcePickerControl_InputError_ConnectionRequired));
            return;
        }
        using var f = new SelectEditorForm(_factory, profile, _txtQuery.Text);
        if (f.ShowDialog(FindForm()) == DialogResult.OK) Query = f.Sql;
    }

    private void OnSelectionChanged()
    {
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Empties the picker's dependent fields: key column + the object/query fields'
    /// contents (used on connection change, when the previous profile's data is no one's).
    /// </summary>
    private void ResetDependent()
    {
        _keyLoadedFor = "";
        _cboObject.Items.Clear();
        _cboObject.Text = "";
        _txtQuery.Clear();
        _cboKey.Items.Clear();
        _cboKey.Text = "";
        _txtWhere.Clear();
        ToggleLoadObjectUI(false);
    }

    private void ToggleLoadObjectUI(bool loaded)
    {
        _btnLoadTables.Text = loaded ? Loc.SourcePickerControl_BtnLoadTables_TextFilled + L.T(Loc.Shared_FetchTables)
        : Loc.SourcePickerControl_BtnLoadTables_TextEmpty + L.T(Loc.Shared_FetchTables);
        _btnLoadTables.ForeColor = loaded ? Color.FromArgb(0, 120, 70) : Color.FromArgb(175, 35, 35);
        _tips.SetToolTip(_btnLoadTables, loaded ? L.T(Loc.SourcePickerControl_BtnLoadTables_Tooltip) : L.T(Loc.SourcePickerControl_ButtonLoadObjects_Tooltip));
    }

    private async Task LoadTablesAsync()
    {
        if (_cboConn.SelectedProfile is not { } profile)
        { Notify?.Invoke(L.T(Loc.SourcePickerControl_InputError_ConnectionRequired), true); return; }

        ResetDependent();
        bool loaded = false;
        await RunBusyAsync(async ct =>
        {
            // A NoSQL profile lists COLLECTIONS through the connectors registry
            // instead of SQL schema tables — the same cancellable fetch, same notifications.
            if (_noSqlMode)
            {
                var collections = await NoSqlConnectors!.Get(profile.Type).ListCollectionsAsync(profile, ct);
                _cboObject.Items.Clear();
                foreach (var c in collections) _cboObject.Items.Add(c);
                loaded = true;
                StatusIndicator.SetStatus(profile.Id, true);
                Notify?.Invoke(L.T(Loc.SourcePickerControl_Notify_CollectionsLoaded, collections.Count, profile.Name), false);
                return;
            }
            var list = await _factory.GetProvider(profile.Type).GetTablesAsync(profile, ct);
            _cboObject.Items.Clear();
            foreach (var t in list) _cboObject.Items.Add(t.SchemaName is { Length: > 0 } s && !s.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? $"{s}.{t.TableName}" : t.TableName);
            loaded = true;
            StatusIndicator.SetStatus(profile.Id, true);
            Notify?.Invoke(L.T(Loc.SourcePickerControl_Notify_TablesLoaded, list.Count, profile.Name), false);
        }, L.T(Loc.SourcePickerControl_FetchError_TablesProgress, "{0}"));

        ToggleLoadObjectUI(loaded);
    }

    // The data origin (Kind + Object + Query) the Key/WHERE columns were last filled FOR.
    private string _keyLoadedFor = "";

    private async Task EnsureKeyColumnsAsync()
    {
        if (_busy is not null || _noSqlMode) return; // NoSQL has no SQL column list
        if (ResolveOrigin() is { } origin && !string.Equals(origin.Text, _keyLoadedFor, StringComparison.OrdinalIgnoreCase))
            await LoadKeyColumnsAsync();
    }

    private async Task LoadKeyColumnsAsync()
    {
        if (_noSqlMode || _cboConn.SelectedProfile is not { } profile || ResolveOrigin() is not { } origin) return;
        bool objectChanged = !string.Equals(origin.Text, _keyLoadedFor, StringComparison.OrdinalIgnoreCase);
        await RunBusyAsync(async ct =>
        {
            var cols = await _factory.GetProvider(profile.Type).GetColumnsAsync(profile, origin, ct);
            string current = _cboKey.Text.Trim();
            _cboKey.Items.Clear();
            foreach (var c in cols.Select(c => c.ColumnName)) _cboKey.Items.Add(c);
            bool keepCurrent = current.Length > 0 && cols.Any(c => c.ColumnName.Equals(current, StringComparison.OrdinalIgnoreCase));
            _cboKey.Text = objectChanged || current.Length == 0
                ? cols.FirstOrDefault(c => c.IsPrimaryKey)?.ColumnName
                  ?? (keepCurrent ? current : (cols.Count > 0 ? cols[0].ColumnName : ""))
                : current; // same table/view: keep what's typed
            _keyLoadedFor = origin.Text;
        }, L.T(Loc.SourcePickerControl_FetchingColumns_Label, "{0}"));
    }

    /// <summary>
    /// Runs an async action with the picker "busy" (inputs disabled + a cancellable
    /// status strip) and error reporting; cancellation is silent.
    /// </summary>
    private async Task RunBusyAsync(Func<CancellationToken, Task> work, string errorFormat)
    {
        _busy?.Cancel();
        var cts = _busy = new CancellationTokenSource();
        // No button NOR bar yet — they only appear if the fetch proves slow, so a quick one
        // never pops them just to take them away again (the flicker this avoids).
        SetEnabled(false);
        UseWaitCursor = true;
        _busyDelay.Stop();
        _busyDelay.Start();
        try
        {
            await work(cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Notify?.Invoke(string.Format(errorFormat, ex.Message), true); }
        finally
        {
            if (_busy == cts)
            {
                _busy = null;
                _busyDelay.Stop();
                UseWaitCursor = false;
                _busyRow.Visible = false;
                RowHeight(5, 0);
                SetEnabled(true);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _busyDelay.Dispose();
        base.Dispose(disposing);
    }
}
