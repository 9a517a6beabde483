/*
 * Edits the postback options (destination kind, per-kind fields, headers, triggers, timeout and
 * message template) and hands them back through Result only after OK passes validation. The
 * constructor builds the controls and calls LoadInto, which fills the trigger boxes and calls
 * ShowDestination to rebuild the field rows from the factory's field descriptions for the selected
 * kind. When the kind changes, CollectDestination stashes the current inputs in _byKind, so
 * switching back restores them. CollectCommitted turns the inputs into options and is shared by
 * OK, saving a preset, the test send and the sample preview. Secrets are protected as they are
 * collected and unprotected only to build a destination for a test send.
 */
using System.Text.Json;
using App.Buttons;
using DorvaRo.Application.Presets;
using DorvaRo.Application.Services.Postback;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;

namespace App.ColumnMappingUi;

/// <summary>
/// Editor for where and on which events edited rows are posted. Per-kind
/// fields are laid out from <see cref="IIntegrationDestinationFactory.Describe"/>.
/// Secrets are masked and stored protected; a blank secret field keeps the saved value.
/// </summary>
internal sealed class PostbackSettingsForm : Form
{
    /// <summary>
    /// The position in this array is the kind combo's item index: the constructor adds the labels
    /// in this order, and LoadInto and OnKindChanged convert between index and kind through it. The
    /// second item of each pair is a localization key passed to L.T.
    /// </summary>
    private static readonly (IntegrationDestinationKind, string)[] Kinds =
    [
        (IntegrationDestinationKind.Rest, "kind.masterDataService"),
        (IntegrationDestinationKind.Soap, "kind.webHook"),
        (IntegrationDestinationKind.Grpc, "kind.http"),
        (IntegrationDestinationKind.DatabaseProcedure, "kind.none"),
        (IntegrationDestinationKind.RabbitMq, "kind.email"),
    ];

    /// <summary>
    /// Used by OnShowClick to indent the sample payload; relaxed escaping leaves non-ASCII
    /// characters readable instead of writing them as escape sequences.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJson = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly IIntegrationDestinationFactory _destinations;
    private readonly IIntegrationSecrets _secrets;
    private readonly IReadOnlyList<ConnectionProfile> _profiles;
    private readonly IAppSettings _settings;
    /// <summary>
    /// Names the key property in the sample payload and is passed to the message editor; the
    /// constructor falls back to "id" when the caller gives a blank name.
    /// </summary>
    private readonly string _keyColumn;
    private readonly ComboBox _cboKind = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Holds the field rows for the current kind; ShowDestination disposes and rebuilds them on
    /// every kind switch or load.
    /// </summary>
    private readonly Panel _fields = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly DataGridView _gridHeaders = new() { Dock = DockStyle.Fill, AllowUserToResizeRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle, EditMode = DataGridViewEditMode.EditOnEnter };
    private readonly CheckBox _chkInsert = new() { Text = L.T("check.pb.insert"), AutoSize = true };
    private readonly CheckBox _chkUpdate = new() { Text = L.T("check.pb.update"), AutoSize = true };
    private readonly CheckBox _chkRow = new() { Text = L.T("check.pb.row"), AutoSize = true };
    /// <summary>
    /// The 1–600 range here is why LoadInto clamps the stored timeout before assigning it, since
    /// NumericUpDown throws when Value is outside Minimum and Maximum.
    /// </summary>
    private readonly NumericUpDown _numTimeout = new() { Dock = DockStyle.Left, Width = 90, Minimum = 1, Maximum = 600, Value = 30 };
    private readonly Button _btnMessage = UiBuilders.CreateSecondaryButton(L.T("btn.pb.message"));
    private readonly Label _lblMessage = new() { AutoSize = true, ForeColor = Color.Gray, TextAlign = ContentAlignment.MiddleLeft };

