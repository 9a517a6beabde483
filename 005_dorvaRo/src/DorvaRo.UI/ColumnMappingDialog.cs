using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using App.Buttons;
using App.ColumnMappingUi;

namespace DorvaRo.UI;

/// <summary>
/// Which source column feeds each destination column. Reads the columns of both sides, starts from the
/// given mapping (or matches the columns by name), and lets the user pick the source of each destination
/// column, leave it out, or mark the key. <see cref="Result"/> holds the mapping after OK.
/// </summary>
public sealed class ColumnMappingDialog : Form
{
    private const int ColInclude = 0;
    private const int ColDest = 1;
    private const int ColSource = 2;
    private const int ColKey = 3;
    private const int ColType = 4;

    private readonly IProviderFactory _factory;
    private readonly ConnectionProfile _sourceProfile;
    private readonly DataOrigin _source;
    private readonly ConnectionProfile _destProfile;
    private readonly DataOrigin _dest;
    private readonly string _sourceKey;
    private readonly string _destKey;
    private readonly List<ColumnMapping>? _initial;

    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.CellSelect,
        EditMode = DataGridViewEditMode.EditOnEnter,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        BackgroundColor = SystemColors.Window,
        BorderStyle = BorderStyle.FixedSingle
    };
    private readonly DataGridViewComboBoxColumn _colSource = new()
    {
        HeaderText = L.T("ColMap.Source"), FillWeight = 34, FlatStyle = FlatStyle.Flat,
        DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
    };
    private readonly Label _lblStatus = new() { Dock = DockStyle.Fill, ForeColor = Color.Gray, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly Button _btnOk;
    private readonly Button _btnReset;
    private List<ColumnSchema> _sourceColumns = [];
    private List<ColumnSchema> _destColumns = [];

    /// <summary>The mapping the user confirmed.</summary>
    public List<ColumnMapping> Result { get; private set; } = [];

    public ColumnMappingDialog(IProviderFactory factory, ConnectionProfile sourceProfile, DataOrigin source,
        ConnectionProfile destProfile, DataOrigin dest, string keyColumn, List<ColumnMapping>? current, string? destKeyColumn)
    {
        _factory = factory;
        _sourceProfile = sourceProfile;
        _source = source;
        _destProfile = destProfile;
        _dest = dest;
        _sourceKey = keyColumn?.Trim() ?? string.Empty;
        _destKey = string.IsNullOrWhiteSpace(destKeyColumn) ? _sourceKey : destKeyColumn!.Trim();
        _initial = current;

        Text = L.T("ColMap.Title", dest.Text);
        ClientSize = new Size(760, 560);
        MinimumSize = new Size(560, 400);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = L.T("ColMap.Include"), FillWeight = 10, MinimumWidth = 60 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("ColMap.Destination"), FillWeight = 34, ReadOnly = true });
        _grid.Columns.Add(_colSource);
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = L.T("ColMap.Key"), FillWeight = 8, MinimumWidth = 50 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("ColMap.Type"), FillWeight = 20, ReadOnly = true });
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += OnCellValueChanged;
        _grid.DataError += (_, e) => e.ThrowException = false;
        UiBuilders.KeepGridEdits(_grid);

        var header = new Label
        {
            Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 4, 8, 4),
            Text = L.T("ColMap.Intro", sourceProfile.Name, source.IsQuery ? L.T("ColMap.Query") : source.Text, destProfile.Name, dest.Text)
        };
        _btnOk = UiBuilders.CreatePrimaryButton(L.T("Common.OK"));
        _btnOk.Enabled = false;
        _btnOk.Click += (_, _) => Confirm();
        var cancel = UiBuilders.CreateSecondaryButton(L.T("Common.Cancel"));
        cancel.DialogResult = DialogResult.Cancel;
        _btnReset = UiBuilders.CreateSecondaryButton(L.T("ColMap.Reset"));
        _btnReset.Enabled = false;
        _btnReset.Click += (_, _) => Fill(ColumnMapping.BuildDefault(_sourceColumns.Select(c => c.ColumnName),
            _destColumns.Select(c => c.ColumnName), _sourceKey, _destKey));

        var bottom = UiBuilders.CreateDialogBar(_btnReset, _lblStatus, _btnOk, cancel);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 0) };
        body.Controls.Add(_grid);
        Controls.Add(body);
        Controls.Add(bottom);
        Controls.Add(header);
        AcceptButton = _btnOk;
        CancelButton = cancel;
        Shown += async (_, _) => await LoadColumnsAsync();
    }

    private async Task LoadColumnsAsync()
    {
        _lblStatus.Text = L.T("ColMap.Loading");
        UseWaitCursor = true;
        try
        {
            _sourceColumns = await _factory.GetProvider(_sourceProfile.Type).GetColumnsAsync(_sourceProfile, _source);
            _destColumns = await _factory.GetProvider(_destProfile.Type).GetColumnsAsync(_destProfile, _dest);
            if (IsDisposed) return;
            if (_destColumns.Count == 0)
            {
                _lblStatus.ForeColor = Color.Firebrick;
                _lblStatus.Text = L.T("ColMap.NoDestColumns", _dest.Text);
                return;
            }
            _colSource.Items.Clear();
            _colSource.Items.Add(string.Empty);
            foreach (var column in _sourceColumns) _colSource.Items.Add(column.ColumnName);
            Fill(Merge(_initial));
            _btnOk.Enabled = _btnReset.Enabled = true;
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            _lblStatus.ForeColor = Color.Firebrick;
            _lblStatus.Text = L.T("ColMap.LoadFailed", ex.Message);
        }
        finally
        {
            if (!IsDisposed) UseWaitCursor = false;
        }
    }

    /// <summary>The given mapping over the destination's current columns: columns it does not name get the
    /// default (same name), names the destination no longer has drop out.</summary>
    private List<ColumnMapping> Merge(List<ColumnMapping>? current)
    {
        var defaults = ColumnMapping.BuildDefault(_sourceColumns.Select(c => c.ColumnName),
            _destColumns.Select(c => c.ColumnName), _sourceKey, _destKey);
        if (current is not { Count: > 0 }) return defaults;
        var sourceNames = new HashSet<string>(_sourceColumns.Select(c => c.ColumnName), StringComparer.OrdinalIgnoreCase);
        return defaults.Select(d => current.FirstOrDefault(m => m.DestColumn.Equals(d.DestColumn, StringComparison.OrdinalIgnoreCase)) is { } kept
                ? new ColumnMapping
                {
                    DestColumn = d.DestColumn,
                    SourceColumn = sourceNames.Contains(kept.SourceColumn) ? kept.SourceColumn : string.Empty,
                    Include = kept.Include,
                    IsKey = kept.IsKey,
                    Obfuscate = kept.Obfuscate,
                    ObfuscateRule = kept.ObfuscateRule,
                }
                : d)
            .ToList();
    }

    private void Fill(List<ColumnMapping> mappings)
    {
        _grid.Rows.Clear();
        foreach (var mapping in mappings)
        {
            var type = _destColumns.FirstOrDefault(c => c.ColumnName.Equals(mapping.DestColumn, StringComparison.OrdinalIgnoreCase))?.DisplayType ?? string.Empty;
            var source = _colSource.Items.Contains(mapping.SourceColumn) ? mapping.SourceColumn : string.Empty;
            // The row takes its values before it joins the grid, as Windows' Rows.Add does: Mono's adds the row
            // first, and each value then raises CellValueChanged (where a source column turns Include back on).
            var row = new DataGridViewRow();
            row.CreateCells(_grid, mapping.Include, mapping.DestColumn, source, mapping.IsKey, type);
            _grid.Rows.Add(row);
            row.Tag = mapping;
        }
        UpdateStatus();
    }

    private void OnCellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0) return;
        var row = _grid.Rows[e.RowIndex];
        if (e.ColumnIndex == ColSource)
        {
            // Picking a source column includes the destination column; clearing it leaves it out.
            row.Cells[ColInclude].Value = !string.IsNullOrEmpty(row.Cells[ColSource].Value as string);
        }
        else if (e.ColumnIndex == ColKey && row.Cells[ColKey].Value is true)
        {
            foreach (DataGridViewRow other in _grid.Rows)
                if (other.Index != e.RowIndex && other.Cells[ColKey].Value is true) other.Cells[ColKey].Value = false;
        }
        UpdateStatus();
    }

    private List<ColumnMapping> Collect() => _grid.Rows.Cast<DataGridViewRow>().Select(row =>
    {
        var previous = row.Tag as ColumnMapping;
        return new ColumnMapping
        {
            DestColumn = row.Cells[ColDest].Value as string ?? string.Empty,
            SourceColumn = row.Cells[ColSource].Value as string ?? string.Empty,
            Include = row.Cells[ColInclude].Value is true,
            IsKey = row.Cells[ColKey].Value is true,
            Obfuscate = previous?.Obfuscate ?? false,
            ObfuscateRule = previous?.ObfuscateRule,
        };
    }).ToList();

    private void UpdateStatus()
    {
        var mappings = Collect();
        _lblStatus.ForeColor = Color.Gray;
        _lblStatus.Text = L.T("ColMap.Status", mappings.Count(m => m.IsMapped), mappings.Count);
    }

    private void Confirm()
    {
        _grid.EndEdit();
        var mappings = Collect();
        if (!mappings.Any(m => m.IsMapped))
        {
            UiBuilders.ShowError(this, L.T("ColMap.NothingMapped"));
            return;
        }
        if (mappings.FirstOrDefault(m => m.IsKey) is { } key && !key.IsMapped)
        {
            UiBuilders.ShowError(this, L.T("ColMap.KeyUnmapped", key.DestColumn));
            return;
        }
        Result = mappings;
        DialogResult = DialogResult.OK;
        Close();
    }
}
