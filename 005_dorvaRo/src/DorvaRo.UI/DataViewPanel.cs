/*
 * Shows a table, query or NoSQL collection one page at a time in a grid. SQL sources are read by
 * keyset paging on the key column, and NoSQL documents are flattened into one column per field
 * path. Filtering, sorting, find and stats run locally over the page plus any locally added rows.
 * Local inserts, updates and deletes are kept in a map keyed by row reference, and Value overlays
 * them on the read values, so every view shows unsaved changes. ApplyChangesAsync turns that map
 * into statements, confirms them, applies and logs them, then re-reads the current page; LoadAsync
 * must run first because it sets _loaded and the columns.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using DorvaRo.Application.Services;
using DorvaRo.Application.Services.NoSql;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Logging;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using App.Buttons;
using App.ColumnMappingUi;
using UiStrings = Resources.Properties.UiStrings;

namespace DorvaRo.UI;

/// <summary>
/// Explorador de datos con paginación, filtro local, búsqueda y edición por lotes.
/// </summary>
public sealed class DataViewPanel : UserControl
{
    /// <summary>
    /// Used twice: as the banner's own Height, and as the absolute height of row 0 of _dataArea,
    /// which SetBusy switches between this value and 0 to show or collapse the banner.
    /// </summary>
    const int LoadingBannerHeight = 58;

    /// <summary>
    /// Row and cell backgrounds applied in GridCellFormatting: the whole row for a pending insert
    /// or delete, and only the changed cells for a pending update.
    /// </summary>
    static readonly Color InsertBack = Color.FromArgb(226, 244, 230);
    static readonly Color ChangedBack = Color.FromArgb(255, 236, 179);
    static readonly Color DeleteBack = Color.FromArgb(252, 228, 228);

    /// <summary>
    /// Glyph cache keyed by a one-character code, filled lazily by Mark; it is static, so all panel
    /// instances share the same bitmaps.
    /// </summary>
    static readonly Dictionary<char, Bitmap> Marks = new();

    readonly IProfileService _profiles;
    readonly IProviderFactory _factory;
    readonly IAppSettings _settings;
    /// <summary>
    /// Optional. IsSupportedProfile only offers NoSQL profiles when this is present and supports
    /// the type, which is why LoadNoSqlAsync can dereference it with !.
    /// </summary>
    readonly INoSqlConnectorFactory? _noSql;

    readonly SourcePickerControl _source;
    /// <summary>
    /// Read on every page fetch. Next is enabled only when the last page came back with exactly
    /// this many rows, so changing it mid-browse changes what counts as a full page.
    /// </summary>
    readonly NumericUpDown _numPageSize = new() { Width = 70, Minimum = 25, Maximum = 5000, Increment = 25, Value = 200, ThousandsSeparator = true };
    /// <summary>
    /// Created in the constructor with their click callbacks; New, Delete, Revert and Apply are
    /// shown only while edit mode is on (see SetEditMode).
    /// </summary>
    readonly ToolStripButton _tbLoad, _tbPrev, _tbNext, _tbRecord, _tbCopy, _tbCsv, _tbEdit, _tbNew, _tbDelete, _tbRevert, _tbApply;
    readonly ToolStripDropDownButton _tbColumns;
    /// <summary>
    /// Shows the record range, filter ratio and pending-change count; RenderGrid also forwards its
    /// text through StatusChanged.
    /// </summary>
    readonly ToolStripLabel _lblCounter = new() { Alignment = ToolStripItemAlignment.Right, ForeColor = Color.DimGray };
    /// <summary>
    /// Assigned in BuildLayout; SetEditMode and SetBusy use it with !, so they can only run after
    /// BuildLayout has built the toolbar.
    /// </summary>
    ToolStrip? _toolbar;

    readonly ComboBox _cboFilterColumn = new() { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox _cboFilterMode = new() { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox _txtFilter = new() { Width = 150, PlaceholderText = string.Empty };
    readonly Button _btnClearFilter = UiBuilders.CreateSecondaryButton(L.T(UiStrings.ClearFilter));
    readonly TextBox _txtFind = new() { Width = 150, PlaceholderText = string.Empty };
    readonly Button _btnFindPrevious = UiBuilders.CreateIconButton(UiStrings.Back);
    readonly Button _btnFindNext = UiBuilders.CreateIconButton(UiStrings.Forward);
    readonly Label _lblFind = new() { AutoSize = true, Padding = new(6, 6, 0, 0), ForeColor = Color.DimGray };
    readonly Label _lblStats = new() { Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    readonly ContextMenuStrip _columnsMenu = new();

    /// <summary>
    /// Banner shown while a read or apply is running; it sits in row 0 of _dataArea and takes space
    /// only when SetBusy gives that row a height.
    /// </summary>
    readonly Panel _loadingBanner = new()
    {
        Dock = DockStyle.Top, Height = LoadingBannerHeight, Visible = false,
        BackColor = Color.FromArgb(221, 235, 247), BorderStyle = BorderStyle.FixedSingle,
        Padding = new Padding(14, 10, 14, 10)
    };
    readonly ProgressBar _loadingProgress = new()
    {
        Dock = DockStyle.Right, Style = ProgressBarStyle.Marquee,
        MarqueeAnimationSpeed = 28, Width = 220
    };
    readonly Label _loadingLabel = new()
    {
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 10),
        ForeColor = Color.FromArgb(45, 65, 85),
        Text = L.T(UiStrings.Loading),
        TextAlign = ContentAlignment.MiddleLeft
    };
    /// <summary>
    /// Two rows: row 0 (_loadingRow) holds the banner, row 1 the grid with its stats line.
    /// </summary>
    readonly TableLayoutPanel _dataArea = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
    /// <summary>
    /// Starts at height 0 so the banner reserves no space until SetBusy(true).
    /// </summary>
    readonly RowStyle _loadingRow = new(SizeType.Absolute, 0);
    /// <summary>
    /// Position inside the current list of find matches; -1 means no match picked yet, so the first
    /// forward Find gives (-1 + 1 + n) % n = 0, the first match.
    /// </summary>
    int _findIndex = -1;

    /// <summary>
    /// Sort state applied in RefreshView. A click on the sorted column flips direction, a click on
    /// another column starts ascending, and null keeps server order.
    /// </summary>
    string? _sortColumn;
    bool _sortDescending;
    bool _autoSize;
    /// <summary>
    /// Created from the grid font on first use and reused for every null cell and every cell of a
    /// row marked for deletion.
    /// </summary>
    Font? _nullFont, _strikeFont;

    // --- Estado ---
    readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        RowHeadersVisible = false, AllowUserToResizeRows = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
        BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.None,
        EnableHeadersVisualStyles = false, RowHeadersWidth = 26,
        RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing,
        ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText
    };

    /// <summary>Origen cargado.</summary>
    sealed record LoadedSource(ConnectionProfile Profile, DataOrigin Origin, string? Where, bool NoSql);
    /// <summary>
    /// The source of the latest load, set before fetching so paging, editing and applying all use
    /// the same profile, origin and WHERE; null until the first load.
    /// </summary>
    LoadedSource? _loaded;
    /// <summary>
    /// Provider column metadata; left empty for NoSQL or when the provider fails, which blocks edit
    /// mode in EditBlocker and makes every field read-only in EditFields.
    /// </summary>
    List<ColumnSchema> _schema = new();
    /// <summary>
    /// Columns the provider reports as not writable; fetched only for tables, marked read-only in
    /// the form and left out of the preview script.
    /// </summary>
    ISet<string> _readOnlyColumns = new HashSet<string>();
    /// <summary>
    /// Type category per column, matched case-insensitively; it comes from the schema when known,
    /// otherwise from the first non-null sample of the page.
    /// </summary>
    readonly Dictionary<string, TypeCategory> _kinds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Escala significativa por columna (0–10).</summary>
    readonly Dictionary<string, int> _scales = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Column names in display order, key columns first. A count above zero is what the other
    /// methods treat as data having been loaded.
    /// </summary>
    readonly List<string> _columns = new();
    /// <summary>
    /// Key column text, possibly a list that KeyList.Split breaks up; used as the paging key, as
    /// the row identity for edits and in the record position label. For NoSQL it is forced to the
    /// document id column.
    /// </summary>
    string _key = string.Empty;
    /// <summary>
    /// Total row count from the provider; -1 when a NoSQL connector cannot count, which switches
    /// the counter to a form without a total.
    /// </summary>
    long _total;
    /// <summary>
    /// Keyset paging state: _afterKey is the key the current page was read after (null for the
    /// first page), _rowsBefore the rows in earlier pages, and _pageLastKey the last key of this
    /// page. Each Next pushes the old pair onto _back; with page size 200, two Next presses leave
    /// (null,0) and (k200,200) stacked and _rowsBefore at 400.
    /// </summary>
    long _rowsBefore;
    object? _afterKey;
    object? _pageLastKey;
    readonly Stack<(object? LastKey, long Rows)> _back = new();

    /// <summary>Página completa (en el orden solicitado al servidor).</summary>
    List<IDictionary<string, object?>> _page = new();
    /// <summary>Página + altas locales (luego el filtro).</summary>
    List<IDictionary<string, object?>> _view = new();

    // --- Edición ---
    bool _editing;
    /// <summary>Cambios locales pendientes: fila ORIGINAL → cambio. Las altas usan la misma referencia.</summary>
    readonly Dictionary<IDictionary<string, object?>, PendingEdit> _pending = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Rows added locally and not yet sent. RefreshView appends them after the page, and each one
    /// is also in _pending as an Insert whose Values is that same dictionary.
    /// </summary>
    readonly List<IDictionary<string, object?>> _inserted = new();

    /// <summary>
    /// Values holds only the changed columns for an Update, the whole row for an Insert, and
    /// nothing for a Delete.
    /// </summary>
    sealed record PendingEdit(DataEditKind Kind, Dictionary<string, object?> Values);

    /// <summary>
    /// Order matches the items added in BuildLayout, so combo index 1 is Equals, which the
    /// filter-by-cell menu relies on.
    /// </summary>
    enum FilterMode
    {
        Contains,
        Equals,
        StartsWith,
        NotContains,
        Empty,
        NotEmpty,
        Greater,
        Less,
        Between,
        IsNull
    }

    /// <summary>
    /// ToString returns the label, which is what the ComboBox displays.
    /// </summary>
    sealed record FilterOption(FilterMode Mode, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>Logger de operaciones de edición. Nivel Info: queda traza exacta de qué se
    /// guarda/modifica/elimina.</summary>
    static readonly Lazy<ILogger> EditLog = new(() => new FileLoggerProvider(new FileLoggerOptions
    {
        FileNamePrefix = "edits",
        MinLevel = LogLevel.Information
    }).CreateLogger("DataView"));

    /// <summary>
    /// Raised with the counter text after every render, with error messages, and with copy, export
    /// and save results.
    /// </summary>
    public event Action<string>? StatusChanged;

    public DataViewPanel(IProfileService profiles, IProviderFactory factory, IAppSettings settings,
        INoSqlConnectorFactory? noSql = null)
    {
        _profiles = profiles;
        _factory = factory;
        _settings = settings;
        _noSql = noSql;
        // The picker receives the NoSQL connectors and remembers its inputs under the
        // DataViewMemory settings key.
        _source = new SourcePickerControl(factory) { NoSqlConnectors = noSql };
        _source.RememberAs(settings, UiStrings.DataViewMemory);

        // Load, paging and apply run through async lambdas; the other buttons call synchronous
        // methods directly.
        _tbLoad = UiBuilders.CreateToolStripButton(L.T(UiStrings.Load), IconFactory.RefreshIcon(), null, async () => await LoadAsync());
        _tbPrev = UiBuilders.CreateToolStripButton(L.T(UiStrings.Previous), IconFactory.LeftRightArrowIcon(true), null, async () => await NavigateAsync(false));
        _tbNext = UiBuilders.CreateToolStripButton(L.T(UiStrings.Next), IconFactory.LeftRightArrowIcon(false), null, async () => await NavigateAsync(true));
        _tbRecord = UiBuilders.CreateToolStripButton(L.T(UiStrings.Record), IconFactory.ListIcon(), null, ShowRecord);
        _tbCopy = UiBuilders.CreateToolStripButton(L.T(UiStrings.CopyRows), IconFactory.DocumentIcon(), null, CopyRows);
        _tbCsv = UiBuilders.CreateToolStripButton(L.T(UiStrings.ExportCsv), IconFactory.GridIcon(), null, ExportCsv);
        _tbColumns = new ToolStripDropDownButton(L.T(UiStrings.Visibility), IconFactory.TableIcon()) { DropDown = _columnsMenu };
        _tbEdit = UiBuilders.CreateToolStripButton(L.T(UiStrings.FieldEdit), IconFactory.LockIcon(false), L.T(UiStrings.FieldEditHint), ToggleEditMode);
        _tbNew = UiBuilders.CreateToolStripButton(L.T(UiStrings.New), IconFactory.NewFileIcon(), null, NewRow);
        _tbDelete = UiBuilders.CreateToolStripButton(L.T(UiStrings.Delete), IconFactory.CrossIcon(), null, DeleteSelectedRows);
        _tbRevert = UiBuilders.CreateToolStripButton(L.T(UiStrings.Revert), IconFactory.UndoIcon(), null, RevertChanges);
        _tbApply = UiBuilders.CreateToolStripButton(L.T(UiStrings.Apply), IconFactory.CheckIcon(), null, async () => await ApplyChangesAsync());
        // Must come after the buttons exist, because it places them on the toolbar and ends with
        // SetEditMode, which reads the toolbar items.
        BuildLayout();
    }

    void BuildLayout()
    {
        // Find and clear-filter stay disabled until a render or a search term enables them.
        _btnFindPrevious.Enabled = _btnFindNext.Enabled = _btnClearFilter.Enabled = false;

        _txtFilter.PlaceholderText = L.T(UiStrings.FilterRows);
        _txtFind.PlaceholderText = L.T(UiStrings.Text);
        _cboFilterMode.Items.AddRange(new object[]
        {
            new FilterOption(FilterMode.Contains, L.T(UiStrings.Contains)),
            new FilterOption(FilterMode.Equals, L.T(UiStrings.EqualsLabel)),
            new FilterOption(FilterMode.StartsWith, L.T(UiStrings.StartsWith)),
            new FilterOption(FilterMode.NotContains, L.T(UiStrings.NotContains)),
            new FilterOption(FilterMode.Empty, L.T(UiStrings.Empty)),
            new FilterOption(FilterMode.NotEmpty, L.T(UiStrings.NotEmpty)),
            new FilterOption(FilterMode.Greater, L.T(UiStrings.Greater)),
            new FilterOption(FilterMode.Less, L.T(UiStrings.Less)),
            new FilterOption(FilterMode.Between, L.T(UiStrings.Between)),
            new FilterOption(FilterMode.IsNull, L.T(UiStrings.Null))
        });
        // Contains is the default mode and also the fallback RefreshView uses when no option is
        // selected.
        _cboFilterMode.SelectedIndex = 0;

        _source.Notify += (text, _) => StatusChanged?.Invoke(text);
        // Any change to a filter input re-filters, re-sorts and re-renders the whole view.
        _txtFilter.TextChanged += (_, _) => RefreshView();
        _cboFilterColumn.SelectedIndexChanged += (_, _) => RefreshView();
        _cboFilterMode.SelectedIndexChanged += (_, _) => RefreshView();
        _btnClearFilter.Click += (_, _) => ClearFilter();
        _txtFind.TextChanged += (_, _) => UpdateFindState();
        // Enter searches forward and Shift+Enter backward; suppressing the key press keeps the
        // character out of the text box.
        _txtFind.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Find(!e.Shift); e.SuppressKeyPress = true; } };
        _btnFindPrevious.Click += (_, _) => Find(false);
        _btnFindNext.Click += (_, _) => Find(true);
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ShowRecord(); };
        _grid.SelectionChanged += (_, _) => { UpdateButtons(); UpdateStats(); };
        _grid.CurrentCellChanged += (_, _) => UpdateStats();
        // Sorting happens in RefreshView over _view; the columns use Programmatic sort mode, so
        // the grid never reorders rows on its own.
        _grid.ColumnHeaderMouseClick += (_, e) => SortBy(_grid.Columns[e.ColumnIndex].Name);
        // The Delete key only marks rows while edit mode is on; outside it the key has no effect
        // here.
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete && _editing) { DeleteSelectedRows(); e.Handled = true; } };
        _grid.CellFormatting += GridCellFormatting;
        _grid.CellPainting += GridCellPainting;
        // Swallows formatting errors, for example a value that does not fit a checkbox column,
        // instead of letting the grid throw.
        _grid.DataError += (_, e) => e.ThrowException = false;
        _grid.ContextMenuStrip = BuildGridMenu();
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 238, 242);
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
        // Cabecera un pelín más alta.
        _grid.ColumnHeadersHeight = 28;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.RowHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 238, 242);
        _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(246, 246, 249);
        _grid.DefaultCellStyle.SelectionBackColor = UiBuilders.BrandNavy;

        var sourceGroup = new GroupBox
        {
            Text = L.T(UiStrings.Source), AutoSize = true,
            Padding = new Padding(8), Margin = new Padding(4)
        };
        _source.Dock = DockStyle.Top;
        sourceGroup.Controls.Add(_source);

        // The counter label is added after the buttons so it sits on the right; the separator loop
        // in SetEditMode handles any separators in this strip.
        _toolbar = UiBuilders.CreateToolStrip(new ToolStripItem[] { _tbLoad, _tbPrev, _tbNext, _tbRecord, _tbCopy, _tbCsv, _tbColumns,
            _tbEdit, _tbNew, _tbDelete, _tbRevert, _tbApply });
        _toolbar.Items.Add(_lblCounter);
        var toolbarPanel = new Panel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(2, 2, 8, 0) };
        toolbarPanel.Controls.Add(_toolbar);

        var pagingBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(4), Margin = new Padding(4, 0, 4, 0), WrapContents = true
        };
        pagingBar.Controls.Add(new Label { Text = L.T(UiStrings.PageSize), AutoSize = true, Padding = new(4, 6, 4, 0) });
        pagingBar.Controls.Add(_numPageSize);
        pagingBar.Controls.Add(new Label { Text = L.T(UiStrings.Filter), AutoSize = true, Padding = new(12, 6, 4, 0) });
        pagingBar.Controls.Add(_cboFilterColumn);
        pagingBar.Controls.Add(_cboFilterMode);
        pagingBar.Controls.Add(_txtFilter);
        pagingBar.Controls.Add(_btnClearFilter);
        pagingBar.Controls.Add(new Label { Text = L.T(UiStrings.Find), AutoSize = true, Padding = new(12, 6, 4, 0) });
        pagingBar.Controls.Add(_txtFind);
        pagingBar.Controls.Add(_btnFindPrevious);
        pagingBar.Controls.Add(_btnFindNext);
        pagingBar.Controls.Add(_lblFind);

        // Rejilla + estadísticas.
        var gridContainer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0) };
        gridContainer.Controls.Add(_grid);
        gridContainer.Controls.Add(_lblStats);

        _loadingBanner.Controls.Add(_loadingLabel);
        _loadingBanner.Controls.Add(_loadingProgress);

        _dataArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _dataArea.RowStyles.Add(_loadingRow);
        _dataArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _dataArea.Controls.Add(_loadingBanner, 0, 0);
        _dataArea.Controls.Add(gridContainer, 0, 1);

        // With docking, the last control added is laid out first, so the source group ends at the
        // very top, then the toolbar, then the filter bar, and the data area fills what remains.
        var content = new Panel { Dock = DockStyle.Fill };
        content.Controls.Add(_dataArea);
        content.Controls.Add(pagingBar);
        content.Controls.Add(toolbarPanel);
        content.Controls.Add(new MaxWidthPanel(sourceGroup, 1600));
        Controls.Add(content);
        // Starts outside edit mode: the edit-only buttons hidden and no row headers.
        SetEditMode(false);
    }

    /// <summary>Recarga los perfiles compatibles y aplica los entornos activos.</summary>
    public async Task ReloadProfilesAsync()
    {
        // Only profiles that IsSupportedProfile accepts are offered, together with the
        // environments currently active in the settings.
        var profiles = (await _profiles.GetAllAsync()).Where(IsSupportedProfile).ToList();
        _source.SetProfiles(profiles, _settings.Current.EffectiveEnvironments);
    }

    public void SetSource(ConnectionProfile profile) => _source.SelectProfileById(profile.Id);

    bool IsSupportedProfile(ConnectionProfile profile)
    {
        // SQL types are accepted directly; NoSQL types need the optional connector factory and its
        // support for that type.
        if (DatabaseTypeInfo.IsSupported(profile.Type)) return true;
        return DatabaseTypeInfo.IsNoSql(profile.Type) && (_noSql?.Supports(profile.Type) ?? false);
    }

    async Task LoadAsync()
    {
        // Checks run in order: valid inputs, a selected profile with a resolved origin (silent
        // return otherwise), the NoSQL licence gate, and finally the discard prompt, so nothing is
        // reset until every check passes.
        if (!_source.ValidateInputs())
        {
            UiBuilders.ShowError(this, L.T(UiStrings.InvalidInputs));
            return;
        }
        if (_source.SelectedProfile is not { } profile || _source.ResolveOrigin() is not { } resolved) return;
        if (_source.IsNoSql && !LicenseHelper.IsAllowed(Capability.NoSql))
        {
            UiBuilders.ShowError(this, LicenseHelper.GetUpgradeText(Capability.NoSql));
            return;
        }
        // Leer la página descarta los cambios locales: se pregunta antes.
        if (!ConfirmDiscardingChanges()) return;

        _source.SaveLastRun();
        // The WHERE text is carried only when the picker has it switched on; it is reused for
        // counting, paging and the recount after applying.
        var loaded = new LoadedSource(profile, resolved, _source.ApplyWhere ? _source.Where : null, _source.IsNoSql);
        _loaded = loaded;
        _key = _source.KeyColumn;
        // Every piece of page, column and grid state is reset before reading, so rows or columns
        // of the previous source never mix with the new one.
        _back.Clear();
        _afterKey = null;
        _rowsBefore = 0;
        _page = new(); _view = new(); _pageLastKey = null;
        _schema = [];
        _readOnlyColumns = new HashSet<string>();
        _columns.Clear();
        _grid.Rows.Clear(); _grid.Columns.Clear();
        _cboFilterColumn.Items.Clear();
        _lblCounter.Text = L.T(UiStrings.Loading);
        SetEditMode(false);
        SetBusy(true);
        // Yielding lets the UI paint the busy banner before the awaited provider calls start.
        await Task.Yield();

        try
        {
            if (loaded.NoSql)
            {
                await LoadNoSqlAsync(profile, _source.ObjectName);
            }
            else
            {
                var provider = _factory.GetProvider(profile.Type);
                // Count first, then the first page: _afterKey was just reset to null.
                _total = await provider.CountAsync(profile, resolved, loaded.Where);
                await FetchPageAsync(loaded, _afterKey);

                // El esquema enseña los tipos y etiqueta las claves; si el motor no lo
                // permite, el visor sigue siendo válido sin él.
                try
                {
                    // Schema errors are swallowed on purpose: the grid still works with inferred
                    // types, but editing stays blocked because EditBlocker needs a schema.
                    _schema = await provider.GetColumnsAsync(profile, resolved);
                    // Read-only columns are asked for by table name, so queries skip this call.
                    if (!resolved.IsQuery)
                        _readOnlyColumns = await provider.GetReadOnlyColumnsAsync(profile, resolved.Text);
                }
                catch
                {
                    _schema = [];
                }
            }

            // ApplyLoaded builds the columns from the fetched page, then RefreshView fills the
            // grid.
            ApplyLoaded();
            RefreshView();
        }
        catch (Exception ex)
        {
            // Errors only reach the status line; the finally block still clears the busy state.
            StatusChanged?.Invoke(ex.Message);
        }
        finally
        {
            SetBusy(false);
            // Renders only when columns were built; after an early failure _columns is still empty
            // from the reset above.
            if (_columns.Count > 0) RenderGrid();
        }
    }

    /// <summary>
    /// Lee una página de documentos y los aplana en filas de columnas por ruta.
    /// </summary>
    async Task LoadNoSqlAsync(ConnectionProfile profile, string collection)
    {
        var connector = _noSql!.Get(profile.Type);
        // The document id column always becomes the key, whatever the picker holds.
        _key = UiStrings.DocumentId;
        var warning = connector.Capabilities.Warning;
        if (warning is { Length: > 0 }) StatusChanged?.Invoke(L.T(warning));

        var count = await connector.CountAsync(profile, collection);
        // A connector without a count gives null, stored as -1 so RenderGrid shows the count-less
        // counter.
        _total = count ?? -1;

        var take = (int)_numPageSize.Value;
        var rows = new List<IDictionary<string, object?>>(take);
        // Reads at most one page; the break stops the enumeration even if the connector would
        // yield more documents.
        await foreach (var doc in connector.ReadAsync(profile, collection, take))
        {
            var cells = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each document body becomes path → text cells; the id column is set first so the
            // connector's key wins over a body field with the same path.
            NoSqlDocuments.Flatten(doc.Body, string.Empty, cells);
            var row = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                [UiStrings.DocumentId] = doc.Key
            };
            foreach (var (path, value) in cells)
            {
                if (path != UiStrings.DocumentId) row[path] = value;
            }
            rows.Add(row);
            if (rows.Count >= take) break;
        }

        _page = rows;
        // No last key is kept, so Next stays disabled: NoSQL sources show only this one page.
        _pageLastKey = null;
    }

    /// <summary>Lee la página que sigue a <paramref name="afterKey"/> y recuerda su última clave.</summary>
    async Task FetchPageAsync(LoadedSource loaded, object? afterKey)
    {
        // The last argument is passed as null; key, start key, page size and WHERE come from the
        // loaded source and the current paging state.
        _page = await _factory.GetProvider(loaded.Profile.Type).FetchPageAsync(
            loaded.Profile, loaded.Origin, _key, afterKey, (int)_numPageSize.Value, loaded.Where, null);
        // The last row's key value becomes the start of the next page; it stays null when the page
        // is empty or the key column is missing, which disables Next.
        _pageLastKey = _page.Count > 0 && _page[^1].TryGetValue(_key, out var last) ? last : null;
    }

    /// <summary>
    /// Rebuilds columns, types, scales, filter choices and the column menu from the current page;
    /// called only after a load, so paging keeps the first page's columns.
    /// </summary>
    void ApplyLoaded()
    {
        _columns.Clear();
        _kinds.Clear();
        _scales.Clear();
        _view.Clear();
        _grid.Columns.Clear();
        _cboFilterColumn.Items.Clear();
        _cboFilterColumn.Items.Add(L.T(UiStrings.AnyColumn));
        // With an empty page only the "any column" entry remains and no columns are built, so
        // RefreshView shows an empty grid.
        if (_page.Count == 0) return;

        // Documents can differ in fields, so for NoSQL the column set is the union across all rows
        // in first-seen order; SQL rows share one shape, so the first row is enough.
        var keys = _loaded?.NoSql ?? false
            ? _page.SelectMany(x => x.Keys).Distinct(StringComparer.Ordinal).ToList()
            : _page[0].Keys.ToList();
        // Key columns are moved to the front, keeping the original relative order of both groups.
        var keyColumns = KeyList.Split(_key);
        var ordered = keys
            .Where(k => keyColumns.Contains(k, StringComparer.OrdinalIgnoreCase))
            .Concat(keys.Where(k => !keyColumns.Contains(k, StringComparer.OrdinalIgnoreCase)));
        foreach (var name in ordered)
        {
            // Sample holds the column's non-null values on this page; the schema category wins,
            // otherwise the first sample decides the kind.
            var sample = _page.Select(x => x.TryGetValue(name, out var v) ? v : null).Where(v => v != null && v is not DBNull).ToList();
            var kind = _kinds[name] = SchemaOf(name) is { } meta
                ? ColumnType.Categorize(meta) : KindFor(sample.FirstOrDefault());
            // A scale is kept only when it is between 1 and 10; other columns render without fixed
            // decimals.
            if (SchemaOf(name) is { } sch
                && ScaleOf(sch) is > 0 and <= 10)
                _scales[name] = ScaleOf(sch)!.Value;
            // Numeric columns get right alignment and the 'N' glyph.
            var logical = kind is TypeCategory.Int16 or TypeCategory.Int32 or TypeCategory.Int64 or TypeCategory.Integer
                || kind is TypeCategory.Decimal or TypeCategory.Double;
            // A checkbox column is used only when every non-null sample is a bool; three-state
            // with DBNull as the indeterminate value lets nulls show as such.
            DataGridViewColumn column = sample.Count > 0 && sample.All(v => v is bool)
                ? new DataGridViewCheckBoxColumn
                {
                    ThreeState = true, TrueValue = true, FalseValue = false,
                    IndeterminateValue = DBNull.Value
                }
                : new DataGridViewTextBoxColumn();

            column.Name = column.HeaderText = name;
            column.SortMode = DataGridViewColumnSortMode.Programmatic;
            column.Width = 130;
            column.MinimumWidth = 60;
            // Key columns are frozen so they stay visible while scrolling sideways; the reordering
            // above keeps them at the left edge, where frozen columns are placed.
            column.Frozen = keyColumns.Contains(name, StringComparer.OrdinalIgnoreCase);
            // The Tag holds the header glyph that GridCellPainting draws: the key glyph for key
            // columns, 'N' for numbers, otherwise a letter chosen by kind.
            column.Tag = column.Frozen ? Mark('K')
                : logical ? Mark('N')
                : Mark(kind switch
                {
                    TypeCategory.Boolean => 'B',
                    TypeCategory.DateTime or TypeCategory.Date or TypeCategory.Time => 'D',
                    TypeCategory.Guid or TypeCategory.Text or TypeCategory.UnboundedText or TypeCategory.Json => 'T',
                    _ => '?'
                });
            // Cabecera: el glifo de clave o la marca de tipo + el nombre.
            column.HeaderCell.Style.Padding = new Padding(20, 0, 0, 0);
            if (logical) column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _columns.Add(name);
            _grid.Columns.Add(column);
            _cboFilterColumn.Items.Add(name);
        }

        _cboFilterColumn.SelectedIndex = 0;
        // Requests one auto-size pass on the next render that has rows; RenderGrid clears the flag
        // after that pass.
        _autoSize = true;
        BuildColumnsMenu();
    }

    /// <summary>
    /// Linear, case-insensitive lookup that returns the first schema entry with that name, or null.
    /// </summary>
    ColumnSchema? SchemaOf(string column)
        => _schema.FirstOrDefault(s => s.ColumnName.Equals(column, StringComparison.OrdinalIgnoreCase));

    /// <summary>Categoría inferida del valor cuando el motor no aporta esquema.</summary>
    static TypeCategory KindFor(object? value) => value switch
    {
        bool => TypeCategory.Boolean,
        DateTime or DateTimeOffset => TypeCategory.DateTime,
        DateOnly => TypeCategory.Date,
        TimeSpan or TimeOnly => TypeCategory.Time,
        Guid => TypeCategory.Guid,
        byte[] => TypeCategory.Binary,
        float or double => TypeCategory.Double,
        decimal => TypeCategory.Decimal,
        null => TypeCategory.Text,
        var x when IsIntegral(x) => TypeCategory.Integer,
        _ => TypeCategory.Text
    };

    /// <summary>
    /// Used wherever a value must be treated as a number: stats, numeric filters, edit-field checks
    /// and type inference.
    /// </summary>
    static bool IsIntegral(object value) => value is sbyte or byte or short or ushort
        or int or uint or long or ulong or float or double or decimal;

    /// <summary>Las marcas se dibujan una vez y se reutilizan: pintar es la operación
    /// que más se repite.</summary>
    static Bitmap Mark(char kind) => Marks.TryGetValue(kind, out var bmp)
        ? bmp
        : Marks[kind] = kind switch
        {
            'K' => IconFactory.LinkIcon(),
            '+' or '~' or 'x' => IconFactory.StatusIcon(kind),
            _ => IconFactory.KindIcon(kind)
        };

    // ---------- Paginación / filtro / edición ----------
    async Task NavigateAsync(bool forward)
    {
        var loaded = _loaded;
        if (loaded == null || !ConfirmDiscardingChanges()) return;
        if (!forward && _back.Count == 0) return;

        SetBusy(true);
        await Task.Yield();

        try
        {
            if (forward)
            {
                // Forward example: on the first page of 200 rows, (null, 0) is pushed, _rowsBefore
                // becomes 200 and the page's last key becomes the new start.
                _back.Push((_afterKey, _rowsBefore));
                _rowsBefore += _page.Count;
                _afterKey = _pageLastKey;
            }
            else
            {
                (_afterKey, _rowsBefore) = _back.Pop();
            }

            // Only the rows are fetched again; columns are not rebuilt.
            await FetchPageAsync(loaded, _afterKey);
            RefreshView();
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(ex.Message);
        }
        finally
        {
            SetBusy(false);
            if (_columns.Count > 0) RenderGrid();
        }
    }

    /// <summary>
    /// Builds _view from the page and the local inserts, applies the filter and the sort, then
    /// re-renders; with no columns it just clears the grid.
    /// </summary>
    void RefreshView()
    {
        if (_columns.Count == 0)
        {
            _view = new();
            RenderGrid();
            return;
        }

        // Combo index 0 is "any column", which maps to null so every column is tested.
        var column = _cboFilterColumn.SelectedIndex > 0 ? _cboFilterColumn.SelectedItem?.ToString() : null;
        var mode = (_cboFilterMode.SelectedItem as FilterOption)?.Mode ?? FilterMode.Contains;
        var filter = _txtFilter.Text.Trim();
        IEnumerable<IDictionary<string, object?>> view = _page.Concat(_inserted);

        // Empty, NotEmpty and IsNull filter even with a blank text box; the other modes with blank
        // text keep every row.
        if (mode is FilterMode.Empty or FilterMode.NotEmpty
            or FilterMode.IsNull || filter.Length > 0)
        {
            // A row stays when any target column matches. For example, any column with Contains
            // "ab" keeps rows where some rendered value contains "ab" in any case.
            var targets = column == null ? _columns : [column];
            view = view.Where(row => targets.Any(target => Matches(row, target, filter, mode)));
        }

        _view = view.ToList();

        if (!string.IsNullOrWhiteSpace(_sortColumn))
            _view.Sort((left, right) =>
            {
                Value(left, _sortColumn, out var leftValue);
                Value(right, _sortColumn, out var rightValue);
                var order = CompareValues(leftValue, rightValue);
                return _sortDescending ? -order : order;
            });

        // Match positions change with the new view, so the find cursor starts over.
        _findIndex = -1;
        RenderGrid();
    }

    /// <summary>Filtro sobre valores ya tipados: los rangos no dependen de texto localizado.</summary>
    bool Matches(IDictionary<string, object?> row, string column, string value, FilterMode mode)
    {
        // IsNull tests the raw value, while Empty and NotEmpty test the rendered text; a null
        // renders as empty, so Empty also matches nulls. Greater, Less and Between never match
        // empty values.
        Value(row, column, out var item);
        var empty = item == null || item is DBNull;
        var text = Render(row, column);
        return mode switch
        {
            FilterMode.IsNull => empty,
            FilterMode.Empty => text.Length == 0,
            FilterMode.NotEmpty => text.Length > 0,
            FilterMode.Equals => string.Equals(text, value, StringComparison.OrdinalIgnoreCase),
            FilterMode.StartsWith => text.StartsWith(value, StringComparison.OrdinalIgnoreCase),
            FilterMode.NotContains => !text.Contains(value, StringComparison.OrdinalIgnoreCase),
            FilterMode.Greater => !empty && CompareToString(item!, text, value) > 0,
            FilterMode.Less => !empty && CompareToString(item!, text, value) < 0,
            FilterMode.Between => !empty && Between(item!, text, value),
            _ => text.Contains(value, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>Compara con el tipo real: una fecha como fecha, un número como
    /// número, sin depender del formato de la celda.</summary>
    static int CompareToString(object value, string text, string rendered)
    {
        // The third argument is the user's filter text. A DateTime is compared as a date when that
        // text parses in the current culture, a number as a double in the current then the
        // invariant culture, and anything else as case-insensitive text. Example: Less with "10"
        // matches a 9, whereas text order would put "9" after "10".
        if (value is DateTime date && DateTime.TryParse(rendered, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsedDate))
            return date.CompareTo(parsedDate);
        if (IsIntegral(value) && (double.TryParse(rendered, NumberStyles.Any, CultureInfo.CurrentCulture, out var number)
            || double.TryParse(rendered, NumberStyles.Any, CultureInfo.InvariantCulture, out number)))
            return Convert.ToDouble(value, CultureInfo.InvariantCulture).CompareTo(number);
        return string.Compare(text, rendered, StringComparison.OrdinalIgnoreCase);
    }

    static bool Between(object value, string text, string rendered)
    {
        // Splits the input on the range separator into at most two trimmed bounds, both inclusive;
        // input without the separator matches nothing.
        var parts = rendered.Split(new[] { UiStrings.RangeSeparator }, 2, StringSplitOptions.None).Select(p => p.Trim()).ToArray();
        return parts.Length == 2
            && CompareToString(value, text, parts[0]) >= 0
            && CompareToString(value, text, parts[1]) <= 0;
    }

    /// <summary>Orden de la rejilla: los vacíos primero; el mismo tipo se compara
    /// por sí mismo y el resto por su texto.</summary>
    static int CompareValues(object? left, object? right)
    {
        // Empty values sort first when ascending. Values of the same runtime type use their own
        // comparison; mixed types compare as current-culture text, so an int 2 sorts after a long
        // 10 because "10" comes before "2".
        var leftEmpty = left == null || left is DBNull;
        var rightEmpty = right == null || right is DBNull;
        if (leftEmpty) return rightEmpty ? 0 : -1;
        if (rightEmpty) return 1;
        if (left is IComparable comparable && left.GetType() == right!.GetType())
            return comparable.CompareTo(right);
        return string.Compare(
            Convert.ToString(left, CultureInfo.CurrentCulture),
            Convert.ToString(right, CultureInfo.CurrentCulture),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>El valor efectivo de la fila: lo editado en local manda sobre lo
    /// leído, de modo que el filtro, la ordenación y el formulario reflejen lo
    /// pendiente antes de guardarlo en el servidor.</summary>
    bool Value(IDictionary<string, object?> row, string column, out object? value)
        => _pending.TryGetValue(row, out var change) && change.Kind == DataEditKind.Update
            && change.Values.TryGetValue(column, out value)
            || row.TryGetValue(column, out value);

    /// <summary>
    /// Missing and null values render as an empty string, which is what the text filters and the
    /// find search compare.
    /// </summary>
    string Render(IDictionary<string, object?> row, string column)
        => Value(row, column, out var value) && value != null && value is not DBNull
            ? Render(value, _kinds.GetValueOrDefault(column, TypeCategory.Text), _scales.GetValueOrDefault(column))
            : string.Empty;

    /// <summary>
    /// Dates use invariant ISO text without time for Date columns; binaries show hex of at most 32
    /// bytes plus an ellipsis; with a scale hint, floating and decimal values get fixed decimals,
    /// so 3.5m at scale 2 becomes 3.50 with the culture's decimal separator.
    /// </summary>
    static string Render(object value, TypeCategory kind, int scaleHint = 0) => value switch
    {
        DateTime d => d.ToString(kind == TypeCategory.Date ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        byte[] b => "x'" + Convert.ToHexString(b, 0, Math.Min(b.Length, 32)) + (b.Length > 32 ? "…" : ""),
        _ when scaleHint > 0 && value is double or float or decimal
            => ((IFormattable)value).ToString("F" + scaleHint, CultureInfo.CurrentCulture),
        _ => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty
    };

    /// <summary>Número de decimales que conviene mostrar: la escala declarada del
    /// tipo, si se conoce.</summary>
    static int? ScaleOf(ColumnSchema column)
    {
        // A declared numeric scale wins; otherwise a DECIMAL(a,b) pattern in the declared or data
        // type text is matched case-sensitively and its first number is returned, and null when
        // neither exists.
        if (column.NumericScale is { } scale) return scale;
        var match = System.Text.RegularExpressions.Regex.Match(
            column.DeclaredType ?? column.DataType ?? string.Empty, @"DECIMAL\((\d+),(\d+)\)");
        return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    void GridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Skips header cells and any grid row with no matching view entry.
        if (e.RowIndex < 0 || e.RowIndex >= _view.Count || e.ColumnIndex < 0) return;
        var row = _view[e.RowIndex];
        var column = _grid.Columns[e.ColumnIndex];

        // Deleted rows get a struck-out grey look; inserted rows a green background; in updated
        // rows only cells whose column appears in the change turn yellow.
        if (_pending.TryGetValue(row, out var change) && change.Kind == DataEditKind.Delete)
        {
            e.CellStyle.BackColor = DeleteBack;
            e.CellStyle.ForeColor = Color.DimGray;
            e.CellStyle.Font = _strikeFont ??= new Font(_grid.Font, FontStyle.Strikeout);
        }
        else if (change != null && change.Kind == DataEditKind.Insert)
            e.CellStyle.BackColor = InsertBack;
        else if (change != null && change.Values.ContainsKey(column.Name))
            e.CellStyle.BackColor = ChangedBack;

        // Checkbox columns keep the raw bool or DBNull cell value; only text columns are
        // reformatted here.
        if (column is DataGridViewCheckBoxColumn) return;
        if (!Value(row, column.Name, out var value)) e.Value = string.Empty;
        else if (value == null || value is DBNull)
        {
            // Nulls show a grey italic placeholder, except on rows marked for deletion, which keep
            // the strike-out font.
            e.Value = "(Null)";
            e.CellStyle.ForeColor = Color.Gray;
            if (change is null or { Kind: not DataEditKind.Delete })
                e.CellStyle.Font = _nullFont ??= new Font(_grid.Font, FontStyle.Italic);
        }
        else e.Value = Render(value, _kinds.GetValueOrDefault(column.Name, TypeCategory.Text), _scales.GetValueOrDefault(column.Name));
        // Tells the grid the value is final so it skips its own formatting.
        e.FormattingApplied = true;
    }

    /// <summary>
    /// Column headers draw the type or key glyph stored in Tag; row headers draw +, ~ or x for rows
    /// with a pending change, which are only visible in edit mode.
    /// </summary>
    void GridCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        Image? icon = null;
        if (e.RowIndex == -1 && e.ColumnIndex >= 0)
            icon = _grid.Columns[e.ColumnIndex].Tag as Image;
        else if (e.ColumnIndex == -1 && e.RowIndex >= 0 && e.RowIndex < _view.Count
            && _pending.TryGetValue(_view[e.RowIndex], out var change))
            icon = Mark(change.Kind switch
            {
                DataEditKind.Insert => '+', DataEditKind.Update => '~', _ => 'x'
            });
        if (icon is null || e.Graphics is null) return;

        // Paints every part except the content background, then draws the 16-pixel glyph 4 pixels
        // from the left and vertically centred; the header padding of 20 keeps the text clear of
        // it.
        e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentBackground);
        e.Graphics.DrawImage(icon, e.CellBounds.Left + 4, e.CellBounds.Top + (e.CellBounds.Height - 16) / 2, 16, 16);
        e.Handled = true;
    }

    // ---------- Estadísticas / orden / columnas / búsqueda ----------
    void UpdateStats()
    {
        // Stats follow the current cell's column, over the selected rows when more than one is
        // selected, otherwise over the whole view.
        var column = _grid.CurrentCell?.OwningColumn?.Name;
        if (column == null || _view.Count == 0)
        {
            _lblStats.Text = string.Empty;
            return;
        }

        var rows = _grid.SelectedRows.Count > 1
            ? _grid.SelectedRows.Cast<DataGridViewRow>().Where(r => r.Index < _view.Count).Select(r => _view[r.Index]).ToList()
            : _view;
        var cells = rows.Select(row => Value(row, column, out var value) ? value : null).ToList();
        var values = cells.Where(v => v is not null and not DBNull).ToList();
        var text = L.T("stats.count", column, cells.Count.ToString(UiStrings.CountFormat), (cells.Count - values.Count).ToString(UiStrings.CountFormat));
        // Example: values 1, 2 and a null give count 3, nulls 1, sum 3, min 1 and max 2. The sum
        // goes through decimal and falls back to double on overflow; min and max use doubles.
        if (values.Count > 0 && values.All(v => IsIntegral(v!)))
        {
            var numbers = values.Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToList();
            string sum;
            try { sum = values.Sum(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture)).ToString(UiStrings.NumberFormat); }
            catch (OverflowException) { sum = numbers.Sum().ToString(UiStrings.NumberFormat); }
            text += " · " + L.T("stats.numeric", sum, numbers.Min().ToString(UiStrings.NumberFormat), numbers.Max().ToString(UiStrings.NumberFormat));
        }
        else if (values.Count > 0 && values.All(v => v is DateTime))
        {
            // Date stats render min and max with the column's kind, so Date columns show no time
            // part.
            var kind = _kinds.GetValueOrDefault(column, TypeCategory.DateTime);
            text += " · " + L.T("stats.dates", Render(values.Min()!, kind), Render(values.Max()!, kind));
        }
        _lblStats.Text = text;
    }

    /// <summary>
    /// Each setter fires RefreshView through its change handler, so clearing can refresh up to
    /// three times.
    /// </summary>
    void ClearFilter()
    {
        _cboFilterColumn.SelectedIndex = 0;
        _cboFilterMode.SelectedIndex = 0;
        _txtFilter.Clear();
    }

    /// <summary>
    /// Example: clicking A sorts ascending, A again descending, A again ascending; then clicking B
    /// starts ascending.
    /// </summary>
    void SortBy(string column)
    {
        if (!_columns.Contains(column)) return;
        _sortDescending = string.Equals(_sortColumn, column, StringComparison.Ordinal) && !_sortDescending;
        _sortColumn = column;
        RefreshView();
    }

    void UpdateHeaders()
    {
        // Only HeaderText gets the arrow; Name stays unchanged, so every lookup by column name
        // keeps working.
        foreach (DataGridViewColumn column in _grid.Columns)
            column.HeaderText = column.Name == _sortColumn
                ? column.Name + (_sortDescending ? " ▼" : " ▴") : column.Name;
    }

    /// <summary>
    /// Recomputes the matches on each call; before the first Find the label shows 0 of n because
    /// the cursor is -1, and a cursor past the end is reset.
    /// </summary>
    void UpdateFindState()
    {
        var term = _txtFind.Text.Trim();
        var matches = Matches(term);
        var enabled = term.Length > 0 && matches.Count > 0;
        _btnFindPrevious.Enabled = _btnFindNext.Enabled = enabled;
        if (matches.Count == 0) { _findIndex = -1; _lblFind.Text = term.Length == 0 ? string.Empty : L.T("no coincide"); return; }
        if (_findIndex >= matches.Count) _findIndex = -1;
        _lblFind.Text = L.T("encontrado index/count", _findIndex + 1, matches.Count);
    }

    /// <summary>
    /// Searches the rendered text of visible columns only; the returned view indexes equal grid row
    /// indexes because RenderGrid adds rows in _view order.
    /// </summary>
    List<int> Matches(string term)
    {
        if (term.Length == 0) return new();
        var visibleColumns = VisibleColumns();
        return _view.Select((row, index) => (row, index)).Where(x => visibleColumns.Any(column => Render(x.row, column).Contains(term, StringComparison.OrdinalIgnoreCase))).Select(x => x.index).ToList();
    }

    void Find(bool forward)
    {
        var matches = Matches(_txtFind.Text.Trim());
        if (matches.Count == 0) { UpdateFindState(); return; }
        // Wraps around both ways; forward from the last match goes back to the first.
        _findIndex = forward ? (_findIndex + 1 + matches.Count) % matches.Count : (_findIndex - 1 + matches.Count) % matches.Count;
        var row = matches[_findIndex];
        _grid.ClearSelection();
        _grid.Rows[row].Selected = true;
        // Selects the row and moves the current cell to its first visible cell, which scrolls that
        // row into view.
        _grid.CurrentCell = _grid.Rows[row].Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.OwningColumn?.Visible ?? false);
        UpdateFindState();
    }

    List<string> VisibleColumns()
        => _grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Select(c => c.Name).ToList();

    void BuildColumnsMenu()
    {
        _columnsMenu.Items.Clear();
        var all = new ToolStripMenuItem(L.T(UiStrings.All));
        // Shows every column, then rebuilds the menu so the check marks match.
        all.Click += (_, _) =>
        {
            foreach (DataGridViewColumn column in _grid.Columns) column.Visible = true;
            BuildColumnsMenu();
        };
        _columnsMenu.Items.Add(all);
        _columnsMenu.Items.Add(new ToolStripSeparator());

        foreach (DataGridViewColumn column in _grid.Columns)
        {
            var item = new ToolStripMenuItem(column.Name) { Checked = column.Visible, CheckOnClick = true };
            item.CheckedChanged += (_, _) =>
            {
                // Refuses to hide the last visible column by re-checking the item; that re-check
                // fires this handler again with Checked true, which simply keeps the column
                // visible.
                if (!item.Checked && _grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible) <= 1) { item.Checked = true; return; }
                column.Visible = item.Checked;
                // Find results depend on which columns are visible, so they are recomputed.
                UpdateFindState();
            };
            _columnsMenu.Items.Add(item);
        }
    }

    (string Column, string Value)? CurrentCell()
    {
        // Returns the current cell's column and rendered text, or null when the current cell is
        // not on a data row.
        var cell = _grid.CurrentCell;
        return cell is { RowIndex: >= 0 } && cell.OwningColumn is { } column && cell.RowIndex < _view.Count
            ? (column.Name, Render(_view[cell.RowIndex], column.Name)) : null;
    }

    ContextMenuStrip BuildGridMenu()
    {
        var menu = new ContextMenuStrip();
        var copy = new ToolStripMenuItem(L.T(UiStrings.CopyCell));
        // Clipboard errors are ignored, so a busy clipboard just means nothing is copied.
        copy.Click += (_, _) => { if (CurrentCell() is { } cell) try { Clipboard.SetText(cell.Value); } catch { } };
        var view = new ToolStripMenuItem(L.T(UiStrings.ViewValue));
        view.Click += (_, _) => { if (CurrentCell() is { } cell) RecordViewForm.ShowValue(this, cell.Column, cell.Value, null); };
        var filter = new ToolStripMenuItem(L.T(UiStrings.FilterEqual));
        filter.Click += (_, _) =>
        {
            if (CurrentCell() is not { } cell) return;
            // Selects the column by name, sets mode index 1 (Equals) and types the rendered value;
            // each step refreshes the view, and Equals compares rendered text, so dates and
            // numbers match in the same format.
            _cboFilterColumn.SelectedItem = cell.Column;
            _cboFilterMode.SelectedIndex = 1;
            _txtFilter.Text = cell.Value;
        };
        var sortNone = new ToolStripMenuItem(L.T(UiStrings.Unsorted));
        // Clearing the sort returns to page order, with local inserts after the page rows.
        sortNone.Click += (_, _) =>
        {
            _sortColumn = null;
            _sortDescending = false;
            RefreshView();
        };
        menu.Items.Add(copy);
        menu.Items.Add(view);
        menu.Items.Add(filter);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(sortNone);
        return menu;
    }

    void ShowRecord()
    {
        // Opens the current row either as a read-only record view or, in edit mode, as an edit
        // form whose result updates the pending changes.
        if (_grid.CurrentRow is not { Index: >= 0 } current || current.Index >= _view.Count) return;
        var row = _view[current.Index];
        _pending.TryGetValue(row, out var change);

        // La identidad EDITADA, no la original.
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in _columns) if (Value(row, column, out var value)) values[column] = value;
        // Position label: the key with its effective value, or a row number; on the third page of
        // 200 rows the fifth row is row 405.
        var position = values.TryGetValue(_key, out var keyValue) && keyValue is not null and not DBNull
            ? $"{_key}{UiStrings.Colon}{keyValue}"
            : $"{UiStrings.Row}{_rowsBefore + current.Index + 1}";

        // Outside edit mode, and for rows marked for deletion, the form is read-only.
        if (!_editing || change is { Kind: DataEditKind.Delete })
        {
            // Solo una tabla (no una consulta) ofrece el nombre para el formulario.
            var o = _loaded;
            // The table name is the last dot-separated part with brackets and quotes trimmed, so
            // "dbo.[Orders]" gives "Orders"; queries and NoSQL get null.
            var soleTable = o is null || o.NoSql || o.Origin.IsQuery ? null
                : o.Origin.Text.Split('.')[^1].Trim('[', ']', '"', '`');
            using var form = new RecordViewForm(position, _columns, values, soleTable,
                PreviewFor(values), _schema);
            form.ShowDialog(this);
            return;
        }

        var inserting = change?.Kind == DataEditKind.Insert;
        using var dialog = new RecordViewForm(
            inserting ? _loaded!.Origin.Text : position,
            EditFields(inserting),
            values, inserting);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // An insert's dictionary is at once an element of _inserted, the key in _pending and its
        // Values, so clearing and refilling it in place updates all three.
        if (inserting)
        {
            row.Clear();
            foreach (var (name, value) in dialog.Result)
                row[name] = value;
        }
        else
        {
            // Update results merge into any existing change for the row.
            var changes = change?.Values ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, value) in dialog.Result)
                changes[name] = value;

            // Un cambio que devuelve el valor leído del servidor se retira.
            foreach (var key in changes.Keys.ToList())
                if (row.TryGetValue(key, out var original) && Equals(original is DBNull ? null : original, changes[key]))
                    changes.Remove(key);

            // With no changed columns left the row is no longer pending and loses its highlight.
            if (changes.Count == 0) _pending.Remove(row);
            else _pending[row] = new PendingEdit(DataEditKind.Update, changes);
        }

        RefreshView();
    }

    /// <summary>Motivo por el que no se puede entrar en edición, o null si se puede.</summary>
    string? EditBlocker()
    {
        // Checks in order: something loaded, a table and not a query or NoSQL source, an editable
        // engine, a profile not read-only, and finally a key whose every column exists in both the
        // schema and the loaded columns.
        var loaded = _loaded;
        if (loaded == null || _columns.Count == 0) return L.T(UiStrings.EditUnavailable);
        if (loaded.NoSql || loaded.Origin.IsQuery)
            return L.T("solo edita tablas simples (no vistas ni consultas)");
        if (loaded.Profile.Type is not (DatabaseType.SqlServer or DatabaseType.OracleDatabase or DatabaseType.Sqlite))
            return L.T(UiStrings.EngineNotEditable);
        if (loaded.Profile.Access == ProfileAccess.ReadOnly) return L.T("el perfil «{0}» está en solo lectura — edítalo para permitir cambios", loaded.Profile.Name);

        // Sin esquema no se sabe cuál es la identidad.
        var keys = KeyList.Split(_key);
        if (keys.Count == 0 || _schema.Count == 0 || keys.Any(IsInvalidKey))
            return L.T("revisa la clave de modificaciones: debe ser una columna obligatoria y única, o una lista AND sin opcionales");

        return null;
    }

    /// <summary>Guion previo (alta, modificación y baja) de la fila del formulario, con el
    /// mismo generador que el guardado masivo.</summary>
    Func<string>? PreviewFor(Dictionary<string, object?> row)
    {
        // Returns null for NoSQL, queries or an empty key; otherwise a function the form calls to
        // build the script only when needed.
        if (_loaded is not { NoSql: false, Origin.IsQuery: false } loaded || string.IsNullOrWhiteSpace(_key)) return null;

        return () =>
        {
            var keys = KeyList.Split(_key);
            // Read-only columns are left out; the update also leaves out the key columns, and an
            // empty schema list is passed to the builder.
            var writable = row.Where(pair => !_readOnlyColumns.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            var updates = writable.Where(pair => !keys.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            var built = DataEditScript.Build(
                _factory.GetProvider(loaded.Profile.Type).GetDialect(), loaded.Origin.Text, _key, Array.Empty<ColumnSchema>(), new[]
                {
                    new DataEdit(DataEditKind.Insert, null, writable),
                    new DataEdit(DataEditKind.Update, row, updates),
                    new DataEdit(DataEditKind.Delete, row, new Dictionary<string, object?>())
                });

            // Statements are grouped as insert, update, delete, separated by a blank line, each
            // prefixed with its kind in upper case; a kind the builder produced nothing for is
            // simply absent.
            return string.Join(
                Environment.NewLine + Environment.NewLine,
                new[] { DataEditKind.Insert, DataEditKind.Update, DataEditKind.Delete }
                    .SelectMany(kind => built.Where(statement => statement.Kind == kind))
                    .Select(statement => UiStrings.StatementPrefix + statement.Kind.ToString().ToUpperInvariant() + Environment.NewLine + statement.Preview));
        };
    }

    void ToggleEditMode()
    {
        // Leaving edit mode asks before discarding; entering it is refused with a message when
        // EditBlocker gives a reason.
        if (_editing)
        {
            if (!ConfirmDiscardingChanges()) return;
            SetEditMode(false);
            return;
        }

        var blocker = EditBlocker();
        if (blocker != null)
        {
            UiBuilders.ShowError(this, blocker);
            return;
        }

        SetEditMode(true);
    }

    /// <summary>
    /// Leaving edit mode drops all pending changes without asking, so callers confirm first.
    /// </summary>
    void SetEditMode(bool editing)
    {
        _editing = editing;
        if (!editing)
        {
            _pending.Clear();
            _inserted.Clear();
        }

        _tbEdit.Checked = editing;
        _tbEdit.Image = IconFactory.LockIcon(editing);
        _tbRevert.Visible = _tbApply.Visible = _tbDelete.Visible = _tbNew.Visible = editing;
        _grid.RowHeadersVisible = editing;
        // A separator's visibility follows the item right after it, so separators in front of the
        // hidden edit buttons hide too; the counter label is excluded from that rule.
        for (var i = 1; i < _toolbar!.Items.Count; i++)
            if (_toolbar.Items[i - 1] is ToolStripSeparator sep && _toolbar.Items[i] != _lblCounter)
                sep.Visible = _toolbar.Items[i].Visible;
        // Re-filters so discarded local inserts disappear from the grid.
        if (_columns.Count > 0) RefreshView();
    }

    /// <summary>Descarta (no guarda) los cambios locales pendientes. Devuelve
    /// false si hay cambios y el usuario decide no descartarlos.</summary>
    bool ConfirmDiscardingChanges()
    {
        // With nothing pending there is nothing to ask. The prompt defaults to No, and only Yes
        // clears both the pending map and the inserted list.
        if (_pending.Count == 0) return true;
        var discard = MessageBox.Show(this,
            L.T("edita.descartar", _pending.Count), L.T(UiStrings.DiscardChangesTitle),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        if (!discard) return false;
        _pending.Clear(); _inserted.Clear();
        return true;
    }

    /// <summary>Campos del formulario de edición. Son de solo lectura las identidades,
    /// las columnas no escribibles, los binarios, los tipos estructurados y, fuera de
    /// un alta, las claves.</summary>
    List<EditField> EditFields(bool insert)
    {
        // Also read-only: any column without schema, and any column whose page values include a
        // type outside null, text, bool, date, Guid, time span and numbers.
        var keys = KeyList.Split(_key);
        return _columns.Select(c =>
        {
            var schema = SchemaOf(c);
            var kind = _kinds.GetValueOrDefault(c, TypeCategory.Unknown);
            var dataType = schema?.DataType ?? string.Empty;
            var structured = dataType.Contains(UiStrings.StructuredTypeA, StringComparison.OrdinalIgnoreCase)
                || dataType.Contains(UiStrings.StructuredTypeB, StringComparison.OrdinalIgnoreCase)
                || dataType.Contains(UiStrings.StructuredTypeC, StringComparison.OrdinalIgnoreCase);
            var nonScalar = _page.Any(row => row.TryGetValue(c, out var value)
                && value is not (null or DBNull or string or bool or DateTime or Guid or TimeSpan)
                && !IsIntegral(value));
            var readOnly = schema == null || schema.IsIdentity || _readOnlyColumns.Contains(c) || kind == TypeCategory.Binary
                || structured || nonScalar
                || !insert && keys.Contains(c, StringComparer.OrdinalIgnoreCase);
            // Type label such as the lowercased data type, the max length in parentheses when
            // above zero, and the not-null suffix for required columns.
            var type = schema != null
                ? schema.DataType.ToLowerInvariant()
                    + (schema.MaxLength is > 0 ? $"({schema.MaxLength})" : string.Empty)
                    + (schema.IsNullable ? string.Empty : UiStrings.NotNull)
                : string.Empty;
            return new EditField(c, type, kind, readOnly);
        }).ToList();
    }

    /// <summary>
    /// A key column is usable only when both the schema and the loaded columns contain it.
    /// </summary>
    bool IsInvalidKey(string column)
        => SchemaOf(column) is null || !_columns.Contains(column, StringComparer.OrdinalIgnoreCase);

    void NewRow()
    {
        // Opens an empty insert form; the resulting row becomes both a local insert and its own
        // pending Insert.
        using var dialog = new RecordViewForm(_loaded!.Origin.Text, EditFields(true), null, true);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var row = new Dictionary<string, object?>(dialog.Result, StringComparer.OrdinalIgnoreCase);
        _inserted.Add(row);
        _pending[row] = new PendingEdit(DataEditKind.Insert, row);
        RefreshView();
    }

    /// <summary>
    /// Grid rows map one to one onto _view by index, because RenderGrid adds them in that order.
    /// </summary>
    bool IsDataRow(DataGridViewRow row) => row.Index >= 0 && row.Index < _view.Count;

    IDictionary<string, object?> RowView(DataGridViewRow row) => _view[row.Index];

    bool IsLoadedRow(DataGridViewRow row) => row.Index < _view.Count;

    List<IDictionary<string, object?>> SelectedRawRows()
        => _grid.SelectedRows.Cast<DataGridViewRow>()
            .Where(IsDataRow).Select(RowView).ToList();

    void DeleteSelectedRows()
    {
        // Profiles with Write access stop here with an error before any row is marked.
        if (_loaded is { Profile.Access: ProfileAccess.Write }) { UiBuilders.ShowError(this, L.T(UiStrings.ProfileCannotDelete, _loaded.Profile.Name)); return; }
        foreach (var row in SelectedRawRows())
        {
            // Any other row is marked Delete, replacing a pending update it may have had.
            if (_inserted.Remove(row)) _pending.Remove(row);                                  // alta aún no enviada: desaparece sin más
            else _pending[row] = new PendingEdit(DataEditKind.Delete, new Dictionary<string, object?>());
        }
        RefreshView();
    }

    void RevertChanges()
    {
        // Removes both the pending change and the local insert; a reverted insert vanishes from
        // the view.
        foreach (var row in SelectedRawRows()) { _pending.Remove(row); _inserted.Remove(row); }
        RefreshView();
    }

    /// <summary>
    /// Rebuilds every grid row from the effective values, with nulls stored as DBNull, then
    /// refreshes the counter, buttons, headers, find state and stats.
    /// </summary>
    void RenderGrid()
    {
        _grid.Rows.Clear();
        foreach (var row in _view)
        {
            var cells = new object[_columns.Count];
            for (var i = 0; i < _columns.Count; i++)
                cells[i] = Value(row, _columns[i], out var value) && value != null ? value : DBNull.Value;
            _grid.Rows.Add(cells);
        }

        // Auto-sizes once per load on the first render that has rows; widths grow by 6 and are
        // clamped to 60–320.
        if (_autoSize && _view.Count > 0)
        {
            _autoSize = false;
            _grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
            foreach (DataGridViewColumn column in _grid.Columns)
                column.Width = Math.Clamp(column.Width + 6, 60, 320);
        }

        // Example: with 400 earlier rows and a page of 200 the counter reads 401–600; an empty
        // page starts the range at 0.
        var recordFrom = _page.Count == 0 ? 0 : _rowsBefore + 1;
        var recordTo = _rowsBefore + _page.Count;
        var counter = _loaded?.NoSql ?? false
            ? _total >= 0
                ? L.T(UiStrings.NoSqlRecordsOf, _page.Count.ToString(UiStrings.CountFormat), _total.ToString(UiStrings.CountFormat))
                : L.T(UiStrings.NoSqlRecord, _page.Count.ToString(UiStrings.CountFormat))
            : L.T("Registros: from-to (total)", recordFrom.ToString(UiStrings.CountFormat), recordTo.ToString(UiStrings.CountFormat), _total.ToString(UiStrings.CountFormat));
        // The filter ratio appears only when the filter hides some of the page rows plus local
        // inserts.
        if (_view.Count != _page.Count + _inserted.Count)
            counter += " · " + L.T("filtro N/M", _view.Count, _page.Count + _inserted.Count);
        if (_pending.Count > 0) counter += " · " + L.T("cambios N", _pending.Count);
        _lblCounter.Text = counter;
        _btnClearFilter.Enabled = _columns.Count > 0;
        UpdateButtons();
        UpdateHeaders();
        UpdateFindState();
        UpdateStats();
        StatusChanged?.Invoke(_lblCounter.Text);
    }

    void UpdateButtons()
    {
        var selection = _grid.SelectedRows.Count > 0;
        _tbPrev.Enabled = _back.Count > 0;
        // A short page means the end was reached: with page size 200 and 137 rows, Next is
        // disabled.
        _tbNext.Enabled = _page.Count == (int)_numPageSize.Value && _pageLastKey != null;
        _tbCsv.Enabled = _view.Count > 0;
        _tbColumns.Enabled = _columns.Count > 0;
        _tbRecord.Enabled = _tbCopy.Enabled = selection;
        _tbDelete.Enabled = selection;     // marca la fila como borrada (no inmediato)
        _tbRevert.Enabled = _tbApply.Enabled = _pending.Count > 0;
    }

    async Task ApplyChangesAsync()
    {
        var loaded = _loaded;
        if (loaded == null || _pending.Count == 0) return;

        var provider = _factory.GetProvider(loaded.Profile.Type);
        // Inserts carry no original row; updates and deletes pass the original row read from the
        // server, so statements identify rows by the original key values.
        var edits = _pending.Select(pair => new DataEdit(pair.Value.Kind, pair.Value.Kind == DataEditKind.Insert ? null : pair.Key, pair.Value.Values));
        var statements = DataEditScript.Build(provider.GetDialect(), loaded.Origin.Text, _key, _schema, edits);
        // No statements, or a declined confirmation, leaves the pending changes untouched.
        if (statements.Count == 0 || !Confirm(loaded, statements)) return;

        string? error = null;
        SetBusy(true);
        await Task.Yield();
        try
        {
            await provider.ApplyEditsAsync(loaded.Profile, loaded.Origin.Text, statements);
            // Each applied statement is logged with profile and origin, only after the whole apply
            // call returned.
            foreach (var statement in statements)
                EditLog.Value.LogInformation("{Profile} | {Origin} | {Operation}",
                    loaded.Profile.Name, loaded.Origin.Text, statement.Preview);
            _pending.Clear();
            _inserted.Clear();
            // Recounts and re-reads the same page from the same start key, so the grid shows the
            // server's state after the change.
            _total = await provider.CountAsync(loaded.Profile, loaded.Origin, loaded.Where);
            await FetchPageAsync(loaded, _afterKey);
            RefreshView();
            StatusChanged?.Invoke(L.T("saved.status", statements.Count));
        }
        catch (System.Data.DBConcurrencyException ex)
        {
            // A concurrency error gets its own message; on any error the pending changes stay in
            // place so they can be retried or reverted.
            error = L.T("cambios.mas.recuperando", ex.Message);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            SetBusy(false);
            // On success RefreshView has already rendered; on error the grid is redrawn with the
            // pending changes, and the message is shown once busy ends.
            if (_columns.Count > 0 && error != null) RenderGrid();
        }

        if (error != null) UiBuilders.ShowError(this, error);
    }

    /// <summary>Muestra el guion antes de aplicarlo. En producción hay que escribir el
    /// nombre de la tabla; las bajas piden una segunda confirmación.</summary>
    bool Confirm(LoadedSource loaded, IReadOnlyList<DataEditStatement> statements)
    {
        var table = loaded.Origin.Text;
        // A profile counts as production when its normalized environment contains the production
        // marker; then Apply stays disabled until the table name is typed.
        var production = loaded.Profile.NormalizedEnvironment.Contains(UiStrings.ProductionEnvironment, StringComparison.OrdinalIgnoreCase);
        int Count(DataEditKind kind) => statements.Count(statement => statement.Kind == kind);

        using var form = new Form
        {
            Text = L.T(UiStrings.ApplyChangesTitle), StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(780, 540), MinimizeBox = false, ShowInTaskbar = false,
            Font = new Font(L.UiFont, 9.5f)
        };
        FormIconHelper.ApplyFormIcon(form);

        var script = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
            WordWrap = false, Font = new Font(UiStrings.MonospaceFont, 10), BackColor = SystemColors.Window,
            BorderStyle = BorderStyle.None,
            Text = string.Join(Environment.NewLine, statements.Select(statement => statement.Preview))
        };
        var summary = new Label
        {
            Dock = DockStyle.Top, Height = 48, Padding = new Padding(10, 8, 10, 0),
            Text = L.T(UiStrings.ApplySummary, Count(DataEditKind.Insert), Count(DataEditKind.Update),
                Count(DataEditKind.Delete), table, loaded.Profile.Name)
        };
        var apply = new Button { Text = L.T(UiStrings.Apply), AutoSize = true, DialogResult = DialogResult.OK, Enabled = !production };
        var cancel = new Button { Text = L.T(UiStrings.Cancel), AutoSize = true, DialogResult = DialogResult.Cancel };
        var copy = new Button { Text = L.T(UiStrings.CopyScript), AutoSize = true };
        copy.Click += (_, _) => { try { Clipboard.SetText(script.Text); } catch { } };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        buttons.Controls.AddRange(new Control[] { cancel, apply, copy });

        // The script is added first so it fills the space left by the docked controls added after
        // it.
        form.Controls.Add(script);
        if (production)
        {
            var typed = new TextBox { Dock = DockStyle.Bottom, Margin = new Padding(10) };
            // Matches the typed text to the table name, trimmed and ignoring case.
            typed.TextChanged += (_, _) => apply.Enabled = typed.Text.Trim().Equals(table.Trim(), StringComparison.OrdinalIgnoreCase);
            form.Controls.Add(new Label
            {
                Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(10, 6, 10, 0),
                ForeColor = Color.Firebrick, Text = L.T(UiStrings.TypeTableToConfirm, table)
            });
            form.Controls.Add(typed);
        }
        form.Controls.Add(buttons);
        form.Controls.Add(summary);
        form.Controls.Add(UiBuilders.CreateSectionHeader(form.Text, null));
        form.CancelButton = cancel;

        if (form.ShowDialog(this) != DialogResult.OK) return false;
        var deletes = Count(DataEditKind.Delete);
        // After the dialog, any deletes need a second Yes; that prompt defaults to No.
        return deletes == 0 || MessageBox.Show(this, L.T(UiStrings.ConfirmDeletes, deletes, table), L.T(UiStrings.ApplyChangesTitle),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    void CopyRows()
    {
        if (_grid.SelectedRows.Count == 0) return;
        // Copies at most the licence row limit; rows follow grid order, and the status line
        // mentions the upgrade text when rows were cut.
        var limit = ExportRules.CopyRowLimit(LicenseHelper.Gate);
        var rows = _grid.SelectedRows.Cast<DataGridViewRow>().Where(IsLoadedRow).OrderBy(row => row.Index).ToList();
        var truncated = limit is { } max && rows.Count > max;
        if (truncated) rows = rows.Take(limit!.Value).ToList();

        var builder = new StringBuilder();
        // First line holds the visible column names; values use invariant text with tabs and line
        // feeds replaced by spaces, not the grid's formatting.
        builder.AppendLine(string.Join(UiStrings.CopySeparator, VisibleColumns()));
        foreach (var gridRow in rows)
        {
            if (gridRow.Index >= _view.Count) continue;
            var row = _view[gridRow.Index];
            builder.AppendLine(string.Join(UiStrings.CopySeparator, VisibleColumns().Select(column =>
                Value(row, column, out var value) && value is not null and not DBNull
                    ? Convert.ToString(value, CultureInfo.InvariantCulture)?.Replace('\t', ' ').Replace('\n', ' ')
                    : string.Empty)));
        }

        try
        {
            // Clipboard errors are swallowed, and the status line is then not updated.
            Clipboard.SetText(builder.ToString());
            StatusChanged?.Invoke(L.T(UiStrings.CopiedRows, rows.Count)
                + (truncated ? UiStrings.LimitSeparator + LicenseHelper.GetUpgradeText(Capability.UnlimitedRows) : string.Empty));
        }
        catch
        {
        }
    }

    void ExportCsv()
    {
        // Exports the whole filtered, sorted view over visible columns, with values in invariant
        // text.
        if (_view.Count == 0) return;
        using var dialog = new SaveFileDialog
        {
            Filter = UiStrings.CsvFilter, DefaultExt = UiStrings.CsvExtension,
            AddExtension = true, FileName = UiStrings.CsvFileName
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // Writes UTF-8 with a byte-order mark and overwrites any existing file; errors go to
            // the status line.
            using var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true));
            var columns = VisibleColumns();
            writer.WriteLine(string.Join(UiStrings.CsvSeparator, columns.Select(CsvEscape)));
            foreach (var row in _view)
                writer.WriteLine(string.Join(UiStrings.CsvSeparator, columns.Select(column => CsvEscape(
                    Value(row, column, out var value) && value is not null and not DBNull
                        ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
                        : string.Empty))));
            StatusChanged?.Invoke(L.T(UiStrings.ExportedTo, dialog.FileName));
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(ex.Message);
        }
    }

    static string CsvEscape(string value)
    {
        // A value is wrapped in the Quote string, with embedded occurrences doubled, only when it
        // contains a comma, a double quote or a line feed.
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n')) return value;
        return UiStrings.Quote + value.Replace(UiStrings.Quote, UiStrings.DoubledQuote) + UiStrings.Quote;
    }

    void SetBusy(bool busy)
    {
        // Shows or hides the banner by switching the row height and forcing a layout; the Refresh
        // paints it before the caller's await.
        UseWaitCursor = busy;
        _loadingBanner.Visible = busy;
        _loadingRow.Height = busy ? LoadingBannerHeight : 0;
        _dataArea.PerformLayout();
        if (busy)
        {
            _loadingLabel.Text = L.T(UiStrings.Loading);
            _loadingBanner.BringToFront();
            _loadingBanner.Parent?.Refresh();
        }
        // Disables grid, toolbar, page size and source picker while busy; find and clear-filter
        // are turned back on only by the next RenderGrid.
        _grid.Enabled = !busy;
        _toolbar!.Enabled = _numPageSize.Enabled = !busy;   // navegar/editar a mitad de lectura no es coherente
        _source.SetEnabled(!busy);
        if (busy)
            _btnFindPrevious.Enabled = _btnFindNext.Enabled = _btnClearFilter.Enabled = false;
    }

    /// <summary>
    /// Sends the text through StatusChanged when anyone is subscribed.
    /// </summary>
    void SetStatus(string text) => StatusChanged?.Invoke(text);

    /// <summary>Compares rows by reference (net48 has no System.Collections.Generic.ReferenceEqualityComparer).</summary>
    sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        /// <summary>
        /// Keys rows by identity: Equals uses ReferenceEquals and hashing uses the runtime identity
        /// hash, so two rows with equal contents stay distinct keys.
        /// </summary>
        public static ReferenceEqualityComparer Instance { get; } = new();
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object? obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj!);
    }
}
