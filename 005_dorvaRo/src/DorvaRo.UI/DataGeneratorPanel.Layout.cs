/*
 * Saves and restores the panel setup, handles the output-file path, and switches source and target
 * rows between their modes. SaveLayout first folds grid edits into `_plans` through
 * BuildRequestFromGrid, then snapshots everything with BuildLayout and writes JSON. LoadLayout
 * reverses this, restoring controls from a document and ending with RefreshPlanGrid.
 * UpdateImpullet writes a label describing what Generate will do.
 */
using System.IO;
using System.Text.Json;
using App.Buttons;
using DorvaRo.Application.Presets;
using DorvaRo.Application.Services.DataGen;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.UI;

public sealed partial class DataGeneratorPanel
{
    /// <summary>Persisted state of the last run, recalled on the next visit.</summary>
    public sealed record LastGen(Guid? SourceProfileId, string SourceTable,
        Guid? TargetProfileId, string TargetTable, bool ToTable, int FileKindIndex,
        string File, decimal Rows);

    /// <summary>
    /// The serializer options object is the one exposed by DataGenLayoutRun, so layouts here share
    /// its JSON settings.
    /// </summary>
    private static readonly JsonSerializerOptions LayoutJson = DataGenLayoutRun.Json;

    /// <summary>Snapshots the whole plan (grid values + strategies) and the
    /// source/target settings as a layout document.</summary>
    private DataGenLayout BuildLayout() => new()
    {
        ModelText = _rbFromModel.Checked ? _txtModel.Text : null,
        ModelFormat = _rbFromModel.Checked ? CurrentModelFormat : null,
        SourceConnection = _cboSourceConn.SelectedProfile?.Name,
        SourceEnvironment = _cboSourceConn.SelectedProfile?.Environment is { Length: > 0 } se ? se : null,
        SourceTable = _cboSourceTable.Text.Trim() is { Length: > 0 } src ? src : null,
        ToTable = _rbToTable.Checked,
        TargetConnection = _cboTargetConn.SelectedProfile?.Name,
        TargetEnvironment = _cboTargetConn.SelectedProfile?.Environment is { Length: > 0 } te ? te : null,
        TargetTable = _cboTargetTable.Text.Trim() is { Length: > 0 } tgt ? tgt : null,
        FileKind = FileKinds[Math.Max(0, _cboFileKind.SelectedIndex)].Kind,
        FilePath = _txtFile.Text.Trim() is { Length: > 0 } out_ ? out_ : null,
        Columns = _plans.ToList(),
        RowCount = (int)_numRows.Value,
        Seed = int.TryParse(_txtSeed.Text.Trim(), out int s) ? s : null
    };

