/*
 * Builds the integration panel's source form and its field-mapping view, and handles the grid's
 * row edits. BuildFormPanel fills the source, encoding, delimiter, format and input choices, wires
 * their handlers, and stacks the source groups in a scrolling column. UpdateSourceVisibility then
 * shows only the groups that fit the mode and the selected kind or input. BuildFieldMapView
 * creates the mapping grid, its toolbar and the preview with run buttons, and in health mode puts
 * the message inspector above them. The grid handlers keep the rows in step: they commit the
 * pending edit first, suggest empty target names from sources and reset the preview after a
 * change.
 */
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Application.Services;
using DorvaRo.Application.Services.Health;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DorvaRo.UI;
using static App.Buttons.UiBuilders;

/// <summary>Integration panel: source selection, a column mapping grid and a preview.
/// In health mode it also offers message formats and the message inspector.</summary>
public sealed partial class IntegrationPanel : UserControl, IRunStatusSource
{
    /// <summary>
    /// Builds the left-hand form; the _health flag picks which rows and groups it contains, so it
    /// must already be set when this runs.
    /// </summary>
    private Panel BuildFormPanel()
    {
        _cboSourceKind.Items.AddRange([L.T(L.integSourceDb), L.T(L.integSourceFile), L.T(L.integSourceJson), L.T(L.integSourceDataset)]);
        // Index 0 is selected before the handler is attached, so filling the list does not raise
        // the handler.
        _cboSourceKind.SelectedIndex = 0;
        _cboSourceKind.SelectedIndexChanged += OnValidateClicked;
        _cboEncoding.Items.AddRange([L.utf8, L.utf8Bom, L.srcArabic, L.win1256]); _cboEncoding.Text = L.utf8;
        _cboDelimiter.Items.AddRange([L.comma, L.semicolon, L.tab, L.pipe]); _cboDelimiter.Text = L.comma;
        _dbSource.Notify += ShowStatus;
        _btnBrowse.Click += OnDisplayClick;
        _btnView.Click += OnRunClick;
        _btnReadStructure.Click += OnSendAsync;
        _btnReadStructure.AutoSize = true; // sized to fit its label in both modes
        // Only the text changes in health mode; the same click handler stays attached in both
        // modes.
        if (_health) _btnReadStructure.Text = L.T(L.hl7Inspect);
        _tips.SetToolTip(_btnReadStructure, L.T(L.integReadStructureTip));
        _cboFormat.Items.AddRange([L.hlAuto, L.hlFhir, L.hlTiss]);
        _cboFormat.SelectedIndex = 0;
        _cboFormat.SelectedIndexChanged += OnResetClick;
        // The first entry is the "auto" choice, followed by every entry of FhirResource.Versions,
        // so index 0 means no fixed version.
        _cboFhirVersion.Items.AddRange([L.T(L.hlFhirVersionAuto), .. FhirResource.Versions]);
        _cboFhirVersion.SelectedIndex = 0;
        _tips.SetToolTip(_cboFhirVersion, L.T(L.integFhirVersionTip));
        // The row is created before RefreshRowPerOptions runs, so the first refill can already set
        // its visibility.
        _rowFhirVersion = CreateLabeledRow(L.T(L.hlFhirVersion), _cboFhirVersion);

        _cboHlInput.Items.AddRange([L.T(L.hlInPath), L.T(L.hlInPattern), L.T(L.hlInDb)]);
        _cboHlInput.SelectedIndex = 0;
        _cboHlInput.SelectedIndexChanged += OnCheckClick;
        // Fills _cboRowPer and the default pattern before the rows below place the combo in the
        // form.
        RefreshRowPerOptions();
        _tips.SetToolTip(_txtMessageColumn, L.T(L.hlMessageColumnTip));

        // Health mode shows format, FHIR version, input kind and "Row per"; the other mode shows
        // only the source kind.
        var msgRows = _health
            ? new[] { CreateLabeledRow(L.T(L.hlFormat), _cboFormat), _rowFhirVersion, CreateLabeledRow(L.T(L.hlInput), _cboHlInput), CreateLabeledRow(L.T(L.integRowPer), _cboRowPer) }
            : new[] { CreateLabeledRow(L.T(L.srcKind), _cboSourceKind) };
        var grpMsg = CreateGroupBox(L.T(L.integSource), msgRows);
        _grpDb = _health
            ? CreateGroupBox(L.T(L.integSourceDb), [_dbSource, CreateLabeledRow(L.T(L.hlColumn), _txtMessageColumn), CreateLabeledRow(L.T(L.page), _numPage)])
            : CreateGroupBox(L.T(L.integSourceDb), [_dbSource, CreateLabeledRow(L.T(L.page), _numPage)]);
        // In health mode the encoding row also carries the view button, which
        // UpdateSourceVisibility shows only for single-file input.
        _rowEncoding = _health ? CreateLabeledRow(L.T(L.srcEncoding), _cboEncoding, _btnView) : CreateLabeledRow(L.T(L.srcEncoding), _cboEncoding);
        _rowSheet = CreateLabeledRow(L.T(L.srcSheet), _cboSheet);
        _tips.SetToolTip(_cboSheet, L.T(L.integSheetTip));
        var fileRow = CreateLabeledRow(L.T(L.srcFile), _txtFile, _btnBrowse);
        // The file row's label is kept so UpdateSourceVisibility can retitle it between file and
        // pattern.
        _lblFile = fileRow.Controls.OfType<Label>().First();
        _rowPattern = CreateLabeledRow(L.T(L.hlInputPattern), _txtPattern, _chkRecursive);
        _grpFile = CreateGroupBox(L.T(L.srcFile), [fileRow, _rowPattern, _rowEncoding, _rowSheet]);
        _grpJson = CreateGroupBox(L.srcJson, [CreateCheckBoxRow(_chkJsonLines), CreateLabeledRow(L.T(L.srcJsonPath), _txtJsonPath)]);
        _grpCsv = CreateGroupBox(L.integSourceCsv, [CreateLabeledRow(L.T(L.srcDelimiter), _cboDelimiter), CreateLabeledRow(L.T(L.integQuoteChar), _txtQuote), CreateCheckBoxRow(_chkHeader), CreateLabeledRow(L.T(L.integNullToken), _txtNull)]);

        var inspectRow = CreateFlowPanel(DockStyle.Top);
        inspectRow.Controls.Add(_btnReadStructure);
        var left = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(4) };
        left.Controls.AddRange([grpMsg, _grpDb, _grpFile, _grpJson, _grpCsv, inspectRow]);
        // AutoScroll lets the stacked groups scroll when they are taller than the panel.
        return new Panel { Dock = DockStyle.Fill, AutoScroll = true, Controls = { new MaxWidthPanel(left, 1600) } };
    }

    /// <summary>
    /// Both are false outside health mode whatever the format combo holds; index 1 is FHIR and
    /// index 2 is TISS, so index 0 ("auto") takes the default row choices.
    /// </summary>
    private bool IsFhir => _health && _cboFormat.SelectedIndex == 1;
    private bool IsTiss => _health && _cboFormat.SelectedIndex == 2;

    /// <summary>Refills the "Row per" choices for the selected message format and replaces an empty or
    /// built-in default pattern with the default of that format; a user-entered pattern is kept.</summary>
    private void RefreshRowPerOptions()
    {
        var fhir = IsFhir;
        var tiss = IsTiss;
        if (_rowFhirVersion != null) _rowFhirVersion.Visible = fhir;

        // The list is cleared and refilled, and index 0 is selected again, so a previous "Row per"
        // choice is not kept across format changes.
        _cboRowPer.Items.Clear();
        _cboRowPer.Items.AddRange(fhir
            ? [L.T(L.hlRowMessage), L.hlRowOrAppend, L.hlRowResource, L.fhirRowSegment, L.hlRowAndAppend, L.fhirRowSegAppend, L.hlRowBuilding, L.fhirRowComponent, L.hlRowReference, L.hlRowRefAppend]
            : tiss
                ? [L.T(L.tissRowMessage), L.T(L.tissRowComponent)]
                : [L.T(L.integRowPerRow), L.hlRowSegment, L.hlRowSegAppend, L.hlRowField, L.hlRowComponent, L.hlRowSubcomponent, L.hlRowRepetition, L.hlRowRepAppend, L.hlRowValue]);
        _cboRowPer.SelectedIndex = 0;
        _tips.SetToolTip(_cboRowPer, L.T(fhir ? L.hlRowPerTip : tiss ? L.tissRowPerTip : L.hlRowPerTipBase));

        var wildcards = new[] { L.patternDefaultFlat, L.iuSelection, L.tissPatternDefault }; // built-in default patterns
        // For example, switching from FHIR to TISS while the pattern still equals L.iuSelection
        // sets it to L.tissPatternDefault, whereas a pattern the user typed stays unchanged.
        if (_txtPattern.Text.Length == 0 || wildcards.Contains(_txtPattern.Text)) _txtPattern.Text = fhir ? L.iuSelection : tiss ? L.tissPatternDefault : L.patternDefaultFlat;
    }

    /// <summary>
    /// Opens the message view dialog for the chosen file, and shows an error without opening it if
    /// the trimmed path is not an existing file.
    /// </summary>
    private void OpenStructurePreview()
    {
        var path = _txtFile.Text.Trim();
        if (!File.Exists(path)) { ShowError(this, L.T(L.hl7FileNotFound)); return; }
        // Math.Max turns a missing selection (-1) into 0, and the format is the combo index plus
        // one, so index 0 gives format value 1.
        using var dlg = new MessageViewForm((HealthMessageFormat)(Math.Max(0, _cboFormat.SelectedIndex) + 1), path);
        dlg.ShowDialog(this);
    }

    /// <summary>Shows the source options that fit the panel mode and the selected source kind or message input.</summary>
    private void UpdateSourceVisibility()
    {
        if (_health)
        {
            // The input combo's index is cast directly to HealthMessageInput, with -1 raised to 0,
            // so the combo's item order must follow the enum.
            var hin = (HealthMessageInput)Math.Max(0, _cboHlInput.SelectedIndex);
            _grpDb.Visible = hin == HealthMessageInput.DatabaseColumn;
            _grpFile.Visible = hin != HealthMessageInput.DatabaseColumn;
            _grpJson.Visible = _grpCsv.Visible = _rowSheet.Visible = false; // JSON, CSV and sheet options do not apply to messages
            _rowEncoding.Visible = true;
            _rowPattern.Visible = hin == HealthMessageInput.Folder;
            _btnView.Visible = hin == HealthMessageInput.File;
            // The group title and the file label read "pattern" for folder input and "file"
            // otherwise.
            _grpFile.Text = _lblFile.Text = L.T(hin == HealthMessageInput.Folder ? L.hlInPattern : L.srcFile);
            return;
        }

        _rowPattern.Visible = false;
        // The source-kind index is cast directly to IntegrationSourceKind, with -1 raised to 0, so
        // the item order must follow the enum.
        var k = (IntegrationSourceKind)Math.Max(0, _cboSourceKind.SelectedIndex);
        _grpDb.Visible = k == IntegrationSourceKind.Database;
        _grpFile.Visible = k != IntegrationSourceKind.Database;
        _grpJson.Visible = k == IntegrationSourceKind.Json;
        _grpCsv.Visible = k == IntegrationSourceKind.Csv;
        // The encoding row and the sheet row are exclusive: Excel shows only the sheet, every
        // other kind only the encoding.
        _rowEncoding.Visible = k != IntegrationSourceKind.Excel;
        _rowSheet.Visible = k == IntegrationSourceKind.Excel;
    }

    /// <summary>
    /// Builds the mapping grid, its toolbar and the preview area in a horizontal split; in health
    /// mode it nests that split under the message inspector.
    /// </summary>
    private SplitContainer BuildFieldMapView()
    {
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = IntegrationPanelTestAccessor.ColMapped, HeaderText = L.loadCmp, FillWeight = 16 });  // "Include" at the start of the row
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = IntegrationPanelTestAccessor.ColSource, HeaderText = L.T(L.integColSource), FillWeight = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = IntegrationPanelTestAccessor.ColTarget, HeaderText = L.T(L.integColTarget), FillWeight = 80 });
        var type = new DataGridViewComboBoxColumn { Name = IntegrationPanelTestAccessor.ColType, HeaderText = L.T(L.integColType), FillWeight = 58, FlatStyle = FlatStyle.Flat };
        // The type column offers the IntegrationFieldType names as strings, so a cell value is an
        // enum name and not a number.
        type.Items.AddRange(Enum.GetNames<IntegrationFieldType>());
        _grid.Columns.Add(type);
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = IntegrationPanelTestAccessor.ColKey, HeaderText = L.T(L.integColKey), FillWeight = 42 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = IntegrationPanelTestAccessor.ColCheck, HeaderText = L.T(L.integColCheck), FillWeight = 110, ToolTipText = L.T(L.integColCheckTip) });
        _grid.Columns.Add(new DataGridViewButtonColumn { Name = IntegrationPanelTestAccessor.ColExpr, HeaderText = L.loadCmp, Text = L.exprBtn, UseColumnTextForButtonValue = true, FlatStyle = FlatStyle.Flat, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 30, Resizable = DataGridViewTriState.False, ToolTipText = L.T(L.integExprCol) });
        // Both clicks and double-clicks go through onExprClick, which acts only on the expression
        // column.
        _grid.CellContentClick += (_, e) => onExprClick(e);
        _grid.CellDoubleClick += (_, e) => onExprClick(e);   // expression cell OR any cell on the expression row opens the builder
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = IntegrationPanelTestAccessor.ColSql, HeaderText = L.T(L.integColSql), FillWeight = 80, ReadOnly = true });
        foreach (DataGridViewColumn col in _grid.Columns)   // never smaller than its full title (+sort/combo glyph), so no header is ever cut off
            if (col.HeaderText.Length > 0)
                col.MinimumWidth = TextRenderer.MeasureText(col.HeaderText, _grid.Font).Width + 24;
        _grid.DataError += (_, e) => e.ThrowException = false;   // bad cell values are not raised as exceptions
        UiBuilders.KeepGridEdits(_grid);
        // ColumnIndex is checked for a negative value before Columns is indexed; changes in the
        // SQL column do not reset the preview.
        _grid.CellValueChanged += (_, e) => { onCheckRef(e); if (e.ColumnIndex < 0 || _grid.Columns[e.ColumnIndex].Name != IntegrationPanelTestAccessor.ColSql) ResetPreview(); };   // refresh auto-suggestions while the source changes; the preview's own cells keep it
        // Committing on dirty makes check box and combo cells raise CellValueChanged at once
        // instead of when the cell is left.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };  // combo/check changes reach the model immediately

        // Toolbar: row management; in health mode also field mapping.
        var tbAdd = CreateSecondaryButton(L.T(L.integAddRow)); var tbDel = CreateSecondaryButton(L.T(L.integDelRow)); var tbUp = CreateSecondaryButton(L.T(L.integMoveUp)); var tbRef = CreateSecondaryButton(L.T(L.integCheckRef));
        _tips.SetToolTip(tbRef, L.T(L.integCheckRefTip));
        tbRef.Click += (_, _) => applyRef();
        var tbCheck = CreateSecondaryButton(L.T(L.integExprCol));
        tbAdd.Click += (_, _) => addRow(); tbDel.Click += (_, _) => delRow(); tbUp.Click += (_, _) => moveUp();
        // Opens the expression editor for the current row; it does nothing when no cell is current
        // or the row index is negative.
        tbCheck.Click += (_, _) => { if (_grid.CurrentCell is { RowIndex: >= 0 } cell) EditExpressionRow(cell.RowIndex); };
        var tbar = CreateFlowPanel(DockStyle.Bottom);
        tbar.Controls.AddRange([tbAdd, tbDel, tbUp, tbRef, tbCheck]);
        // The map button is added only in health mode and is placed after the other toolbar
        // buttons.
        if (_health) { var tbMap = CreateSecondaryButton(L.T(L.hlMapFields)); _tips.SetToolTip(tbMap, L.T(L.hlMapFieldsTip)); tbMap.Click += (_, _) => autoMapFields(); tbar.Controls.Add(tbMap); }
        var gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4), Controls = { _grid, tbar } };

        // Preview with the run buttons on top
        var btnPreview = CreateIconButton(L.integPreview); var btnLoad = CreateIconButton(L.integLoad);
        btnPreview.Click += async (_, _) => await doPreviewAsync();
        btnLoad.Click += async (_, _) => await doLoadAsync();
        var runRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, WrapContents = false };
        runRow.Controls.AddRange([btnPreview, btnLoad, _lblPreview]);
        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 4, 4), Controls = { _preview, runRow } };
        _preview.SetPlain(L.T(L.integPreviewEmpty), true);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6 };
        split.Panel1.Controls.Add(gridHost); split.Panel2.Controls.Add(right);
        // Set once the handle exists so the real height is known: a height of 500 gives 300 (60
        // %), a height of 150 gives 50 (a third), and a height of 0 leaves the default.
        split.HandleCreated += (_, _) => { if (split.Height > 200) split.SplitterDistance = (int)(split.Height * .6); else if (split.Height > 0) split.SplitterDistance = split.Height / 3; };  // never errors on a small height
        if (!_health) return split;

        // Health mode: the message inspector sits above the mapping grid
        _inspector.FieldPicked += MapField;
        _inspector.ShowValuesChanged += ResetPreview;
        var outer = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6 };
        outer.Panel1.Controls.Add(new Panel { Dock = DockStyle.Fill, Padding = new Padding(4), Controls = { _inspector } });
        outer.Panel2.Controls.Add(split);
        // The inspector gets a quarter of the height, at most 250: 800 gives 200, 1200 gives 250,
        // and a height of 100 or less keeps the default.
        outer.HandleCreated += (_, _) => { if (outer.Height > 100) outer.SplitterDistance = Math.Min(250, outer.Height / 4); };
        return outer;
    }

    /// <summary>From the Inspector: add/select the map row for the picked field (source = exact field key).
    /// An existing row keeps its target name.</summary>
    private void MapField(string f)
    {
        _grid.EndEdit();
        if (_grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(x => string.Equals(x.Cells[IntegrationPanelTestAccessor.ColSource].Value?.ToString(), f, StringComparison.Ordinal)) is { } same)
        { same.Cells[IntegrationPanelTestAccessor.ColMapped].Value = true; _grid.CurrentCell = same.Cells[IntegrationPanelTestAccessor.ColTarget]; return; }
        AddFieldMapRow(new IntegrationFieldMap { Source = f, Target = Hl7Fields.TargetName(f) });
        // Selects the target cell of the last grid row so the suggested name can be edited
        // directly.
        _grid.CurrentCell = _grid.Rows[^1].Cells[IntegrationPanelTestAccessor.ColTarget];
        ResetPreview();
    }

    /// <summary>The expression button of a row opens its transform editor.</summary>
    private void onExprClick(DataGridViewCellEventArgs e)
    {
        // Header clicks report index -1 and are ignored, as is any cell outside the expression
        // column.
        if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == IntegrationPanelTestAccessor.ColExpr)
            EditExpressionRow(e.RowIndex);
    }

    /// <summary>A source typed into a row whose target is still empty suggests the target name.</summary>
    private void onCheckRef(DataGridViewCellEventArgs e)
    {
        // Runs only for changes in the source column, so editing a target never rewrites it.
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Columns[e.ColumnIndex].Name != IntegrationPanelTestAccessor.ColSource) return;
        SuggestTarget(_grid.Rows[e.RowIndex]);
    }

    /// <summary>Fills every empty target name from its source field name.</summary>
    private void applyRef()
    {
        // Commits the pending edit first so a value still being typed is read as well.
        _grid.EndEdit();
        foreach (DataGridViewRow row in _grid.Rows) SuggestTarget(row);
    }

    /// <summary>
    /// Both values are trimmed; only a row with a non-empty source and an empty target is changed,
    /// so existing targets are never overwritten. Outside health mode the trimmed source is copied
    /// as is, so " Name " becomes "Name".
    /// </summary>
    private void SuggestTarget(DataGridViewRow row)
    {
        var source = row.Cells[IntegrationPanelTestAccessor.ColSource].Value?.ToString()?.Trim() ?? string.Empty;
        var target = row.Cells[IntegrationPanelTestAccessor.ColTarget].Value?.ToString()?.Trim() ?? string.Empty;
        if (source.Length > 0 && target.Length == 0)
            row.Cells[IntegrationPanelTestAccessor.ColTarget].Value = _health ? Hl7Fields.TargetName(source) : source;
    }

    private void addRow()
    {
        _grid.EndEdit();
        // Appends an empty mapping and puts the caret on the new row's source cell for typing.
        AddFieldMapRow(new IntegrationFieldMap());
        _grid.CurrentCell = _grid.Rows[^1].Cells[IntegrationPanelTestAccessor.ColSource];
        ResetPreview();
    }

    private void delRow()
    {
        // Returns without change when no cell is current.
        if (_grid.CurrentCell is not { RowIndex: >= 0 } cell) return;
        _grid.EndEdit();
        _grid.Rows.RemoveAt(cell.RowIndex);
        ResetPreview();
    }

    private void moveUp()
    {
        // Requires RowIndex above 0, so the first row and an empty selection are left alone.
        if (_grid.CurrentCell is not { RowIndex: > 0 } cell) return;
        _grid.EndEdit();
        int index = cell.RowIndex, column = cell.ColumnIndex;
        var row = _grid.Rows[index];
        _grid.Rows.RemoveAt(index);
        _grid.Rows.Insert(index - 1, row);
        // The current cell follows the moved row in the same column: row 3, column 2 becomes row
        // 2, column 2; the preview is not reset here.
        _grid.CurrentCell = _grid.Rows[index - 1].Cells[column];
    }

    private void autoMapFields() => DeidentifyEmptyTargets();

    private Task doPreviewAsync() => ConfirmStepAsync(false);

    private Task doLoadAsync() => RunIntegrationAsync(false);

    private IntegrationDefinition BuildDefinition()
    {
        var def = new IntegrationDefinition();
        // In health mode the message format is always set to Hl7v2, whatever the format combo
        // shows.
        if (_health) def.Source.MessageFormat = HealthMessageFormat.Hl7v2;
        return def;
    }

}
