using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using App.Buttons;
using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace App.ColumnMappingUi;

/// <summary>Per-column obfuscation editor. Locked columns (outside the obfuscation scope) are shown for context but aren't editable.</summary>
internal sealed class MaskingPreviewForm : Form
{
    /// <summary>
    /// Fresh copies built in the constructor; rows hold references to these same objects, so grid
    /// edits land here and are returned through Fields.
    /// </summary>
    private readonly List<ObfuscationField> _fields;
    private readonly IDictionary<string, object>? _sample;
    private readonly object? _keyValue;
    private Font? _groupFont;

    /// <summary>The chosen per-column configuration.</summary>
    public IReadOnlyList<ObfuscationField> Fields => _fields;

    private readonly System.Windows.Forms.DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false, BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, EditMode = DataGridViewEditMode.EditOnEnter
    };

    private readonly System.Windows.Forms.Label _lblSummary = new() { AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(10, 9, 0, 0) };

    public MaskingPreviewForm(string sourceLabel, IEnumerable<ObfuscationField> fields, IDictionary<string, object>? sample, string? keyColumn)
    {
        // Builds new instances so edits made before a cancel don't reach the objects the caller
        // passed in.
        _fields = fields.Select(f => new ObfuscationField { Column = f.Column, DataType = f.DataType, Locked = f.Locked, Treatment = f.Treatment, Parameter = f.Parameter }).ToList();
        _sample = sample;
        // Must run after _sample is set, since the lookup reads it.
        _keyValue = keyValue(keyColumn);
        Text = L.T(Resources.UiStrings.jy(), sourceLabel);
        ClientSize = new Size(900, 560);
        MinimumSize = new Size(720, 420);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);
        UiBuilders.KeepGridEdits(_grid);
        // The grid is filled before update() runs at the end, which reads the same _fields for the
        // counts.
        buildGrid();

        var replaceButton = UiBuilders.CreateSecondaryButton(L.T(Resources.UiStrings.jZ()));
        var nullButton = UiBuilders.CreateSecondaryButton(L.T(Resources.UiStrings.jz()));
        replaceButton.Width = nullButton.Width = 150;
        replaceButton.Click += replaceAll;
        nullButton.Click += nullAll;
        var toolbar = UiBuilders.CreateFlowPanel(DockStyle.Top);
        toolbar.Controls.AddRange(new Control[] { replaceButton, nullButton, _lblSummary });

        var hint = new System.Windows.Forms.Label { Text = L.T(Resources.UiStrings.KA()), Dock = DockStyle.Bottom, Height = 36, ForeColor = Color.Gray, Font = new Font(L.UiFont, 8.25f), Padding = new Padding(0, 6, 0, 0) };

        var ok = UiBuilders.CreatePrimaryButton(Resources.UiStrings.aE());
        var cancel = UiBuilders.CreateSecondaryButton(L.T(Resources.UiStrings.Bi()));
        ok.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        ok.Click += done;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(0, 6, 0, 0) };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        CancelButton = cancel;

        // WinForms docks controls in reverse order of adding, so the Fill grid added first gets
        // only the space left after the toolbar, hint and buttons.
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 8) };
        body.Controls.Add(_grid);
        body.Controls.Add(toolbar);
        body.Controls.Add(hint);
        body.Controls.Add(buttons);
        Controls.Add(body);
        Controls.Add(UiBuilders.CreateSectionHeader(Text, null));
        update();
    }

    /// <summary>Loads the source's columns and a sample row, shows the dialog and returns the chosen fields, or null when cancelled or when loading failed.</summary>
    public static async Task<List<ObfuscationField>?> ShowAsync(IWin32Window owner, IDatabaseProvider provider, ConnectionProfile source, DataOrigin origin, string keyColumn, string? @where, Action<List<ObfuscationField>> prepare, Action<string> warn)
    {
        List<ObfuscationField> fields;
        IDictionary<string, object>? sample = null;
        try
        {
            var columns = await provider.GetColumnsAsync(source, origin);
            // Columns not named in this case-insensitive set become locked fields.
            var open = new HashSet<string>(await ObfuscationScope.ResolveAsync(provider, source, origin, keyColumn), StringComparer.OrdinalIgnoreCase);
            fields = columns.Select(c => new ObfuscationField { Column = c.ColumnName, DataType = c.DisplayType, Locked = !open.Contains(c.ColumnName) }).ToList();
            // The callback can adjust the fields before the dialog copies them.
            prepare(fields);
            // A failed sample fetch only warns: the dialog still opens, with null originals and
            // previews.
            try
            {
                var page = await provider.FetchPageAsync(source, origin, keyColumn, null, 1, where);
                sample = page.FirstOrDefault();
            }
            catch (Exception e)
            {
                warn(L.T("WARN.OBFUSGY_SAMPLE_FAILED", e.Message));
            }
        }
        catch (Exception e)
        {
            warn(L.T("WARN.OBFUSGY_SKIPPED", e.Message));
            return null;
        }

        using var form = new MaskingPreviewForm(origin.IsQuery ? L.T("COMMON.QUERY") : origin.Text, fields, sample, keyColumn);
        return form.ShowDialog(owner) == DialogResult.OK ? form.Fields.ToList() : null;
    }

    /// <summary>
    /// Order matters: buildGrid inserts a group banner wherever Group changes between neighbours.
    /// This table gives three banners, at positions 0, 3 and 7.
    /// </summary>
    private static readonly (ObfuscationTreatment Treatment, string Key, string Group)[] Treatments =
    [
        (ObfuscationTreatment.ByType, "OBFUSGY_REPLACE", "OBFUSGY_GROUP_STATIC"),
        (ObfuscationTreatment.Null, "OBFUSGY_NULL", "OBFUSGY_GROUP_STATIC"),
        (ObfuscationTreatment.Fixed, "OBFUSGY_ANONYMIZE", "OBFUSGY_GROUP_STATIC"),
        (ObfuscationTreatment.KeepFirst, "OBFUSGY_FALSE_POS", "OBFUSGY_GROUP_SCRAMBLE"),
        (ObfuscationTreatment.Template, "OBFUSGY_FALSE_NEG", "OBFUSGY_GROUP_SCRAMBLE"),
        (ObfuscationTreatment.Hash, "OBFUSGY_FALSE_LOWER", "OBFUSGY_GROUP_SCRAMBLE"),
        (ObfuscationTreatment.Digits, "OBFUSGY_FALSE_UPPER", "OBFUSGY_GROUP_SCRAMBLE"),
        (ObfuscationTreatment.Email, "OBFUSGY_ADD_NUMBER", "OBFUSGY_GROUP_DATETIME"),
        (ObfuscationTreatment.KeepOriginal, "OBFUSGY_ADD_DAY", "OBFUSGY_GROUP_DATETIME"),
    ];

    /// <summary>
    /// First throws if the treatment is missing from the table, so every treatment a field can hold
    /// needs an entry.
    /// </summary>
    private static string treatmentText(ObfuscationTreatment aa) => L.T(Treatments.First(t => t.Treatment == aa).Key);
    private static string Head(string aa) => Resources.UiStrings.Ka() + L.T(aa) + Resources.UiStrings.KB();
    /// <summary>
    /// Treats any text longer than six characters that starts with the Head prefix as a banner and
    /// returns the part between its first three and last three characters. Any other item returns
    /// null, which pick draws as a normal entry.
    /// </summary>
    private static string? headGroup(string? aa) => aa is not null && aa.Length > 6 && aa.StartsWith(Resources.UiStrings.Ka(), StringComparison.Ordinal)
        ? aa[3..^3] : null;

    private void buildGrid()
    {
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Column", HeaderText = L.T("OBFUSGY_COL_COLUMN"), ReadOnly = true, FillWeight = 80 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = L.T("OBFUSGY_COL_TYPE"), ReadOnly = true, FillWeight = 55 });
        var behaviour = new DataGridViewComboBoxColumn { Name = "Treatment", HeaderText = L.T("OBFUSGY_COL_TREATMENT"), FillWeight = 135, FlatStyle = System.Windows.Forms.FlatStyle.Flat, DropDownWidth = 300, MaxDropDownItems = 20 };
        // With the current table this yields 3 banners plus 9 treatments, then the Locked entry,
        // for 13 items.
        for (var i = 0; i < Treatments.Length; i++)
        {
            if (i == 0 || Treatments[i].Group != Treatments[i - 1].Group) behaviour.Items.Add(Head(Treatments[i].Group));
            behaviour.Items.Add(L.T(Treatments[i].Key));
        }

        // Locked must be a valid column item so that locked rows can show it without a DataError.
        // combo removes it from the live editor.
        behaviour.Items.Add(L.T("OBFUSGY_LOCKED"));
        _grid.Columns.Add(behaviour);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Parameter", HeaderText = L.T("OBFUSGY_COL_PARAMETER"), FillWeight = 70, ToolTipText = L.T("OBFUSGY_PARAMETER_TIP") });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Original", HeaderText = L.T("OBFUSGY_COL_ORIGINAL"), ReadOnly = true, FillWeight = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Obfuscated", HeaderText = L.T("OBFUSGY_COL_OBFUSCATED"), ReadOnly = true, FillWeight = 90 });
        // Swallows value errors, such as a cell value missing from the combo items, instead of
        // throwing.
        _grid.DataError += (_, e) => e.ThrowException = false;
        var muted = Color.FromArgb(120, 120, 120);
        foreach (var field in _fields)
        {
            var row = _grid.Rows[_grid.Rows.Add(field.Column, field.DataType, field.Locked ? L.T("OBFUSGY_LOCKED") : treatmentText(field.Treatment), field.Parameter, preview(keyValue(field.Column)), "")];
            row.Tag = field;
            row.Cells["Treatment"].Tag = row.Cells["Treatment"].Value; // last accepted pick, restored when a group banner is chosen
            row.Cells["Original"].Style.ForeColor = muted;
            if (field.Locked)
            {
                row.Cells["Treatment"].ReadOnly = row.Cells["Parameter"].ReadOnly = true;
                row.DefaultCellStyle.ForeColor = muted; // greyed while locked
                row.DefaultCellStyle.BackColor = Color.FromArgb(246, 247, 249); // subtle panel tint, like a disabled field
            }

            // Runs before the change handlers are attached, so filling the rows doesn't trigger
            // rowChanged.
            refreshRow(row);
        }

        _grid.EditingControlShowing += combo;
        // Commits a combo pick at once, so CellValueChanged fires on selection rather than when
        // the cell loses focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty && _grid.CurrentCell?.OwningColumn?.Name == "Treatment") _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += rowChanged;
    }

    /// <summary>Owner-draws the treatment dropdown, rendering the group entries as category banners.</summary>
    private void pick(object? sender, DrawItemEventArgs e)
    {
        if (sender is not ComboBox box) return;
        // Passes the banner text, or null for an ordinary item, to the shared drawer, which may
        // create or reuse _groupFont.
        HeaderComboBox.DrawItemContent(box, e, e.Index >= 0 ? headGroup(box.Items[e.Index]?.ToString()) : null, ref _groupFont);
    }

    private void apply(ObfuscationTreatment aa)
    {
        // Ends any open edit first, so a pending cell value can't overwrite the bulk change.
        _grid.EndEdit();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Each assignment raises CellValueChanged, so rowChanged updates the field, the
            // parameter and the preview for every unlocked row.
            if (row.Tag is ObfuscationField { Locked: false }) row.Cells["Treatment"].Value = treatmentText(aa);
        }
    }

    private void refreshRow(DataGridViewRow aa)
    {
        if (aa.Tag is not ObfuscationField field) return;
        // A parameter is editable only for unlocked rows whose treatment uses one.
        var hasParameter = !field.Locked && ObfuscationField.UsesParameter(field.Treatment);
        aa.Cells["Parameter"].ReadOnly = !hasParameter;
        // Tints unusable parameter cells. Locked rows keep an empty colour because their row style
        // already applies the same tint.
        aa.Cells["Parameter"].Style.BackColor = hasParameter || field.Locked ? Color.Empty : Color.FromArgb(246, 247, 249);
        var original = keyValue(field.Column);
        var cell = aa.Cells["Obfuscated"];
        if (!field.IsObfuscated)
        {
            cell.Value = preview(original);
            cell.Style.ForeColor = Color.FromArgb(120, 120, 120);
            return;
        }

        cell.Value = preview(ObfuscationMask.Apply(original, field.Rule, _keyValue));
        cell.Style.ForeColor = Color.FromArgb(0, 110, 60);
    }

    private void update()
    {
        var total = _fields.Count(f => !f.Locked);
        var pick = _fields.Count(f => f.IsObfuscated);
        _lblSummary.Text = L.T("OBFUSGY_SUMMARY", pick, total, _fields.Count - total);
    }

    private object? keyValue(string aa)
    {
        // An empty name or a missing sample yields null.
        if (_sample == null || aa.Length == 0) return null;
        // Tries an exact key first, then a case-insensitive scan. When nothing matches, the
        // default pair's Value is null.
        return _sample.TryGetValue(aa, out var value) ? value : _sample.FirstOrDefault(p => p.Key.Equals(aa, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>The preview grid's rendering of a value — a byte count for binary data, an ISO form for a date or time, text capped at 80 chars, a placeholder for NULL.</summary>
    private static string preview(object? value)
    {
        // Case order matters: DateTime is itself IFormattable, so it must come before the
        // IFormattable case. Strings reach the last case. A 100-character string shows its first
        // 80 characters plus an ellipsis, and a 16-byte array shows 16 between the two resource
        // texts.
        return value is null or DBNull
            ? L.T("COMMON.NULL")
            : value switch
            {
                byte[] b => $"{Resources.UiStrings.Ki()}{b.Length}{Resources.UiStrings.KJ()}",
                DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.fff",
                    CultureInfo.InvariantCulture),
                IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() is { Length: > 80 } s ? s[..80] + "…" : value.ToString() ?? ""
            };
    }

    private void replaceAll(object? sender, EventArgs e) => apply(ObfuscationTreatment.ByType);
    private void nullAll(object? sender, EventArgs e) => apply(ObfuscationTreatment.Null);
    /// <summary>
    /// Commits a pending cell edit before the OK result closes the dialog, so the last typed
    /// parameter is kept.
    /// </summary>
    private void done(object? sender, EventArgs e) => _grid.EndEdit();

    private void combo(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        if (e.Control is not ComboBox box || _grid.CurrentCell?.OwningColumn?.Name != "Treatment") return;
        // The editing combo is reused between edits, so its draw mode is switched only the first
        // time.
        if (box.DrawMode is not DrawMode.OwnerDrawFixed)
        {
            var current = _grid.CurrentCell.Value; // keep the current pick selected after switching the draw mode
            box.DrawMode = DrawMode.OwnerDrawFixed;
            // Ensures at least 18 pixels per item, or the font height plus 4 if that is larger.
            box.ItemHeight = Math.Max(18, box.Font.Height + 4);
            box.SelectedItem = current;
        }
        box.Items.Remove(L.T("OBFUSGY_LOCKED")); // Locked is a row-only state — never pickable from a row's dropdown
        box.DrawItem -= pick; // the editing control is reused across edits — never stack duplicate handlers
        box.DrawItem += pick;
    }

    private void rowChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // Header-row notifications carry a negative index and are ignored.
        if (e.RowIndex < 0) return;
        var row = _grid.Rows[e.RowIndex];
        if (row.Tag is not ObfuscationField field || field.Locked) return;
        var column = _grid.Columns[e.ColumnIndex].Name;
        if (column == "Treatment")
        {
            var current = row.Cells["Treatment"];
            var label = current.Value?.ToString();
            // Maps the shown label back to its treatment. Selecting as a nullable type makes
            // FirstOrDefault return null for a banner label instead of the first enum value.
            var next = Treatments.Where(t => L.T(t.Key) == label).Select<(ObfuscationTreatment Treatment, string Key, string Group), ObfuscationTreatment?>(t => t.Treatment).FirstOrDefault();
            if (next is null) // a group banner isn't a treatment pick
            {
                // Restores the last accepted label, falling back to the field's current treatment.
                // RefreshEdit then pushes it into the open combo. Setting Value re-enters this
                // handler with a real label, and that is accepted normally.
                current.Value = current.Tag as string ?? treatmentText(field.Treatment);
                _grid.RefreshEdit();
                return;
            }

            current.Tag = label; // remember the accepted pick
            // Read before the treatment changes, so this is the old treatment's example text.
            var example = ObfuscationField.ParameterExample(field.Treatment);
            field.Treatment = next.Value;
            var text = row.Cells["Parameter"].Value?.ToString() ?? "";
            // Replaces the parameter with the new treatment's example when it is empty, still
            // equals the old example, or is unused by the new treatment. A custom value the user
            // typed is kept when the new treatment also uses one.
            if (text.Length == 0 || text == example || !ObfuscationField.UsesParameter(field.Treatment)) row.Cells["Parameter"].Value = ObfuscationField.ParameterExample(field.Treatment);
        }
        else if (column == "Parameter")
        {
            // Stores the raw text; a null cell becomes an empty string.
            field.Parameter = row.Cells["Parameter"].Value?.ToString() ?? "";
        }
        else return;

        refreshRow(row);
        update();
    }
}
