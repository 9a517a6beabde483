/*
 * Implements a dialog for writing SQL against one connection profile and test-running it. The left
 * tree lists the profile's tables, and expanding a table loads its columns lazily. Checking tables
 * or columns records marks that SelectBuilder turns into a SELECT, or that are appended to SQL the
 * user typed. Each edit restarts a 300 ms timer, which re-colours the syntax and syncs the
 * parameter grid with the parameter names found in the text. A '.', a space after FROM/JOIN or
 * Ctrl+Space opens a completion popup fed from cached column lists. Parameter definitions live in
 * a name-keyed dictionary and are written back as a header ahead of the body whenever the SQL is
 * validated, tested, saved or accepted.
 */
using DorvaRo.Application.Services.SqlAssist;
using DorvaRo.UI.Controls;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using UiStrings = global::Resources.UiStrings;

namespace DorvaRo.UI;

/// <summary>
/// Standalone query editor + tester for one connection profile.
/// </summary>
public sealed class SelectEditorForm : Form
{
    /// <summary>
    /// Page size passed to StreamPagesAsync; RunTestAsync keeps only the first page it receives, so
    /// the grid shows one page of this requested size.
    /// </summary>
    private const int TestRows = 100;
    /// <summary>
    /// Win32 message identifiers sent through SendMessage: the first two read and restore the
    /// editor's scroll position in Highlight, the last suspends repainting in EnsureLineBackdrop.
    /// </summary>
    private const int EmGetFirstVisibleLine = 206;
    private const int EmLineScroll = 182;
    private const int WmSetRedraw = 11;

    /// <summary>
    /// Resolves the database provider for the profile's type on every use; nothing here holds a
    /// provider instance.
    /// </summary>
    private readonly IProviderFactory _factory;
    private readonly ConnectionProfile _profile;
    /// <summary>Cancelled when the form closes - detached async loads stop.</summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Non-null only while RunTestAsync is in flight; ValidateAsync and RunTestAsync treat it as a
    /// busy flag, and the Cancel button and Escape cancel through it.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Assigned in BuildChrome, which the constructor calls before any handler can touch these
    /// buttons.
    /// </summary>
    private ToolStripButton _btnTest = null!;
    private ToolStripButton _btnCancelTest = null!;
    private readonly TextBox _txtFilter;
    private readonly TreeView _tree;
    private readonly BandedRichTextBox _editor;
    private readonly DataGridView _paramGrid;
    private readonly Label _paramHint;
    private readonly Panel _paramPanel;
    private readonly DataGridView _result;
    private readonly Label _status;
    /// <summary>
    /// Debounce timer: TextChanged restarts it, and its Tick runs Highlight once typing has paused
    /// for 300 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _delay = new() { Interval = 300 };
    private SplitContainer _main = null!;
    private SplitContainer _right = null!;
    /// <summary>
    /// Display names of the profile's tables, schema-qualified except for the default schema,
    /// sorted case-insensitively; RenderTree filters it and completion offers it.
    /// </summary>
    private List<string> _allTables = new();
    /// <summary>
    /// Parameter definitions keyed case-insensitively by name. Entries outlive the grid rows, so a
    /// parameter that disappears from the SQL and comes back keeps its type and value.
    /// </summary>
    private readonly Dictionary<string, QueryParameter> _known = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True while UpdateParameters rebuilds grid rows, so CellValueChanged does not copy those
    /// programmatic writes into _known.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Per-table column cache filled by ColumnsAsync. Only successful loads are stored, so a failed
    /// table is retried on the next request.
    /// </summary>
    private readonly Dictionary<string, List<ColumnSchema>> _cols = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-table foreign-key cache; failures are stored as empty lists, so they are not retried.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<ForeignKeyRef>> _fks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ordered selection marks from the tree; a mark whose column is SelectBuilder.Star stands for
    /// the whole table. Order is kept on purpose, since SelectBuilder.Build receives the list as
    /// is.
    /// </summary>
    private readonly List<BuilderColumn> _marks = new();
    /// <summary>
    /// The exact text SelectBuilder last produced. While the editor still equals it, check changes
    /// rebuild the SQL instead of patching it.
    /// </summary>
    private string? _lastBuilt;
    /// <summary>
    /// Set whenever code, not the user, changes a tree node's Checked state, so the AfterCheck
    /// handler ignores those changes.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Set by a double-click's MouseDown and cleared on MouseUp, so the double-click inserts a name
    /// without also expanding or collapsing the node.
    /// </summary>
    private bool _suppressToggle;
    /// <summary>
    /// Bumped on every check change; RefreshSqlAsync drops its result if a newer change started
    /// while it awaited column or key loads.
    /// </summary>
    private int _buildSeq;
    private readonly SuggestPopup _popup = new();
    /// <summary>
    /// Candidate list for the open completion; RefreshCompletion filters it by the typed prefix.
    /// </summary>
    private List<string> _compItems = new();
    /// <summary>
    /// Text index where the completed word starts; -1 means no completion is active.
    /// </summary>
    private int _compStart = -1;
    /// <summary>
    /// Bumped by each completion request and each dismissal, so an awaited load can tell it has
    /// been superseded.
    /// </summary>
    private int _compSeq;
    /// <summary>
    /// Line whose backdrop is currently tinted; -1 forces EnsureLineBackdrop to repaint even when
    /// the caret stays on the same line.
    /// </summary>
    private int _hlLine = -1;
    /// <summary>
    /// True while the highlighter or backdrop code moves the selection or recolours text, so
    /// TextChanged and SelectionChanged ignore the events this raises.
    /// </summary>
    private bool _hlBusy;
    /// <summary>
    /// Prevents a second validation from starting while one is awaiting the provider.
    /// </summary>
    private bool _validating;

    /// <summary>
    /// Display names for every QueryParamType value; they fill the Type combo column, and
    /// RowParameter parses them back.
    /// </summary>
    private static readonly string[] TypeNames =
        Enum.GetValues<QueryParamType>().Select(QueryParameter.TypeName).ToArray();

    /// <summary>
    /// Raw user32 entry points. The rest of the class only calls the wrappers below, which turn a
    /// missing library into a neutral return value.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern int SendMessageNative(nint hWnd, int msg, int wParam, int lParam);

    [DllImport("user32.dll", EntryPoint = "CreateCaret")]
    private static extern bool CreateCaretNative(nint hWnd, nint bitmap, int width, int height);