    /// <summary>Writes the layout to one JSON file chosen by the user.</summary>
    private void SaveLayout()
    {
        // Called for its side effect of rewriting `_plans` from the grid; the returned request is
        // not used.
        BuildRequestFromGrid();                      // fold grid cells into _plans
        DataGenLayout layout = BuildLayout();

        using var dlg = new SaveFileDialog
        {
            Filter = "Layout (*.json)|*.json|All files (*.*)|*.*",
            DefaultExt = "json",
            AddExtension = true,
            FileName = "datagen-layout.json"
        };
        // Cancelling the dialog saves nothing.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(layout, LayoutJson),
                new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // Remembered for the help and copy buttons and for the log's copy lines.
            _layoutFile = dlg.FileName;
            Rowsmessage(L.T(S.dg_layout_saved, dlg.FileName));
        }
        catch (Exception ex) { Rowsmessage(ex.Message, error: true); }
    }

    /// <summary>Reads a layout document back and restores the plan, the
    /// source/target settings and the grid from it.</summary>
    private void LoadLayout()
    {
        using var dlg = new OpenFileDialog { Filter = "Layout (*.json)|*.json|All files (*.*)|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // A JSON null literal deserializes to null and is reported as an invalid layout.
            DataGenLayout? layout = JsonSerializer.Deserialize<DataGenLayout>(File.ReadAllText(dlg.FileName), LayoutJson);
            if (layout is null) { UiBuilders.ShowError(this, L.T(S.dg_layout_invalid)); return; }

            _layoutFile = dlg.FileName;
            // A document without columns gives an empty plan.
            _plans = layout.Columns ?? [];
            // Clamped to the control's range, e.g. 0 becomes 1 and 10,000,000 becomes 5,000,000.
            _numRows.Value = Math.Clamp(layout.RowCount, (int)_numRows.Minimum, (int)_numRows.Maximum);
            _txtSeed.Text = layout.Seed?.ToString() ?? "";

            // The presence of model text decides the source mode, matching BuildLayout, which
            // writes model text only in model mode.
            if (!string.IsNullOrEmpty(layout.ModelText))
            {
                _rbFromModel.Checked = true;
                _txtModel.Text = layout.ModelText;
                // A format missing from ModelFormats gives index -1, which clears the selection;
                // CurrentModelFormat then falls back to the first entry.
                if (layout.ModelFormat is { } fmt)
                    _cboModelFormat.SelectedIndex
                        = Array.FindIndex(ModelFormats, m => m.Format == fmt);
            }
            else
            {
                _rbFromTable.Checked = true;
                if (!string.IsNullOrEmpty(layout.SourceConnection))
                    _cboSourceConn.SelectByIdentity(layout.SourceEnvironment, layout.SourceConnection);
                if (!string.IsNullOrEmpty(layout.SourceTable))
                    _cboSourceTable.Text = layout.SourceTable;
            }

            // Exactly one of the two target radios is checked.
            if (layout.ToTable) _rbToTable.Checked = true; else _rbToFile.Checked = true;
            if (!string.IsNullOrEmpty(layout.TargetConnection))
                _cboTargetConn.SelectByIdentity(layout.TargetEnvironment, layout.TargetConnection);
            if (!string.IsNullOrEmpty(layout.TargetTable))
                _cboTargetTable.Text = layout.TargetTable;
            if (layout.FileKind is { } kind)
            {
                int ki = Array.FindIndex(FileKinds, k => k.Kind == kind);
                // An unknown file kind leaves the current selection unchanged.
                if (ki >= 0) _cboFileKind.SelectedIndex = ki;
            }
            if (!string.IsNullOrEmpty(layout.FilePath))
                _txtFile.Text = layout.FilePath;

            // Rebuilds the grid from the loaded plans; this also resets the warning count.
            RefreshPlanGrid();
            Rowsmessage(L.T(S.dg_layout_loaded, _plans.Count));
        }
        catch (Exception ex)
        {
            Rowsmessage(ex.Message, error: true);
        }
    }

    // ---------------------------------------------- output file

    private void BrowseFile()
    {
        // The extension includes its leading dot, which is stripped for DefaultExt.
        string ext = FileKinds[Math.Max(0, _cboFileKind.SelectedIndex)].Ext;
        using var dlg = new SaveFileDialog
        {
            Filter = "Output (*" + ext + ")|*" + ext + "|All files (*.*)|*.*",
            DefaultExt = ext.TrimStart('.'),
            AddExtension = true
        };
        if (!string.IsNullOrWhiteSpace(_txtFile.Text))
            dlg.FileName = Path.GetFileName(_txtFile.Text);
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _txtFile.Text = dlg.FileName;
    }

    /// <summary>Keeps the output file's extension in step with the chosen
    /// file kind.</summary>
    private void SwapExtension()
    {
        if (string.IsNullOrWhiteSpace(_txtFile.Text)) return;
        // e.g. "out.csv" becomes "out.sql" after switching to SQL inserts.
        _txtFile.Text = Path.ChangeExtension(_txtFile.Text,
            FileKinds[Math.Max(0, _cboFileKind.SelectedIndex)].Ext.TrimStart('.'));
    }

    // ---------------------------------------------- mode switching

    private void OnSourceModeChanged(object? sender, EventArgs e) => ApplySourceVisibility();

    private void OnTargetModeChanged(object? sender, EventArgs e)
    {
        ApplyTargetVisibility();
        UpdateImpullet();
    }

    /// <summary>The source conn/table rows follow the Table radio, the model
    /// text box follows the Model radio.</summary>
    private void ApplySourceVisibility()
    {
        bool fromTable = _rbFromTable.Checked;
        // Hides each control's parent row rather than the control, so the label beside it is
        // hidden too.
        foreach (Control c in new Control[] { _cboSourceConn, _cboSourceTable, _btnLoadSchema })
        {
            if (c.Parent is not null)
                c.Parent.Visible = fromTable;
        }
        // The model text box's parent is the model panel with its format bar.
        _txtModel.Parent!.Visible = !fromTable;
    }

    /// <summary>Target switch between a DB table (conn/table rows) and a file
    /// (kind/file rows; the table row stays for SQL inserts).</summary>
    private void ApplyTargetVisibility()
    {
        bool toTable = _rbToTable.Checked;
        // A SQL insert file still needs a table name, so that row stays visible in file mode.
        bool toSql = !toTable
            && FileKinds[Math.Max(0, _cboFileKind.SelectedIndex)].Kind == DataGenFileKind.SqlInsert;

        _cboTargetConn.Parent!.Visible = toTable;
        _cboTargetTable.Parent!.Visible = toTable || toSql;
        // Chained assignment: file kind and file rows share one visibility value.
        _cboFileKind.Parent!.Visible = _txtFile.Parent!.Visible = !toTable;
    }

    // ---------------------------------------------- impact line

    /// <summary>The generate button's consequence line — in to-table mode it
    /// names the row count, in red when the target is a production
    /// connection.</summary>
    private void UpdateImpullet()
    {
        // In file mode the impact line shows the no-impact text in grey.
        if (!_rbToTable.Checked)
        {
            _lblImpact.Text = L.T(S.dg_impact_none);
            _lblImpact.ForeColor = Color.FromArgb(90, 90, 90);
            return;
        }

        int rows = (int)_numRows.Value;
        ProfileAccess access = _cboTargetConn.SelectedProfile?.Access ?? ProfileAccess.Unknown;
        // The row count is formatted with Cond.KeyColumn.
        string state = L.T(S.dg_impact, rows.ToString(Cond.KeyColumn));
        // Only WriteDelete access is marked as production; Unknown access and all other levels
        // stay grey.
        bool production = access == ProfileAccess.WriteDelete;
        if (production)
            state += L.T(S.dg_impact_production);
        _lblImpact.Text = state;
        _lblImpact.ForeColor = production ? Color.FromArgb(150, 30, 30) : Color.FromArgb(90, 90, 90);
    }
}