    // Loads the columns and a sample row for the message editor.
    private readonly Func<Task<(IReadOnlyList<string> Columns, IDictionary<string, object?>? Seed)>>? _loadTarget;
    /// <summary>
    /// A null or whitespace template means the default message is used; it changes only in LoadInto
    /// or when the message editor closes with OK.
    /// </summary>
    private string _template;
    private readonly Label _lblStatus = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = Color.Gray };
    private readonly ToolTip _tips = new();
    /// <summary>
    /// Field key to input control, case-insensitive, for the kind now shown; CollectDestination
    /// reads values from it and RefreshFieldLayout resolves visibility conditions through it.
    /// </summary>
    private readonly Dictionary<string, Control> _editors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Field key to the row holding that editor, so a row can be hidden without touching the
    /// editor's stored value.
    /// </summary>
    private readonly Dictionary<string, Control> _rows = new(StringComparer.OrdinalIgnoreCase);

    // What the user typed for each kind, kept so kind switches don't lose it.
    private readonly Dictionary<IntegrationDestinationKind, IntegrationDestination> _byKind = [];
    /// <summary>
    /// The kind whose editors are currently built; only ShowDestination sets it, and SwitchKindTo
    /// compares against it to skip a no-op rebuild.
    /// </summary>
    private IntegrationDestinationKind _kind;
    /// <summary>
    /// True while LoadInto sets the combo programmatically, so OnKindChanged does not stash the
    /// half-loaded inputs over the preset being loaded from a file.
    /// </summary>
    private bool _applying;

    /// <summary>What the user committed; the caller reads it after the dialog closes.</summary>
    public PostbackOptions Result { get; private set; }

    /// <param name="loadTarget">Columns and a sample row for the message editor.</param>
    public PostbackSettingsForm(IIntegrationDestinationFactory destinations, IIntegrationSecrets secrets,
        IReadOnlyList<ConnectionProfile> profiles, IAppSettings settings, PostbackOptions? current,
        string keyColumn, Func<Task<(IReadOnlyList<string> Columns, IDictionary<string, object?>? Seed)>>? loadTarget = null)
    {
        _destinations  = destinations;
        _secrets       = secrets;
        _profiles      = profiles;
        _settings      = settings;
        // A blank or whitespace key column becomes "id".
        _keyColumn     = string.IsNullOrWhiteSpace(keyColumn) ? "id" : keyColumn;
        _loadTarget    = loadTarget;

        Text          = L.T("hdr.pb.caption");
        ClientSize    = new Size(820, 820);
        MinimumSize   = new Size(640, 640);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font          = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);
        _btnMessage.AutoSize = true;
        _btnMessage.Click += OnSetMessageClick;

        _tips.SetToolTip(_numTimeout, L.T("check.pb.timeout"));

        _gridHeaders.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = L.T("ccol.pb.name"), FillWeight = 40 });
        _gridHeaders.Columns.Add(new DataGridViewTextBoxColumn { Name = "value", HeaderText = L.T("ccol.pb.value"), FillWeight = 60 });

        foreach (var (_, label) in Kinds) _cboKind.Items.Add(L.T(label));
        // LoadInto runs before the change handler is attached on the next line, so the initial
        // selection never triggers SwitchKindTo.
        LoadInto(current ?? new PostbackOptions());
        _cboKind.SelectedIndexChanged += OnKindChanged;

        // --- destination and triggers ---
        var hint = new Label { Text = L.T("hint.pb.secrets"), Dock = DockStyle.Fill, ForeColor = Color.Gray, Font = new Font(L.UiFont, 8.25f) };
        var grpDest = UiBuilders.CreateGroupBox(L.T("sec.pb.dest"), [UiBuilders.CreateLabeledRow(L.T("lbl.pb.kind"), _cboKind, null)]);
        grpDest.Dock = DockStyle.Top;
        var grpFlags = UiBuilders.CreateGroupBox(L.T("sec.pb.flags"),
        [
            UiBuilders.CreateCheckBoxRow(_chkInsert), UiBuilders.CreateCheckBoxRow(_chkUpdate), UiBuilders.CreateCheckBoxRow(_chkRow),
            UiBuilders.CreateLabeledRow(L.T("lbl.pb.timeout"), _numTimeout, null),
            UiBuilders.CreateLabeledRow(L.T("lbl.pb.message"), UiBuilders.CreatePairRow(_btnMessage, _lblMessage), null),
        ]);
        grpFlags.Dock = DockStyle.Top;
        var grpHeaders = new GroupBox { Text = L.T("sec.pb.headers"), Dock = DockStyle.Fill, Padding = new Padding(8) };
        grpHeaders.Controls.Add(_gridHeaders);
        // The cancel button and Esc leave Result unset, so callers must check the dialog result
        // before reading it.
        UiBuilders.KeepGridEdits(_gridHeaders);

        var btnOpen = new ToolStripButton(L.T("btn.pb.open"), IconFactory.FolderIcon()) { ToolTipText = L.T("btn.pb.open.hint") };
        var btnSave = new ToolStripButton(L.T("btn.save"), IconFactory.DiskIcon()) { ToolTipText = L.T("btn.pb.save.hint") };
        var tsTest = new ToolStripButton(L.T("btn.test"), IconFactory.FlashIcon());
        var btnShow = new ToolStripButton(L.T("btn.pb.show"));
        var tsMessage = new ToolStripButton(L.T("btn.pb.message"), IconFactory.EditIcon());
        var toolStrip = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(16, 16),
        };
        foreach (var b in new[] { btnOpen, btnSave, tsTest, btnShow, tsMessage })
            b.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        toolStrip.Items.AddRange(
        [
            btnOpen, btnSave, new ToolStripSeparator(),
            tsTest, btnShow, new ToolStripSeparator(),
            tsMessage,
        ]);

        UiBuilders.AddSeparators(toolStrip);

        btnOpen.Click += OnOpenClick;
        btnSave.Click += OnSaveClick;
        // The clicked item is passed in so TestAsync can disable it for the duration of the send.
        tsTest.Click += async (_, _) => await TestAsync(tsTest);
        btnShow.Click += OnShowClick;
        tsMessage.Click += async (_, _) => await EditMessageAsync();

        // --- bottom buttons ---
        var btnOK = UiBuilders.CreatePrimaryButton(L.T("btn.ok"));
        var btnCancel = UiBuilders.CreateSecondaryButton(L.T("btn.cancel"));
        // Esc or Cancel closes the dialog with Cancel and never runs OnSave.
        btnCancel.DialogResult = DialogResult.Cancel;
        CancelButton = btnCancel;
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 44,
            Padding = new Padding(0, 6, 0, 0),
        };
        buttons.Controls.AddRange([btnCancel, btnOK]);
        var statusRow = new Panel { Dock = DockStyle.Bottom, Height = 24 };
        statusRow.Controls.Add(_lblStatus);
        // A fixed height with scrolling keeps a long field list from pushing the headers grid off
        // the form.
        var body = new Panel { Dock = DockStyle.Top, AutoScroll = true, Height = 300 };
        body.Controls.Add(_fields);
        // Docking is applied in reverse add order, so the hint panel ends up at the very top, then
        // the triggers group, the destination group and the field body, while the buttons sit
        // below the status row at the bottom.
        var living = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 8) };
        living.Controls.Add(grpHeaders);   // Fill: takes the space the fixed sections leave
        living.Controls.Add(body);
        living.Controls.Add(grpDest);
        living.Controls.Add(grpFlags);
        living.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 34, Controls = { hint } });
        living.Controls.Add(statusRow);
        living.Controls.Add(buttons);
        Controls.Add(living);
        // Toolbar and its header stay above the living area, outside its padding.
        toolStrip.Padding = new Padding(6, 0, 0, 0);
        toolStrip.BackColor = BackColor;
        // Added after the living panel, so the header docks first at the top and the Fill panel
        // takes the rest.
        Controls.Add(UiBuilders.CreateSectionHeader(L.T("lbl.pb.tools"), toolStrip));

        // The OK button has no DialogResult of its own; OnSave sets it only when the checks pass,
        // so a failed check keeps the dialog open.
        btnOK.Click += (_, _) => OnSave();
    }

    /// <summary>
    /// Replaces every input with the given options; used at construction and when a preset file is
    /// opened.
    /// </summary>
    private void LoadInto(PostbackOptions o)
    {
        _applying = true;
        try
        {
            _chkInsert.Checked = o.OnInsert;
            _chkUpdate.Checked = o.OnUpdate;
            _chkRow.Checked    = o.IncludeRow;
            // Example: a stored timeout of 0 becomes 1 and 900 becomes 600.
            _numTimeout.Value  = Math.Clamp(o.TimeoutSeconds, 1, 600);
            _template          = o.Template;
            RefreshMessageHint();

            // A kind missing from Kinds gives FindIndex −1, which Math.Max turns into 0, so the
            // first entry is shown.
            var index = Math.Max(0, Array.FindIndex(Kinds, k => k.Item1 == o.Destination.Kind));
            // Clearing drops inputs stashed for other kinds, so a newly opened preset does not
            // inherit values typed before it was loaded.
            _byKind.Clear();
            // Seeding the stash with the loaded destination lets CollectDestination keep its saved
            // secrets when the secret boxes stay blank.
            _byKind[Kinds[index].Item1] = o.Destination;
            _cboKind.SelectedIndex = index;
            // Called directly because the change handler is either not yet attached or suppressed
            // by _applying.
            ShowDestination(Kinds[index].Item1, o.Destination);
            ShowHeaders(o.Destination);
        }
        finally
        {
            _applying = false;
        }
    }

    private static string PresetDirectory()
    {
        // CreateDirectory does nothing when the folder exists, so each call just guarantees the
        // dialogs open on an existing folder.
        var dir = Path.Combine(AppDataDir.Root, "Presets", "Destinations");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private void OnOpenClick(object? sender, EventArgs e)
    {
        using var dlg = new OpenFileDialog
        {
            Filter = L.T("filter.dest"), InitialDirectory = PresetDirectory(),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            LoadInto(PostbackFile.Load(dlg.FileName));
            SetStatus(L.T("msg.preset.loaded", Path.GetFileName(dlg.FileName)), error: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            SetStatus(ex.Message, error: true);
        }
    }

    private void OnSaveClick(object? sender, EventArgs e)
    {
        using var dlg = new SaveFileDialog
        {
            Filter = L.T("filter.dest"), InitialDirectory = PresetDirectory(),
            FileName = "destination", AddExtension = false,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A path without the extension still lands as a preset.
        var path = dlg.FileName.EndsWith(".postback", StringComparison.OrdinalIgnoreCase)
            ? dlg.FileName
            : Path.ChangeExtension(dlg.FileName, null) + ".postback";
        try
        {
            // Saving does not run Validate, so an incomplete destination can still be stored as a
            // preset.
            PostbackFile.Save(path, CollectCommitted());
            SetStatus(L.T("msg.preset.saved", Path.GetFileName(path)), error: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus(ex.Message, error: true);
        }
    }

    private void SwitchKindTo(IntegrationDestinationKind kind)
    {
        if (kind == _kind) return;
        // The current inputs are stored under the outgoing kind before the editors are rebuilt and
        // lost.
        _byKind[_kind] = CollectDestination();
        // The headers grid is not touched here, so the same header rows carry across kind
        // switches.
        ShowDestination(kind, _byKind.TryGetValue(kind, out var saved) ? saved : new IntegrationDestination { Kind = kind });
    }

    /// <summary>
    /// Rebuilds the field rows for a kind, filling each editor from the source destination or the
    /// field's default.
    /// </summary>
    private void ShowDestination(IntegrationDestinationKind kind, IntegrationDestination source)
    {
        _kind = kind;
        _fields.SuspendLayout();
        // The list copy is needed because removing from the collection while enumerating it would
        // break the loop; removed editors are disposed because nothing else holds them.
        foreach (Control c in _fields.Controls.Cast<Control>().ToList()) { _fields.Controls.Remove(c); c.Dispose(); }
        _editors.Clear();
        _rows.Clear();

        // WinForms lays out in reverse add order, so add bottom to top.
        var rows = new List<Control>();
        var fields = _destinations.Describe(kind);
        // The timeout has its own box in the triggers section.
        foreach (var field in fields.Where(f => !f.Advanced).Concat(fields.Where(f => f.Advanced)).Where(f => f.Key != "timeout"))
        {
            var stored = source.Get(field.Key, field.Default);
            Control editor;
            switch (field.Kind)
            {
                case DestinationFieldKind.Choice:
                    {
                        var combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                        combo.Items.AddRange(field.Choices ?? []);
                        // A stored value that matches no choice, compared without case, selects
                        // the first choice.
                        combo.SelectedIndex = Math.Max(0, Array.FindIndex(field.Choices ?? [], c => c.Equals(stored, StringComparison.OrdinalIgnoreCase)));
                        // Shows or hides the rows that depend on this choice.
                        combo.SelectedIndexChanged += (_, _) => RefreshFieldLayout();
                        editor = combo;
                        break;
                    }
                case DestinationFieldKind.Connection:
                    {
                        var picker = new ProfileComboBox { Dock = DockStyle.Fill };
                        picker.SetProfiles(_profiles, _settings.Current.EffectiveEnvironments);
                        // A connection is stored as the profile name under the field key plus its
                        // environment under the key with "Environment" appended, the same pair
                        // CollectDestination writes back.
                        if (stored.Length > 0) picker.SelectByIdentity(source.Get(field.Key + "Environment", string.Empty), stored);
                        else picker.SelectedIndex = -1;
                        editor = picker;
                        break;
                    }
                case DestinationFieldKind.Check:
                    // bool.TryParse ignores case, so "True" checks the box; any other text leaves
                    // it unchecked.
                    editor = new CheckBox { Text = L.Field(field.Label), AutoSize = true, Checked = bool.TryParse(stored, out var b) && b };
                    break;
                case DestinationFieldKind.Secret:
                    editor = new TextBox
                    {
                        Dock = DockStyle.Fill, UseSystemPasswordChar = true,
                        PlaceholderText = source.Secrets.TryGetValue(field.Key, out var enc) && enc.Length > 0 ? L.T("ph.pb.secretLeave") : string.Empty,
                    };
                    break;
                default:
                    // For number fields the default appears as a placeholder, so an empty box
                    // still shows what would apply.
                    editor = new TextBox { Dock = DockStyle.Fill, Text = stored, PlaceholderText = field.Kind == DestinationFieldKind.Number ? field.Default : string.Empty };
                    break;
            }

            _editors[field.Key] = editor;
            if (field.Hint.Length > 0) _tips.SetToolTip(editor, L.Hint(field.Hint));
            var row = field.Kind == DestinationFieldKind.Check ? UiBuilders.CreateCheckBoxRow((CheckBox)editor) : UiBuilders.CreateLabeledRow(L.Field(field.Label), editor, null);
            _rows[field.Key] = row;
            rows.Add(row);
        }

        // Rows are added from last to first so that, with reverse docking, they appear top to
        // bottom in list order.
        for (var i = rows.Count - 1; i >= 0; i--)
        {
            rows[i].Dock = DockStyle.Top;
            _fields.Controls.Add(rows[i]);
        }
        // Runs after every editor is registered, so a condition can read any other field's value.
        RefreshFieldLayout();
        _fields.ResumeLayout(true);
    }

    /// <summary>
    /// Shows only the rows whose visibility condition holds for the current inputs.
    /// </summary>
    private void RefreshFieldLayout()
    {
        // The lookup hands a condition the selected item text for combo boxes, the Text of other
        // editors, and an empty string for a key with no editor.
        foreach (var field in _destinations.Describe(_kind))
            if (_rows.TryGetValue(field.Key, out var row))
                row.Visible = field.IsVisible(key => _editors.TryGetValue(key, out var editor)
                    ? ((editor as ComboBox)?.SelectedItem?.ToString() ?? editor.Text)
                    : string.Empty);
    }

    private void ShowHeaders(IntegrationDestination destination)
    {
        // Only LoadInto calls this, so the grid is filled once per load and not per kind.
        _gridHeaders.Rows.Clear();
        foreach (var header in destination.Headers)
            _gridHeaders.Rows.Add(header.Name, header.Value);
    }

    /// <summary>What the current inputs amount to, even before they validate.</summary>
    private IntegrationDestination CollectDestination()
    {
        // Without this, a header value still being typed would be missing from the collected
        // destination.
        _gridHeaders.EndEdit();   // commit a cell still in edit mode
        // The stashed destination for the current kind supplies previously saved secrets when a
        // secret box is left blank.
        var previous = _byKind.TryGetValue(_kind, out var p) ? p : null;
        var destination = new IntegrationDestination { Kind = _kind };
        // Hidden rows still contribute their values; visibility only affects display.
        foreach (var field in _destinations.Describe(_kind))
        {
            if (!_editors.TryGetValue(field.Key, out var editor)) continue;
            if (field.Kind == DestinationFieldKind.Secret)
            {
                // Blank keeps what was there; non-blank is the new value.
                if (editor.Text.Length > 0) destination.Secrets[field.Key] = _secrets.Protect(editor.Text);
                else if (previous != null && previous.Secrets.TryGetValue(field.Key, out var enc)) destination.Secrets[field.Key] = enc;
            }
            else if (editor is ProfileComboBox picker)
            {
                // No selected profile stores empty name and environment values.
                destination.Settings[field.Key] = picker.SelectedProfile?.Name ?? string.Empty;
                destination.Settings[field.Key + "Environment"] = picker.SelectedProfile?.Environment ?? string.Empty;
            }
            else
            {
                // Checkboxes are stored as "true" or "false", combos as the selected text, and
                // text boxes trimmed.
                destination.Settings[field.Key] = editor is CheckBox check ? (check.Checked ? "true" : "false")
                    : editor is ComboBox combo ? combo.SelectedItem?.ToString() ?? string.Empty
                    : editor.Text.Trim();
            }
        }

        // Rows with a blank name after trimming are dropped; values are kept untrimmed.
        destination.Headers = _gridHeaders.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select(r => new IntegrationNameValue
            {
                Name = r.Cells["name"].Value?.ToString()?.Trim() ?? string.Empty,
                Value = r.Cells["value"].Value?.ToString() ?? string.Empty,
            })
            .Where(h => h.Name.Length > 0)
            .ToList();
        return destination;
    }

    private PostbackOptions CollectCommitted()
    {
        var options = CollectAll();
        // MDS has its own endpoint timeout; mirror the timeout box onto it.
        if (options.Destination.Kind == IntegrationDestinationKind.Rest)
            options.Destination.Settings["timeout"] = options.TimeoutSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return options;
    }

    private PostbackOptions CollectAll() => new()
    {
        Destination = CollectDestination(),
        OnInsert = _chkInsert.Checked,
        OnUpdate = _chkUpdate.Checked,
        IncludeRow = _chkRow.Checked,
        TimeoutSeconds = (int)_numTimeout.Value,
        Template = _template,
    };

    private void RefreshMessageHint()
    {
        // A whitespace-only template counts as none, matching the test in OnShowClick.
        var custom = !string.IsNullOrWhiteSpace(_template);
        _lblMessage.Text = custom ? L.T("msg.pb.customTpl") : L.T("msg.pb.defaultMsg");
        _lblMessage.ForeColor = custom ? Color.FromArgb(0x28, 0x5A, 0x28) : Color.Gray;
    }

    /// <summary>
    /// Opens the message editor on the target's columns and, when there is one, a sample row.
    /// The template changes only through OK.
    /// </summary>
    private async Task EditMessageAsync()
    {
        IReadOnlyList<string> columns = [];
        IDictionary<string, object?>? seed = null;
        // Without a loader, or if it fails, the column list stays empty and the check below ends
        // the method.
        if (_loadTarget != null)
        {
            _btnMessage.Enabled = false;
            SetStatus(L.T("msg.loadingColumns"), error: false);
            // On success the loading message is cleared; on failure the exception text is shown,
            // though the no-columns message below then replaces it.
            try { (columns, seed) = await _loadTarget(); _lblStatus.Text = string.Empty; }
            catch (Exception ex) { SetStatus(ex.Message, error: true); }
            finally { _btnMessage.Enabled = true; }
        }
        if (columns.Count == 0)
        {
            SetStatus(L.T("msg.pb.noColumns"), error: true);
            return;
        }

        // The editor gets the current template, and the result is adopted only on OK.
        using var dlg = new PreviewDialog(columns, seed, _keyColumn, _template);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _template = dlg.Template;
        RefreshMessageHint();
    }

    private void SetStatus(string text, bool error)
    {
        _lblStatus.ForeColor = error ? Color.Firebrick : Color.ForestGreen;
        _lblStatus.Text = text;
        // The tooltip carries the full text because the label truncates with an ellipsis.
        _tips.SetToolTip(_lblStatus, text);
    }

    /// <summary>Sends a test event to the destination and reports the outcome.</summary>
    private async Task TestAsync(ToolStripItem button)
    {
        // Validation runs on the same committed options that OK would save, so a passing test
        // matches what would be stored.
        var options = CollectCommitted();
        var validation = _destinations.Validate(options.Destination);
        if (validation.Count > 0)
        {
            SetStatus(string.Join("; ", validation), error: true);
            return;
        }

        button.Enabled = false;
        SetStatus(L.T("msg.sending"), error: false);
        try
        {
            // Secrets are unprotected only into this local dictionary for building the test
            // destination.
            var secrets = options.Destination.Secrets.ToDictionary(kv => kv.Key, kv => _secrets.Unprotect(kv.Value), StringComparer.OrdinalIgnoreCase);
            // await using disposes the destination even when the test throws.
            await using var destination = _destinations.Create(options.Destination, secrets);
            // The test always gets a 30-second limit, independent of the timeout box.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await destination.TestAsync(cts.Token);
            SetStatus(L.T("msg.pb.sent", destination.Describe()), error: false);
        }
        catch (Exception ex) { SetStatus(ex.Message, error: true); }
        finally { button.Enabled = true; }
    }

    /// <summary>Builds a loader for a table's columns and one sample row.</summary>
    public static Func<Task<(IReadOnlyList<string> Columns, IDictionary<string, object?>? Seed)>> CreateColumnPreviewLoader(
        IProviderFactory factory, Func<ConnectionProfile?> profile, Func<string> table, Func<string> key)
        => async () =>
        {
            // The delegates are called each time the loader runs, so it reads the profile, table
            // and key current at that moment; these exceptions reach EditMessageAsync and show in
            // the status line.
            var target = profile() ?? throw new InvalidOperationException(L.T("msg.pb.needTarget"));
            var name = table().Trim();
            if (name.Length == 0) throw new InvalidOperationException(L.T("msg.pb.needTable"));

            // Off the UI thread.
            var provider = factory.GetProvider(target.Type);
            // Any failure reading the columns propagates to the caller.
            var columns  = (await Task.Run(() => provider.GetColumnsAsync(target, DataOrigin.Table(name), default))).Select(c => c.ColumnName).ToList();
            IDictionary<string, object?>? seed = null;
            try
            {
                var keyColumn = key().Trim();
                if (keyColumn is { Length: > 0 })
                {
                    var row = await Task.Run(() => provider.FetchPageAsync(target, DataOrigin.Table(name), keyColumn, null, 1, null, null, default));
                    // Only the first returned row is used as the sample; no rows leaves the seed
                    // null.
                    seed = row.FirstOrDefault();
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // No key column or an empty table: column names alone still seed the example.
            }
            return (columns, seed);
        };

    /// <summary>
    /// EditMessageAsync catches loader failures itself, so the async void handler only awaits it.
    /// </summary>
    private async void OnSetMessageClick(object? sender, EventArgs e) => await EditMessageAsync();

    private void OnKindChanged(object? sender, EventArgs e)
    {
        if (_applying) return;
        // The selected index maps back to a kind through the Kinds array order.
        SwitchKindTo(Kinds[_cboKind.SelectedIndex].Item1);
    }

    private void OnShowClick(object? sender, EventArgs e)
    {
        // With a custom template set, the message editor is opened instead of the generic preview,
        // and its task is not awaited.
        if (!string.IsNullOrWhiteSpace(_template))
        {
            _ = EditMessageAsync();
            return;
        }

        var options = CollectCommitted();
        // The generic notification sent when no template is set.
        var payload = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [_keyColumn] = 12345 };
        if (options.IncludeRow) payload["row"] = "row";
        // The operation shows INSERT when the insert trigger is checked and UPDATE otherwise; the
        // built payload is parsed and reserialized so it can be shown indented.
        using var document = JsonDocument.Parse(PostbackMessage.Build("onInsert", 1, "dbo", "EmpInfo", [_keyColumn], payload, options.OnInsert ? "INSERT" : "UPDATE", options.IncludeRow, DateTimeOffset.UtcNow).Payload);
        var json = JsonSerializer.Serialize(document, PrettyJson);
        MessageBox.Show(this, json, L.T("btn.pb.show"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void OnSave()
    {
        var options = CollectCommitted();
        // At least one of insert or update must be checked before validation runs.
        if (!options.OnInsert && !options.OnUpdate)
        {
            SetStatus(L.T("msg.pb.needEvent"), error: true);
            return;
        }

        var validation = _destinations.Validate(options.Destination);
        if (validation.Count > 0)
        {
            SetStatus(string.Join("; ", validation), error: true);
            return;
        }

        // Result is set only here, after both checks pass, just before the dialog closes with OK.
        Result = options;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// One-line description of where rows are posted and on which events.
    /// </summary>
    public static string DescribeOptions(PostbackOptions? options, bool full = false)
    {
        // A null options object gives the localized "none" text.
        if (options == null) return L.T("desc.pb.none");
        var destination    = options.Destination.Get("url", string.Empty);
        var withoutQuery   = destination.Split('?')[0];
        // With a URL, braces are stripped before parsing so a templated URL can still yield its
        // host; full mode or an unparsable URL shows the URL minus its query. Without a URL, the
        // "to" setting is used, then "address", else nothing.
        var display = destination.Length > 0
            ? (full || !Uri.TryCreate(withoutQuery.Replace("{", string.Empty).Replace("}", string.Empty), UriKind.Absolute, out var uri) ? withoutQuery : uri.Host)
            : options.Destination.Get("to", string.Empty) is { Length: > 0 } to
                ? to
                : options.Destination.Get("address", string.Empty) is { Length: > 0 } host
                    ? host
                    : string.Empty;
        var events = new System.Text.StringBuilder();
        if (options.OnInsert) events.Append("INSERT");
        // Example: both triggers give "INSERT+UPDATE", update only gives "UPDATE", and neither
        // leaves the event part empty.
        if (options.OnUpdate) events.Append(events.Length > 0 ? "+UPDATE" : "UPDATE");
        return $"{options.Destination.Kind.ToString().ToUpperInvariant()} → {display} → {events}";
    }
}