    [DllImport("user32.dll", EntryPoint = "ShowCaret")]
    private static extern bool ShowCaretNative(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetCaretPos")]
    private static extern bool GetCaretPosNative(out Point point);

    [DllImport("user32.dll", EntryPoint = "SetCaretPos")]
    private static extern bool SetCaretPosNative(int x, int y);

    // Without user32 (Mono) the calls do nothing: no redraw batching, no wide caret, no scroll restore.
    private static int SendMessage(nint hWnd, int msg, int wParam, int lParam)
    {
        try { return SendMessageNative(hWnd, msg, wParam, lParam); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return 0; }
    }

    private static bool CreateCaret(nint hWnd, nint bitmap, int width, int height)
    {
        try { return CreateCaretNative(hWnd, bitmap, width, height); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    private static bool ShowCaret(nint hWnd)
    {
        try { return ShowCaretNative(hWnd); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    private static bool GetCaretPos(out Point point)
    {
        try { return GetCaretPosNative(out point); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { point = Point.Empty; return false; }
    }

    private static bool SetCaretPos(int x, int y)
    {
        try { return SetCaretPosNative(x, y); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    /// <summary>SQL (parameter header + body); replaced when the user accepts.</summary>
    public string? Sql { get; private set; }

    /// <summary>
    /// Builds the controls, splits initialSql into its parameter header (kept in _known) and body
    /// (shown in the editor), then wires events. Tables are loaded only after the form is first
    /// shown.
    /// </summary>
    public SelectEditorForm(IProviderFactory factory, ConnectionProfile profile, string? initialSql)
    {
        _factory = factory;
        _profile = profile;
        // Sql starts as the incoming text, so closing with Cancel hands the caller back what it
        // passed in, or an empty string for null.
        Sql = initialSql ?? string.Empty;

        Text = L.T(I18nKeys.QueryTitleFormat) + "  -  " + profile.Name;
        ClientSize = new Size(1100, 720);
        MinimumSize = new Size(820, 540);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        _txtFilter = new TextBox
        {
            Dock = DockStyle.Top,
            PlaceholderText = L.T(I18nKeys.TableFilter)
        };

        _tree = new TreeView
        {
            Dock = DockStyle.Fill,
            HideSelection = false,
            ShowLines = false,
            FullRowSelect = true,
            ItemHeight = 22,
            BorderStyle = BorderStyle.FixedSingle,
            CheckBoxes = true
        };

        _editor = new BandedRichTextBox
        {
            Dock = DockStyle.Fill,
            WordWrap = false,
            DetectUrls = false,
            AcceptsTab = true,
            BorderStyle = BorderStyle.None,
            ScrollBars = RichTextBoxScrollBars.Both,
            Font = new Font("Consolas", 10f),
            BackColor = Color.White,
            ForeColor = CodeHighlighter.Light.Fg
        };

        // Both grids share BuildGrid's styling; the parameter grid gets a read-only name column, a
        // type combo and a fill-width value column.
        _paramGrid = BuildGrid();
        _paramGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = nameof(QueryParameter.Name), HeaderText = L.T(I18nKeys.ParameterColumnName), ReadOnly = true, Width = 200
        });
        var typeCol = new DataGridViewComboBoxColumn
        {
            Name = nameof(QueryParameter.Type), HeaderText = L.T(I18nKeys.ParameterColumnType), Width = 110,
            FlatStyle = FlatStyle.Flat
        };
        typeCol.Items.AddRange(TypeNames);
        _paramGrid.Columns.Add(typeCol);
        _paramGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = nameof(QueryParameter.Value), HeaderText = L.T(I18nKeys.ParameterColumnValue),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
        });
        // Committing as soon as a cell is dirty makes a combo pick raise CellValueChanged
        // immediately, not only when focus leaves the cell.
        _paramGrid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_paramGrid.IsCurrentCellDirty) { _paramGrid.CommitEdit(DataGridViewDataErrorContexts.Commit); }
        };
        _paramGrid.CellValueChanged += (_, e) =>
        {
            // Ignores the rebuild writes from UpdateParameters and header-row notifications.
            if (_syncing || e.RowIndex < 0) { return; }
            var q = RowParameter(_paramGrid.Rows[e.RowIndex]);
            // Stores the edited row under its name, so the value survives later grid rebuilds.
            _known[q.Name] = q;
        };
        // Suppresses the exception for cell values the grid rejects, such as a combo value not in
        // its Items, so the user sees no error dialog.
        _paramGrid.DataError += (_, e) => e.ThrowException = false;
        UiBuilders.KeepGridEdits(_paramGrid);

        _paramHint = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.Gray,
            TextAlign = ContentAlignment.MiddleLeft
        };

        _paramPanel = new Panel { Dock = DockStyle.Bottom };

        _result = BuildGrid();

        _status = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };

        BuildChrome();

        // Header parameters are remembered before the body is shown, so the first UpdateParameters
        // fills the grid with their stored types and values.
        foreach (var p in QueryParameters.ReadHeader(Sql))
        {
            _known[p.Name] = p;
        }

        // The editor holds only the body; ComposeSql writes a fresh header from the grid whenever
        // the full SQL is needed.
        _editor.Text = QueryParameters.Body(Sql);
        _paramHint.Text = L.T(I18nKeys.QueryParamHint);
        _status.ForeColor = Color.DimGray;

        // Events raised by the highlighter's own formatting are skipped. Real edits restart the
        // debounce timer and refilter an open completion at once.
        _editor.TextChanged += (_, _) =>
        {
            if (_hlBusy) { return; }
            _delay.Stop();
            _delay.Start();
            RefreshCompletion();
        };
        // Every caret move re-tints the current line's backdrop if the line changed.
        _editor.SelectionChanged += (_, _) => EnsureLineBackdrop();
        // Deferred so the wide caret is created after the focus change has finished processing.
        _editor.GotFocus += (_, _) => BeginInvoke(new Action(HighlightCurrentLine));
        _editor.LostFocus += (_, _) => DismissCompletion();
        _editor.MouseDown += (_, _) => DismissCompletion();
        // KeyPress fires before the character is inserted, so both branches defer via BeginInvoke
        // until the '.' or space is in the text and the caret is after it.
        _editor.KeyPress += (_, e) =>
        {
            if (e.KeyChar == '.')
            {
                BeginInvoke(new Action(() => _ = ShowCompletionAsync(false)));
                return;
            }
            // A space opens completion only when FromContext sees a FROM/JOIN clause before the
            // caret.
            if (e.KeyChar == ' ')
            {
                BeginInvoke(new Action(() =>
                {
                    if (FromContext()) { _ = ShowCompletionAsync(false); }
                }));
            }
        };
        _popup.ItemClicked += OnSuggestClicked;
        Deactivate += (_, _) => DismissCompletion();

        _delay.Tick += (_, _) =>
        {
            _delay.Stop();
            Highlight();
        };
        _editor.KeyDown += OnEditorKeyDown;

        _txtFilter.TextChanged += (_, _) => RenderTree();
        // Clicks > 1 marks the MouseDown of a double-click; the flag cancels the expand/collapse
        // toggle that double-click would otherwise cause.
        _tree.MouseDown += (_, e) => _suppressToggle = e.Clicks > 1;
        _tree.MouseUp += (_, _) => _suppressToggle = false;
        // The handler returns at the first await, so the node expands showing its placeholder, and
        // ExpandAsync swaps in the columns when they arrive.
        _tree.BeforeExpand += async (_, e) =>
        {
            if (_suppressToggle) { e.Cancel = true; return; }
            await ExpandAsync(e.Node!);
        };
        _tree.BeforeCollapse += (_, e) => { if (_suppressToggle) { e.Cancel = true; } };

        _tree.NodeMouseDoubleClick += (_, e) => InsertFromTree(e.Node);
        // Only user clicks reach ApplyCheckAsync; changes made while _checking is set come from
        // code.
        _tree.AfterCheck += (_, e) =>
        {
            if (!_checking && e.Node is not null) { _ = ApplyCheckAsync(e.Node); }
        };
        // A right-click first selects the node, so the menu clearly applies to the row under the
        // mouse.
        _tree.NodeMouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Right)
            {
                _tree.SelectedNode = e.Node;
                ShowTreeMenu(e.Node, e.Location);
            }
        };
        // Splitter sizes and focus are set on Shown, once the controls have their real sizes.
        Shown += (_, _) => _ = SetupLayoutAsync();
        FormClosed += (_, _) =>
        {
            // Cancelling the lifetime token ends pending table, column, key and test loads; the
            // timer and popup are owned here and disposed with the form.
            _lifetime.Cancel();
            _delay.Dispose();
            _popup.Dispose();
        };
    }

    /// <summary>
    /// Common grid styling: read-only row structure, no row headers, horizontal cell borders and
    /// navy header text. Columns are not auto-sized by default.
    /// </summary>
    private static DataGridView BuildGrid() =>
        new()
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.FixedSingle,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            EnableHeadersVisualStyles = false,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
            ColumnHeadersDefaultCellStyle =
            {
                BackColor = Color.FromArgb(235, 238, 244),
                ForeColor = UiBuilders.BrandNavy,
                SelectionBackColor = Color.FromArgb(235, 238, 244)
            },
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
        };

    /// <summary>
    /// Bold navy caption docked at the top of a section panel.
    /// </summary>
    private static Label Section(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Top,
        Height = 24,
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = UiBuilders.BrandNavy,
        Font = new Font(L.UiFont, 9.5f, FontStyle.Bold)
    };

    /// <summary>
    /// Assembles the toolbar, tree, editor, parameter panel, result grid and status bar. Inside
    /// each host the Fill control is added before its docked edges, because WinForms docks the
    /// last-added control first, so the Fill control takes what space remains.
    /// </summary>
    private void BuildChrome()
    {
        var toolbar = new ToolStrip
        {
            Dock = DockStyle.Fill,
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(16, 16),
            Margin = Padding.Empty,
            BackColor = BackColor
        };
        // The test and cancel buttons are kept in fields so RunTestAsync can swap their enabled
        // states; F5 reaches the same method through ProcessCmdKey.
        _btnTest = CreateToolButton("  F5" + L.T(I18nKeys.QueryTest), L.T(I18nKeys.QueryTest), null, () => _ = RunTestAsync());
        _btnCancelTest = CreateToolButton(L.T(I18nKeys.Cancel), L.T(I18nKeys.Cancel), null, () => _run?.Cancel());
        // Starts disabled because no test is running yet.
        _btnCancelTest.Enabled = false;
        toolbar.Items.AddRange(new ToolStripItem[]
        {
            CreateToolButton(L.T(I18nKeys.OpenFile), L.T(I18nKeys.QueryOpenHint), IconFactory.FolderIcon(), () => Open()),
            CreateToolButton(L.T(I18nKeys.SaveFile), L.T(I18nKeys.QuerySaveHint), IconFactory.DiskIcon(), () => Save()),
            new ToolStripSeparator(),
            CreateToolButton(L.T(I18nKeys.QueryFormat), L.T(I18nKeys.QueryFormatHint), IconFactory.EditIcon(), () => Format()),
            CreateToolButton(L.T(I18nKeys.QueryValidate), L.T(I18nKeys.QueryValidateHint), IconFactory.FlashIcon(), () => _ = ValidateAsync()),
            new ToolStripSeparator(),
            _btnTest,
            _btnCancelTest
        });
        UiBuilders.AddSeparators(toolbar);

        var toolHost = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 28,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        };
        // Row 0 holds the toolbar; row 1 is a 2-pixel navy rule beneath it.
        toolHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        toolHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 2));
        toolHost.Controls.Add(toolbar, 0, 0);
        toolHost.Controls.Add(new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = UiBuilders.BrandNavy }, 0, 1);

        var treeHost = new Panel { Dock = DockStyle.Fill };
        treeHost.Controls.Add(_tree);
        // Added after the tree, so the filter box docks above it; the header label, added last,
        // docks above both.
        treeHost.Controls.Add(_txtFilter);
        treeHost.Controls.Add(new Label
        {
            Text = L.T(I18nKeys.SectionTables).ToUpperInvariant(),
            Dock = DockStyle.Top,
            Height = 28,
            Padding = new Padding(6, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font(L.UiFont, 9f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = UiBuilders.BrandNavy
        });

        _paramPanel.Controls.Add(_paramGrid);
        _paramPanel.Controls.Add(_paramHint);
        _paramPanel.Controls.Add(Section(L.T(I18nKeys.SectionParameters)));

        var editHost = new Panel { Dock = DockStyle.Fill };
        editHost.Controls.Add(_editor);
        editHost.Controls.Add(new Label
        {
            Text = L.T(I18nKeys.SectionQuery),
            Dock = DockStyle.Bottom,
            Height = 20,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.DimGray
        });
        // The parameter panel docks at the bottom of the editor area, under the query caption
        // label.
        editHost.Controls.Add(_paramPanel);

        var resultHost = new Panel { Dock = DockStyle.Fill };
        resultHost.Controls.Add(_result);
        resultHost.Controls.Add(Section(L.T(I18nKeys.SectionResult)));

        _right = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        _right.Panel1.Controls.Add(editHost);
        _right.Panel2.Controls.Add(resultHost);

        _main = new SplitContainer { Dock = DockStyle.Fill };
        _main.Panel1.Controls.Add(treeHost);
        _main.Panel2.Controls.Add(_right);
        // Added after _right, so the toolbar docks at the top of Panel2 and the split container
        // fills the rest.
        _main.Panel2.Controls.Add(toolHost);

        // The OK button sets no DialogResult itself; OnInsert first stores the composed SQL and
        // then closes the dialog.
        var btnInsert = UiBuilders.CreatePrimaryButton(I18nKeys.OK);
        var btnCancel = UiBuilders.CreateSecondaryButton(L.T(I18nKeys.Cancel));
        btnInsert.Click += OnInsert;
        btnCancel.DialogResult = DialogResult.Cancel;
        CancelButton = btnCancel;

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(0, 6, 0, 0)
        };
        buttons.Controls.AddRange(new Control[] { btnCancel, btnInsert });

        var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        statusBar.Controls.Add(_status);
        statusBar.Controls.Add(buttons);

        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 6) };
        host.Controls.Add(_main);
        host.Controls.Add(statusBar);
        Controls.Add(host);

        // Starts sized for zero parameters, the state that shows only the hint label.
        SetParamPanelHeight(0);
    }

    /// <summary>
    /// Runs once after the form is shown: applies splitter minimums and positions, colours the
    /// initial SQL, focuses the editor and loads the table list. The layout block is wrapped
    /// because these setters throw when the window is smaller than the minimums.
    /// </summary>
    private async Task SetupLayoutAsync()
    {
        try
        {
            _main.Panel1MinSize = 160;
            _main.Panel2MinSize = 400;
            _main.SplitterDistance = 270;
            _right.Panel1MinSize = 160;
            _right.Panel2MinSize = 100;
            // Gives the editor 58% of the right-hand height; for example, a 600-pixel panel splits
            // at 348.
            _right.SplitterDistance = (int)(_right.Height * 0.58);
        }
        catch (InvalidOperationException) { /* window narrower than mins */ }

        Highlight();
        _editor.Focus();
        EnsureLineBackdrop();
        await LoadTablesAsync();
    }

    /// <summary>
    /// Fetches table names from the provider, shows them in the tree and reports the count or the
    /// error in the status bar.
    /// </summary>
    private async Task LoadTablesAsync()
    {
        _status.Text = L.T(I18nKeys.QueryLoadingTables);
        _status.ForeColor = Color.DimGray;
        try
        {
            var list = await _factory.GetProvider(_profile.Type).GetTablesAsync(_profile, _lifetime.Token);
            // A table with no schema, an empty schema or the schema "public" keeps its bare name;
            // any other schema is prefixed. For example, ("sales", "Order") becomes "sales.Order"
            // and ("public", "users") becomes "users".
            _allTables = list.Select(t =>
                    t.SchemaName is not { Length: > 0 } s || s.Equals("public", StringComparison.OrdinalIgnoreCase)
                        ? t.TableName
                        : s + "." + t.TableName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            RenderTree();
            _status.Text = L.T(I18nKeys.QueryTablesLoaded, _allTables.Count);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _status.Text = L.T(I18nKeys.QueryTablesFailed, ex.Message);
            _status.ForeColor = Color.Firebrick;
        }
    }

    /// <summary>
    /// Rebuilds the whole tree from _allTables, keeping names that contain the filter text. Each
    /// table gets a placeholder child, so it shows an expander before its columns are loaded.
    /// </summary>
    private void RenderTree()
    {
        var filter = _txtFilter.Text.Trim();
        // The Checked assignments below must not reach ApplyCheckAsync.
        _checking = true;
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        foreach (var name in _allTables.Where(n => filter.Length == 0
                                                   || n.Contains(filter, StringComparison.OrdinalIgnoreCase)))
        {
            var node = new TreeNode(name)
            {
                Tag = name,
                Checked = _marks.Any(m => Same(m.Table, name) && m.Column == SelectBuilder.Star)
            };
            node.Nodes.Add(Placeholder());
            _tree.Nodes.Add(node);
        }
        _tree.EndUpdate();
        _checking = false;
    }

    /// <summary>
    /// Replaces a table node's placeholder with its columns. Columns load through ColumnsAsync and
    /// its cache, so re-filtering the tree does not refetch them.
    /// </summary>
    private async Task ExpandAsync(TreeNode node)
    {
        // Runs only while the sole child is the placeholder (no Tag, loading text), so expanding
        // an already loaded node does nothing.
        if (node.Nodes.Count != 1 || node.Nodes[0].Tag != null || node.Nodes[0].Text != I18nKeys.QueryLoading)
        {
            return;
        }
        var table = (string)node.Tag!;
        var cols = await ColumnsAsync(table, report: true);
        // On failure or cancellation the node is collapsed with a fresh placeholder, so the next
        // expand tries again.
        if (cols is null)
        {
            node.Nodes.Clear();
            node.Collapse();
            node.Nodes.Add(Placeholder());
            return;
        }
        _checking = true;
        try
        {
            node.Nodes.Clear();
            foreach (var c in cols)
            {
                // A column shows as checked when its table is checked as a whole or when a mark
                // names that column.
                node.Nodes.Add(new TreeNode(c.ColumnName + ":  " + c.DisplayType)
                {
                    Tag = c,
                    Checked = node.Checked || _marks.Any(m => Same(m.Table, table) && m.Column == c.ColumnName)
                });
            }
        }
        finally { _checking = false; }
    }

    /// <summary>
    /// Shorthand used by Quote and ValidateAsync; each access asks the factory again.
    /// </summary>
    private IDatabaseProvider Provider => _factory.GetProvider(_profile.Type);

    /// <summary>Loads columns once per table.</summary>
    private async Task<List<ColumnSchema>?> ColumnsAsync(string table, bool report)
    {
        if (_cols.TryGetValue(table, out var cached))
        {
            return cached;
        }
        try
        {
            // The assignment stores the loaded list and returns it in one expression.
            return _cols[table] = await _factory.GetProvider(_profile.Type).GetColumnsAsync(
                _profile, DataOrigin.Table(table), _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            if (report)
            {
                _status.Text = L.T(I18nKeys.QueryColumnsFailed, ex.Message);
                _status.ForeColor = Color.Firebrick;
            }
            return null;
        }
    }

    /// <summary>
    /// Loads foreign-key references for a table once. A failed load is cached as empty, so building
    /// SQL goes ahead without key data for that table.
    /// </summary>
    private async Task LoadFkAsync(string table)
    {
        if (_fks.ContainsKey(table))
        {
            return;
        }
        try
        {
            _fks[table] = await _factory.GetProvider(_profile.Type).GetForeignKeyReferencesAsync(
                _profile, table, _lifetime.Token);
        }
        catch (Exception) { _fks[table] = Array.Empty<ForeignKeyRef>(); }
    }

    /// <summary>
    /// Placeholder child: Tag is null and the text is the loading key. ExpandAsync, ApplyCheckAsync
    /// and ShowTreeMenu all identify it this way.
    /// </summary>
    private static TreeNode Placeholder() => new(I18nKeys.QueryLoading) { StateImageIndex = -1 };

    /// <summary>
    /// Turns a user check change into changes to _marks. It then either rebuilds the SQL or patches
    /// the SQL the user typed.
    /// </summary>
    private async Task ApplyCheckAsync(TreeNode node)
    {
        // Placeholder rows carry no column, so their checkbox is simply reset.
        if (node.Tag is null)
        {
            SetChecked(node, false);
            return;
        }
        // Captured before any await, so RefreshSqlAsync can detect a later check change.
        var seq = ++_buildSeq;
        var on = node.Checked;
        string table;
        string col;
        // Table node: every earlier mark for the table is dropped, children mirror the new state,
        // and a checked table becomes a single Star mark.
        if (node.Parent is null)
        {
            table = (string)node.Tag;
            col = SelectBuilder.Star;
            _marks.RemoveAll(m => Same(m.Table, table));
            SetChildrenChecked(node, on);
            if (on) { _marks.Add(new(table, SelectBuilder.Star)); }
        }
        else
        {
            table = (string)node.Parent.Tag!;
            col = ((ColumnSchema)node.Tag).ColumnName;
            // Index of the table's Star mark, if the whole table is currently selected.
            var i = _marks.FindIndex(m => Same(m.Table, table) && m.Column == SelectBuilder.Star);
            // Checking a column of a fully selected table changes nothing.
            if (on && i >= 0) { return; }
            // Unchecking one column of a fully selected table replaces the Star mark, in the same
            // position, with marks for every other loaded column. For example, a Star table with
            // columns a, b and c leaves marks a and c after b is unchecked.
            if (!on && i >= 0)
            {
                _marks.RemoveAt(i);
                _marks.InsertRange(i, node.Parent.Nodes.Cast<TreeNode>()
                    .Where(c => c != node).Select(c => new BuilderColumn(table, ((ColumnSchema)c.Tag!).ColumnName)));
                // Clears the table checkbox under _checking, so no table-level uncheck runs and
                // clears the marks just inserted.
                SetChecked(node.Parent, false);
            }
            else if (on) { _marks.Add(new(table, col)); }
            else { _marks.RemoveAll(m => Same(m.Table, table) && m.Column == col); }
        }

        // Empty text, or text still equal to the last builder output, counts as builder-owned and
        // is regenerated from the marks.
        var current = _editor.Text;
        if (current.Trim().Length == 0 || current == _lastBuilt)
        {
            await RefreshSqlAsync(seq);
            return;
        }

        // An editor-typed SELECT exists: append the mark to its SELECT list, picking up its alias.
        // Asking before a rebuild beats writing broken SQL.
        if (!on)
        {
            // Unchecking updates only the marks; typed SQL is left as it is.
            return;
        }
        // Finds the alias the typed SQL uses for this table. Without one, nothing can be appended,
        // and the user is asked instead.
        var alias = SelectBuilder.AliasOf(current, table);
        var appended = alias is null
            ? null
            : SelectBuilder.AppendColumn(current, alias + "."
                + (col == SelectBuilder.Star ? SelectBuilder.Star : Quote(col)));
        // appended is null either when no alias was found or when SelectBuilder.AppendColumn
        // returned null.
        if (appended is not null)
        {
            SetEditorText(appended);
        }
        else if (MessageBox.Show(this, L.T(I18nKeys.QueryRebuild), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            // Only a Yes replaces the typed SQL with a fresh build from all marks.
            await RefreshSqlAsync(seq);
        }
    }

    /// <summary>
    /// Table names and marks compare without regard to case everywhere in this class.
    /// </summary>
    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sets one node's checkbox without triggering ApplyCheckAsync.
    /// </summary>
    private void SetChecked(TreeNode node, bool value)
    {
        _checking = true;
        try
        {
            node.Checked = value;
        }
        finally { _checking = false; }
    }

    /// <summary>
    /// Mirrors a table's state onto its loaded column nodes, skipping the placeholder, without
    /// triggering ApplyCheckAsync.
    /// </summary>
    private void SetChildrenChecked(TreeNode node, bool value)
    {
        _checking = true;
        try
        {
            foreach (TreeNode child in node.Nodes)
            {
                if (child.Tag != null)
                {
                    child.Checked = value;
                }
            }
        }
        finally { _checking = false; }
    }

    /// <summary>Rebuilds the editor SQL from the checked marks once their columns and foreign keys are loaded.</summary>
    private async Task RefreshSqlAsync(int seq)
    {
        // With no marks the editor is emptied and that empty text is recorded, so the next check
        // also rebuilds.
        if (_marks.Count == 0)
        {
            SetEditorText(string.Empty);
            _lastBuilt = _editor.Text;
            return;
        }
        var tables = _marks.Select(m => m.Table).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Loads run one table at a time. A failed column load leaves a gap in the cache, and
        // ColumnNames then supplies an empty list for that table.
        foreach (var table in tables)
        {
            await ColumnsAsync(table, report: true);
            await LoadFkAsync(table);
        }
        // A newer check change has started its own rebuild, so this result is dropped.
        if (seq != _buildSeq)
        {
            return;
        }
        var columns = tables.ToDictionary(t => t, ColumnNames, StringComparer.OrdinalIgnoreCase);
        SetEditorText(SelectBuilder.Build(_marks, _fks, columns, Quote));
        // Records the output, so later check changes know the text is still builder-owned.
        _lastBuilt = _editor.Text;
    }

    private void SetEditorText(string value) => _editor.Text = value;

    /// <summary>
    /// Quotes each dot-separated part on its own, using the provider dialect. A part stays bare
    /// only if it matches SimpleName and is not in Reserved, so in "schema.table" only the part
    /// that needs quoting gets quoted.
    /// </summary>
    private string Quote(string name)
    {
        var d = Provider.GetDialect();
        return string.Join('.', name.Split('.').Select(p =>
            SimpleName.IsMatch(p) && !Reserved.Contains(p) ? p : d.QuoteIdentifier(p)));
    }

    /// <summary>
    /// Identifier characters for word scanning and prefix checks: letters, digits and underscore.
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Double-click insertion: a table inserts its quoted name, and a column inserts its quoted
    /// name, alias-qualified when the SQL has an alias for that table.
    /// </summary>
    private void InsertFromTree(TreeNode? node)
    {
        if (node?.Tag is null)
        {
            return;
        }
        if (node.Parent is null)
        {
            SyncEditor(Quote((string)node.Tag), false);
            return;
        }
        var name = Quote(((ColumnSchema)node.Tag).ColumnName);
        SyncEditor(name, true, (string)node.Parent.Tag!);
    }

    /// <summary>
    /// Inserts <paramref name="name"/> at the caret, replacing the word under it. With <paramref name="on"/>
    /// and a <paramref name="table"/>, an unqualified name picks up the table's alias.
    /// </summary>
    private void SyncEditor(string name, bool on, string? table = null)
    {
        // With no range selected, the word around the caret is found by scanning identifier
        // characters left and right. For example, with the caret inside "cust|omer_id", s and e
        // span the whole word and it gets replaced.
        var text = _editor.Text;
        var old = _editor.SelectionStart;
        if (_editor.SelectionLength == 0)
        {
            var s = old;
            while (s > 0 && IsWordChar(text[s - 1])) { s--; }
            var e = old;
            while (e < text.Length && IsWordChar(text[e])) { e++; }
            // Selects only when identifier characters lie left of the caret; with the caret at a
            // word's start, the name is inserted in front of the word.
            if (s < old) { _editor.Select(s, e - s); }
            // Not qualified at the caret yet: prefix the table's alias.
            if (on && table is not null && (s <= 0 || text[s - 1] != '.'))
            {
                // Looks up the alias in the text as it was before the insertion.
                var alias = SelectBuilder.AliasOf(text, table);
                if (alias is not null)
                {
                    name = alias + "." + name;
                }
            }
        }
        // Replaces either the word chosen above or the user's own range selection.
        _editor.SelectedText = name;
        _editor.Focus();
    }

    /// <summary>
    /// Builds a context menu for a tree row: tables offer selecting all columns, and columns offer
    /// adding a WHERE condition or ORDER BY.
    /// </summary>
    private void ShowTreeMenu(TreeNode node, Point at)
    {
        if (node.Tag is null)
        {
            return; // placeholder row
        }
        var menu = new ContextMenuStrip();
        if (node.Parent is null)
        {
            // A table brings every column with it - `SELECT *` in the simple builder.
            menu.Items.Add(L.T(I18nKeys.QueryTableStar), null, (_, _) => node.Checked = true);
        }
        else
        {
            var table = (string)node.Parent.Tag!;
            var col = (ColumnSchema)node.Tag!;
            menu.Items.Add(L.T(I18nKeys.QueryColWhere), null, (_, _) => AppendWhere(table, col));
            menu.Items.Add(L.T(I18nKeys.QueryColOrderBy), null, (_, _) => OrderByCol(table, col));
        }
        // Disposal is deferred with BeginInvoke, so the menu is not disposed while its own Closed
        // event is still running.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(_tree, at);
    }

    /// <summary>The column name, prefixed with the table's alias when the editor SQL has one.</summary>
    private string QualifiedColumn(string table, ColumnSchema c)
    {
        var alias = SelectBuilder.AliasOf(_editor.Text, table);
        return (alias is null ? string.Empty : alias + ".") + Quote(c.ColumnName);
    }

    /// <summary>
    /// Appends a "column = :name" condition through SelectBuilder.AppendWhere and registers a
    /// parameter typed from the column, so the grid shows the right type once UpdateParameters
    /// runs.
    /// </summary>
    private void AppendWhere(string table, ColumnSchema c)
    {
        // With an empty editor there is no SELECT to extend.
        if (_editor.Text.Trim().Length == 0)
        {
            return; // Insert or check the table first
        }
        // Snake-case the column name for the parameter name.
        var name = Regex.Replace(c.ColumnName, "([a-z0-9])([A-Z])", "$1_$2");
        // A name starting with a digit gets a prefix, so "2ndName" becomes "P_2nd_Name".
        if (char.IsDigit(name[0]))
        {
            name = "P_" + name;
        }
        // Registered before the text changes, so the debounced UpdateParameters finds this entry
        // instead of defaulting to Text.
        _known[name] = new QueryParameter(name, ParamTypeOf(c), string.Empty);
        SetEditorText(SelectBuilder.AppendWhere(_editor.Text, QualifiedColumn(table, c) + " = :" + name));
    }

    /// <summary>
    /// Appends the alias-qualified column to the ORDER BY through SelectBuilder.
    /// </summary>
    private void OrderByCol(string table, ColumnSchema c)
    {
        if (_editor.Text.Trim().Length == 0)
        {
            return;
        }
        SetEditorText(SelectBuilder.AppendOrderBy(_editor.Text, QualifiedColumn(table, c)));
    }

    /// <summary>Declared column type to parameter type.</summary>
    private static QueryParamType ParamTypeOf(ColumnSchema c)
    {
        var t = c.DataType.ToLowerInvariant();
        if (t.Contains("date") || t.Contains("time"))
        {
            return QueryParamType.DateTime;
        }
        if (t.StartsWith("bool"))
        {
            return QueryParamType.Boolean;
        }
        if (t == "bit" || t == "bit(1)" || t == "bit varying")
        {
            return QueryParamType.Boolean;
        }
        if (t.Contains("int") || t.Contains("serial"))
        {
            return QueryParamType.Integer;
        }
        if (t == "numeric" || t == "money" || t == "decimal")
        {
            return (c.NumericScale ?? 0) == 0 ? QueryParamType.Integer : QueryParamType.Decimal;
        }
        if (t.Contains("float") || t.Contains("double") || t.Contains("real") || t.Contains("smallmoney"))
        {
            return QueryParamType.Decimal;
        }

        return QueryParamType.Text;
    }

    /// <summary>Completion applies only while typing a word right after FROM/JOIN.</summary>
    private bool FromContext()
    {
        // Tests the text before the caret for FROM or JOIN followed by whitespace, then only
        // letters, digits, underscores, dots and whitespace. For example, "FROM sales." matches,
        // while "FROM t," does not, because the comma ends the match.
        var at = _editor.SelectionStart;
        return at <= _editor.TextLength
               && Regex.IsMatch(_editor.Text[..at], @"\b(?:from|join)\s+[\w.\s]*$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Classifies the caret and offers only what fits there: tables after FROM/JOIN, a table's columns after
    /// its alias or name, or the columns in scope plus keywords after a column (that list only on Ctrl+Space).
    /// </summary>
    private async Task ShowCompletionAsync(bool manual)
    {
        // Each request takes a new number; a dismissal or a newer request during the awaits below
        // makes this one stale.
        var seq = ++_compSeq;
        var sql = _editor.Text;
        var caret = _editor.SelectionStart;
        var ctx = SqlCompletion.At(sql, caret);

        // Automatic triggers never open the general Any list; only Ctrl+Space does.
        if (ctx.Kind == CompletionKind.None || (!manual && ctx.Kind == CompletionKind.Any))
        {
            DismissCompletion();
            return;
        }

        var source = new List<string>();
        if (ctx.Kind is CompletionKind.Table or CompletionKind.Any)
        {
            // Table names are offered as Quote would write them.
            source.AddRange(_allTables.Select(Quote));
        }
        if (ctx.Kind == CompletionKind.Column)
        {
            // The word before the dot may be an alias. Aliases maps it to its table, and a word
            // that is not an alias is used as the table name. For example, "o." with "FROM orders
            // o" resolves to orders.
            var owner = ctx.Table is null ? null : SqlCompletion.Aliases(sql).GetValueOrDefault(ctx.Table) ?? ctx.Table;
            if (owner is not null)
            {
                source.AddRange((await ColumnsAsync(owner, report: false) ?? new()).Select(QuotedColumn));
            }
        }
        else if (ctx.Kind == CompletionKind.Any)
        {
            // The general list holds the columns of every distinct table that Aliases reports,
            // followed by the SQL keywords.
            foreach (var alias in SqlCompletion.Aliases(sql).Values.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                source.AddRange((await ColumnsAsync(alias, report: false) ?? new()).Select(BareColumn));
            }
            source.AddRange(Keywords);
        }
        // Superseded while loading.
        if (seq != _compSeq || _editor.SelectionStart != caret)
        {
            return;
        }

        // Duplicates are removed case-insensitively, keeping the first occurrence, so table and
        // column names rank ahead of keywords.
        _compItems = source.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Remembers where the word began, so RefreshCompletion can filter by what is typed after
        // it.
        _compStart = ctx.PrefixStart;
        RefreshCompletion();
    }

    /// <summary>Filters the completion items by the typed prefix and shows them below it.</summary>
    private void RefreshCompletion()
    {
        // No completion is active, so the TextChanged call does nothing.
        if (_compStart < 0)
        {
            return;
        }
        var text = _editor.Text;
        var caret = _editor.SelectionStart;
        // The caret moved to before the word's start, or past the end of the text, so the
        // completion closes.
        if (caret < _compStart || caret > text.Length)
        {
            DismissCompletion();
            return;
        }
        var prefix = text.Substring(_compStart, caret - _compStart);
        // Typing a non-identifier character, such as a space or comma, ends the word and closes
        // the list.
        if (!prefix.All(IsWordChar))
        {
            DismissCompletion();
            return;
        }
        // Items starting with the prefix come first, then items that merely contain it. For
        // example, with prefix "id", "id" and "idx" come before "user_id". An empty prefix lists
        // everything.
        var items = _compItems.Where(i => i.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Concat(prefix.Length != 0
                ? _compItems.Where(i => !i.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                        && i.Contains(prefix, StringComparison.OrdinalIgnoreCase))
                : Array.Empty<string>())
            .ToList();
        // The popup is hidden when nothing matches or when the prefix already spells the only
        // match.
        if (items.Count == 0 || (items.Count == 1 && items[0].Equals(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            DismissCompletion();
            return;
        }
        _popup.SetItems(items);
        // The popup opens one line height below the start of the word, in screen coordinates.
        var at = _editor.GetPositionFromCharIndex(_compStart);
        var lineHeight = _editor.Font.Height + 2;
        _popup.ShowAt(this, _editor.PointToScreen(new Point(at.X, at.Y + lineHeight)), lineHeight);
    }

    /// <summary>
    /// Closes completion from any trigger; it can be called repeatedly and also invalidates any
    /// in-flight ShowCompletionAsync.
    /// </summary>
    private void DismissCompletion()
    {
        _compSeq++; // an in-flight load must not reopen the box
        _compStart = -1;
        if (_popup.Visible)
        {
            _popup.Hide();
        }
    }

    /// <summary>
    /// Replaces the text from the word's start to the caret with the picked item. Anchor and caret
    /// are read before DismissCompletion resets _compStart.
    /// </summary>
    private void OnSuggestClicked()
    {
        var picked = _popup.Selected;
        var anchor = _compStart;
        if (picked is null || anchor < 0)
        {
            DismissCompletion();
            return;
        }
        var typed = _editor.SelectionStart;
        DismissCompletion();
        // Math.Max stops a negative length if the caret ended up before the anchor.
        _editor.Select(anchor, Math.Max(0, typed - anchor));
        _editor.SelectedText = picked;
        _editor.Focus();
    }

    /// <summary>
    /// Replaces the caret with a 2-pixel-wide one at the same position; it needs the editor focused
    /// because a Win32 caret belongs to the focused window.
    /// </summary>
    private void HighlightCurrentLine()
    {
        if (!_editor.IsHandleCreated || !_editor.Focused)
        {
            return;
        }
        GetCaretPos(out var at);
        if (!CreateCaret(_editor.Handle, IntPtr.Zero, 2, _editor.Font.Height))
        {
            return;
        }
        SetCaretPos(at.X, at.Y);
        ShowCaret(_editor.Handle);
    }

    /// <summary>Tints the backdrop of the caret's line.</summary>
    private void EnsureLineBackdrop()
    {
        // Skipped during the highlighter's own selection changes and while a range is selected.
        if (_hlBusy || !_editor.IsHandleCreated || _editor.SelectionLength > 0)
        {
            return; // a range selection owns the highlight
        }
        var line = _editor.GetLineFromCharIndex(_editor.SelectionStart);
        // Each caret move raises SelectionChanged; only a line change triggers the full repaint
        // below.
        if (line == _hlLine)
        {
            return;
        }
        // Marked busy first, because the Select calls below raise SelectionChanged, which would
        // re-enter this method.
        _hlBusy = true;
        var caret = _editor.SelectionStart;
        var len = _editor.SelectionLength;
        var start = _editor.GetFirstCharIndexFromLine(line);
        // The span runs to the next line's first character, or to the end of the text on the last
        // line.
        var end = line + 1 < _editor.Lines.Length
            ? _editor.GetFirstCharIndexFromLine(line + 1) : _editor.TextLength;
        SendMessage(_editor.Handle, WmSetRedraw, 0, 0); // batch the spans below
        try
        {
            // Clears every earlier tint first, so only one line is tinted at a time.
            _editor.SelectAll();
            _editor.SelectionBackColor = _editor.BackColor; // reset the whole backdrop
            _editor.Select(start, end - start);
            _editor.SelectionBackColor = LineColor;
            // Restores the user's caret and selection after tinting.
            _editor.Select(caret, len);
            _hlLine = line;
            _editor.BandLine = line;
        }
        finally
        {
            SendMessage(_editor.Handle, WmSetRedraw, 1, 0);
            _editor.Invalidate(); // the backdrop is re-applied from scratch: repaint it whole
            _hlBusy = false;
        }
        // The selection changes above leave the normal caret, so the wide one is created again.
        HighlightCurrentLine();
    }

    /// <summary>
    /// Debounced recolouring, called from the timer and from SetupLayoutAsync: colours the SQL,
    /// restores caret and scroll, re-tints the current line, then syncs the parameter grid.
    /// </summary>
    private void Highlight()
    {
        if (_editor.IsHandleCreated && _editor.TextLength > 0)
        {
            var caret = _editor.SelectionStart;
            var sel = _editor.SelectionLength;
            // The first visible line is saved, because recolouring moves the selection and can
            // scroll the view.
            var first = SendMessage(_editor.Handle, EmGetFirstVisibleLine, 0, 0);
            _hlBusy = true;
            // Busy stops the formatting changes from restarting the timer through TextChanged,
            // which would otherwise loop.
            try { CodeHighlighter.Apply(_editor, CodeLang.Sql, SqlColors); }
            finally { _hlBusy = false; }
            _editor.Select(caret, sel);
            // Restore scroll.
            SendMessage(_editor.Handle, EmLineScroll, 0,
                first - SendMessage(_editor.Handle, EmGetFirstVisibleLine, 0, 0));
            // Recolouring resets the backgrounds, so the line tint must be applied again.
            _hlLine = -1;
            EnsureLineBackdrop();
        }

        // Runs even for an empty editor, so the grid empties and the hint shows.
        UpdateParameters();
    }

    /// <summary>Keeps the parameter grid in step with the names used in the editor SQL.</summary>
    private void UpdateParameters()
    {
        // Rows are rebuilt only when the ordered list of names differs from the grid's; otherwise
        // the rows and any edits in progress are left alone.
        var names = QueryParameters.FindNames(_editor.Text);
        var shown = _paramGrid.Rows.Cast<DataGridViewRow>()
            .Select(r => (string)r.Cells[nameof(QueryParameter.Name)].Value).ToList();
        if (!names.SequenceEqual(shown, StringComparer.Ordinal))
        {
            _syncing = true;
            _paramGrid.Rows.Clear();
            foreach (var name in names)
            {
                // Remembered definitions supply type and value; unknown names start as Text with
                // an empty value.
                var p = _known.TryGetValue(name, out var known)
                    ? known
                    : new QueryParameter(name, QueryParamType.Text, string.Empty);
                _paramGrid.Rows.Add(name, QueryParameter.TypeName(p.Type), p.Value ?? UiStrings.ReservedWord21());
            }
            _syncing = false;
        }
        // Exactly one of the grid and the hint label is visible.
        _paramGrid.Visible = names.Count > 0;
        _paramHint.Visible = names.Count == 0;
        SetParamPanelHeight(names.Count);
    }

    private void SetParamPanelHeight(int rows)
    {
        // 24 pixels for the caption plus 30 for the hint, or 26 per row (capped at 5) plus 28 for
        // the header. So 0 parameters give 54 pixels, 3 give 130, and 8 give 182.
        _paramPanel.Height = 24 + (rows == 0 ? 30 : Math.Min(rows, 5) * 26 + 28);
    }

    /// <summary>
    /// Reads a grid row back into a QueryParameter. A type text that does not parse falls back to
    /// the enum's default value, and two configured character sequences in the value are replaced
    /// before it is stored.
    /// </summary>
    private static QueryParameter RowParameter(DataGridViewRow row)
    {
        var type = QueryParameter.ParseType(
            row.Cells[nameof(QueryParameter.Type)].Value as string ?? UiStrings.DefaultTypeName()).GetValueOrDefault();
        var value = (row.Cells[nameof(QueryParameter.Value)].Value as string ?? string.Empty)
            .Replace(UiStrings.ValueBreakSearch1(), UiStrings.ValueBreakReplacement())
            .Replace(UiStrings.ValueBreakSearch2(), UiStrings.ValueBreakReplacement());
        return new QueryParameter((string)row.Cells[nameof(QueryParameter.Name)].Value, type, value);
    }

    /// <summary>Editor SQL with the parameter grid written as its header.</summary>
    private string ComposeSql()
    {
        // Commits any cell still being edited, so the header includes the user's latest typing.
        _paramGrid.EndEdit();
        return QueryParameters.WriteHeader(_editor.Text,
            _paramGrid.Rows.Cast<DataGridViewRow>().Select(RowParameter));
    }

    /// <summary>
    /// Reformats the editor text; assigning only on change spares an unneeded TextChanged and
    /// highlight pass.
    /// </summary>
    private void Format()
    {
        var formatted = SqlFormatter.Format(_editor.Text);
        if (formatted != _editor.Text)
        {
            SetEditorText(formatted);
        }
    }

    private async Task ValidateAsync()
    {
        // No validation while another validation or a test run is in progress.
        if (_validating || _run is not null)
        {
            return;
        }
        var sql = ComposeSql();
        // Checks the composed SQL, header included, before anything is sent to the provider.
        if (!QueryParameters.IsReadOnlySelect(sql))
        {
            SetStatus(L.T(I18nKeys.QueryReadOnlyOnly), true);
            return;
        }
        _validating = true;
        try
        {
            try
            {
                // Asks the provider for the query's result columns and reports their count as the
                // validation outcome.
                var cols = await Provider.GetColumnsAsync(_profile, DataOrigin.Query(sql), _lifetime.Token);
                SetStatus(L.T(I18nKeys.QueryValidated, cols.Count), false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
        }
        finally { _validating = false; }
    }

    /// <summary>
    /// Loads a query file: header parameters are merged into _known without clearing older entries,
    /// and the body replaces the editor text. The resulting TextChanged then drives highlighting
    /// and the grid update.
    /// </summary>
    private void Open()
    {
        using var dialog = new OpenFileDialog { Filter = L.T(I18nKeys.QueryFileFilter) };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            var text = File.ReadAllText(dialog.FileName);
            foreach (var p in QueryParameters.ReadHeader(text))
            {
                _known[p.Name] = p;
            }
            _editor.Text = QueryParameters.Body(text);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    private void Save()
    {
        using var dialog = new SaveFileDialog
        {
            Filter = L.T(I18nKeys.QueryFileFilter),
            DefaultExt = UiStrings.QueryFileExtension(),
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            // Writes the body together with the current grid as its header, in UTF-8 with a
            // byte-order mark.
            File.WriteAllText(dialog.FileName, ComposeSql(), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    /// <summary>Runs the query and shows its first page of rows.</summary>
    public async Task RunTestAsync()
    {
        // At most one test runs at a time.
        if (_run is not null)
        {
            return;
        }
        var sql = ComposeSql();
        // The composed SQL must pass the same read-only check as validation before it runs.
        if (!QueryParameters.IsReadOnlySelect(sql))
        {
            SetStatus(L.T(I18nKeys.QueryReadOnlyOnly), true);
            return;
        }
        // Linked to the lifetime token, so both the Cancel button and closing the form stop the
        // run; the using disposes it after the finally block has cleared _run.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _run = run;
        _btnTest.Enabled = false;
        _btnCancelTest.Enabled = true;
        SetStatus(L.T(I18nKeys.QueryRunning), false);
        var clock = Stopwatch.StartNew();
        try
        {
            var rows = new List<IDictionary<string, object>>();
            // Takes the first page and breaks, which ends the async enumeration.
            await foreach (var page in _factory.GetProvider(_profile.Type).StreamPagesAsync(
                               _profile, DataOrigin.Query(sql), TestRows, null, null, run.Token))
            {
                rows = page;
                break;
            }
            ShowRows(rows);
            // The column count comes from the first row's keys, and 0 when there are no rows.
            SetStatus(L.T(I18nKeys.QueryTestResult, rows.Count, rows.Count > 0 ? rows[0].Count : 0,
                clock.ElapsedMilliseconds, TestRows), false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled or failed runs clear any earlier result grid.
            ShowRows(new List<IDictionary<string, object>>());
            SetStatus(L.T(I18nKeys.QueryTestCancelled), false);
        }
        catch (Exception ex)
        {
            ShowRows(new List<IDictionary<string, object>>());
            SetStatus(ex.Message, true);
        }
        finally
        {
            // Cleared in every outcome, so the next F5 or validation is accepted.
            _run = null;
            _btnTest.Enabled = true;
            _btnCancelTest.Enabled = false;
        }
    }

    /// <summary>
    /// Fills the result grid, taking column names from the first row's keys. A later row that lacks
    /// a key shows the null text in that cell.
    /// </summary>
    private void ShowRows(List<IDictionary<string, object>> rows)
    {
        _result.SuspendLayout();
        _result.Rows.Clear();
        _result.Columns.Clear();
        if (rows.Count > 0)
        {
            var names = rows[0].Keys.ToList();
            foreach (var name in names)
            {
                _result.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = name, SortMode = DataGridViewColumnSortMode.NotSortable, MinimumWidth = 60
                });
            }
            foreach (var row in rows)
            {
                var index = _result.Rows.Add();
                for (var i = 0; i < names.Count; i++)
                {
                    var cell = _result.Rows[index].Cells[i];
                    var value = row.TryGetValue(names[i], out var v) ? v : null;
                    // Null and DBNull show the null text in gray; byte arrays show only their
                    // length between a prefix and suffix; other values use current-culture
                    // formatting.
                    if (value is null or DBNull)
                    {
                        cell.Value = UiStrings.NullCellText();
                        cell.Style.ForeColor = Color.Gray;
                    }
                    else
                    {
                        cell.Value = value is byte[] bytes
                            ? UiStrings.BinaryCellPrefix() + bytes.Length + UiStrings.BinaryCellSuffix()
                            : Convert.ToString(value, CultureInfo.CurrentCulture);
                    }
                }
            }
            // Columns are sized to the displayed cells, then capped at 320 pixels so one wide
            // value cannot take over the grid.
            _result.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
            foreach (DataGridViewColumn column in _result.Columns)
            {
                column.Width = Math.Min(column.Width, 320);
            }
        }
        _result.ResumeLayout();
    }

    private void SetStatus(string text, bool error)
    {
        _status.Text = text;
        _status.ForeColor = error ? Color.Firebrick : Color.DimGray;
    }

    /// <summary>
    /// While the popup is open and the editor has focus, Tab and Enter accept, the arrows move and
    /// Escape closes it. Otherwise Ctrl+Space completes, Ctrl+Shift+F formats, F5 tests, and Escape
    /// cancels a running test.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_popup.Visible && _editor.Focused)
        {
            switch (keyData)
            {
                case Keys.Tab:
                case Keys.Enter:
                    OnSuggestClicked();
                    return true;
                case Keys.Up:
                    _popup.MoveSelection(-1);
                    return true;
                case Keys.Down:
                    _popup.MoveSelection(1);
                    return true;
                case Keys.Escape:
                    DismissCompletion();
                    return true;
            }
        }
        if (keyData == (Keys.Control | Keys.Space) && _editor.Focused)
        {
            _ = ShowCompletionAsync(true);
            return true;
        }
        if (keyData == (Keys.Control | Keys.Shift | Keys.F))
        {
            Format();
            return true;
        }
        if (keyData == Keys.F5)
        {
            _ = RunTestAsync();
            return true;
        }
        if (keyData == Keys.Escape && _run is not null)
        {
            _run.Cancel();
            return true;
        }
        // An Escape with no popup and no run falls through, so the form's CancelButton closes the
        // dialog.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // Paste as plain text.
        if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsText())
        {
            // Suppressing the key stops the RichTextBox's own paste from running in addition to
            // this one.
            e.SuppressKeyPress = true;
            _editor.SelectedText = Clipboard.GetText();
        }
    }

    private void OnInsert(object? sender, EventArgs e)
    {
        // Stores the trimmed, header-prefixed SQL for the caller; setting DialogResult closes the
        // dialog.
        Sql = ComposeSql().Trim();
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Creates an image-and-text toolbar button whose click runs the given action; the icon may be
    /// null.
    /// </summary>
    internal static ToolStripButton CreateToolButton(string text, string tip, Bitmap? icon, Action click)
    {
        var button = new ToolStripButton(text, icon)
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = tip
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Column names for a table from the cache; a table that never loaded yields an empty list.
    /// </summary>
    private IReadOnlyList<string> ColumnNames(string table) =>
        (_cols.GetValueOrDefault(table) ?? new List<ColumnSchema>()).Select(c => c.ColumnName).ToList();

    private string QuotedColumn(ColumnSchema c) => Quote(c.ColumnName);

    private string BareColumn(ColumnSchema c) => Quote(c.ColumnName);

    /// <summary>
    /// Current-line tint, adjusted for the active colour scheme.
    /// </summary>
    private static readonly Color LineColor = DarkModeTheme.ThemeColor(Color.FromArgb(232, 242, 254), true);

    /// <summary>Syntax colors for the current scheme.</summary>
    private static readonly CodeHighlighter.Palette SqlColors = DarkModeTheme.IsDark
        ? CodeHighlighter.Dark with
        {
            Param = DarkModeTheme.ThemeColor(CodeHighlighter.Light.Param!.Value, false)
        }
        : CodeHighlighter.Light;

    /// <summary>
    /// Pattern for identifier parts that Quote may leave unquoted.
    /// </summary>
    private static readonly Regex SimpleName = new(UiStrings.SimpleNamePattern(), RegexOptions.Compiled);

    /// <summary>
    /// Words that Quote always quotes, even when they match SimpleName; compared
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        UiStrings.ReservedWord01(), UiStrings.ReservedWord02(), UiStrings.ReservedWord03(), UiStrings.ReservedWord04(),
        UiStrings.ReservedWord05(), UiStrings.ReservedWord06(), UiStrings.ReservedWord07(), UiStrings.ReservedWord08(),
        UiStrings.ReservedWord09(), UiStrings.ReservedWord10(), UiStrings.ReservedWord11(), UiStrings.ReservedWord12(),
        UiStrings.ReservedWord13(), UiStrings.ReservedWord14(), UiStrings.ReservedWord15(), UiStrings.ReservedWord16(),
        UiStrings.ReservedWord17(), UiStrings.ReservedWord18(), UiStrings.ReservedWord19(), UiStrings.ReservedWord20(),
        UiStrings.ReservedWord21(), UiStrings.ReservedWord22(), UiStrings.ReservedWord23(), UiStrings.ReservedWord24(),
        UiStrings.ReservedWord25(), UiStrings.ReservedWord26(), UiStrings.ReservedWord27(), UiStrings.ReservedWord28(),
        UiStrings.ReservedWord29(), UiStrings.ReservedWord30(), UiStrings.ReservedWord31(), UiStrings.ReservedWord32(),
        UiStrings.ReservedWord33(), UiStrings.ReservedWord34(), UiStrings.ReservedWord35(), UiStrings.ReservedWord36(),
        UiStrings.ReservedWord37(), UiStrings.ReservedWord38(), UiStrings.ReservedWord39(), UiStrings.ReservedWord40(),
        UiStrings.ReservedWord41(), UiStrings.ReservedWord42(), UiStrings.ReservedWord43(), UiStrings.ReservedWord44(),
        UiStrings.ReservedWord45(), UiStrings.ReservedWord46(), UiStrings.ReservedWord47(), UiStrings.ReservedWord48(),
        UiStrings.ReservedWord49(), UiStrings.ReservedWord50(), UiStrings.ReservedWord51(), UiStrings.ReservedWord52(),
        UiStrings.ReservedWord53(), UiStrings.ReservedWord54(), UiStrings.ReservedWord55()
    };

    /// <summary>
    /// Keywords appended to the general Ctrl+Space completion list, after the column names.
    /// </summary>
    private static readonly string[] Keywords =
    {
        UiStrings.Keyword01(), UiStrings.Keyword02(), UiStrings.Keyword03(), UiStrings.Keyword04(),
        UiStrings.Keyword05(), UiStrings.Keyword06(), UiStrings.Keyword07(), UiStrings.Keyword08(),
        UiStrings.Keyword09(), UiStrings.Keyword10(), UiStrings.Keyword11(), UiStrings.Keyword12(),
        UiStrings.Keyword13(), UiStrings.Keyword14(), UiStrings.Keyword15(), UiStrings.Keyword16(),
        UiStrings.Keyword17(), UiStrings.Keyword18(), UiStrings.Keyword19(), UiStrings.Keyword20(),
        UiStrings.Keyword21(), UiStrings.Keyword22(), UiStrings.Keyword23(), UiStrings.Keyword24(),
        UiStrings.Keyword25(), UiStrings.Keyword26(), UiStrings.Keyword27()
    };
}
