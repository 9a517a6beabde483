/*
 * Builds a modal dialog for editing one field's transform pipeline and previews it live against a
 * sample value. The constructor lays out the expression box, a sample and result group, a catalog
 * grid of transforms and the OK and Cancel footer, then wires every edit of the expression or the
 * sample to Compile. Compile builds a one-field IntegrationMapper around the current text, maps
 * the sample and writes either the value or the errors into the result label.
 * InsertTransformAtCursor is the only path from the catalog into the expression box, and its text
 * change triggers Compile in turn.
 */
using App.ColumnMappingUi;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using UiStrings = global::Resources.UiStrings;

namespace App.Buttons;

/// <summary>
/// Editor for one mapping field's Transforms expression. The expression is typed
/// into a text box; a transform catalog below lists every registered transform
/// with its usage, and double-clicking one (or Insert) appends it to the
/// pipeline with its arguments selected. Every change is run live through the
/// integration mapper against a sample value, showing either the mapped result
/// or the errors.
/// </summary>
internal sealed class TransformEditorForm : Form
{
    readonly TextBox _txtSteps = new();
    readonly TextBox _txtSample = new();
    readonly Label _lblResult = new();
    readonly DataGridView _catalog = new();
    /// <summary>
    /// Field type handed to the mapper on each compile and used to decide how a mapped value is
    /// displayed.
    /// </summary>
    readonly IntegrationFieldType _type;

    /// <summary>The composed Transforms syntax under edition.</summary>
    public string Expression => _txtSteps.Text.Trim();

    /// <summary>
    /// The expression and sample pre-fill their boxes; an empty modelField falls back to a fixed
    /// title string.
    /// </summary>
    public TransformEditorForm(string modelField, IntegrationFieldType type, string expression, string sample)
    {
        _type = type;
        Text = L.T(UiStrings.sx(), modelField.Length > 0 ? modelField : UiStrings.hH());
        ClientSize = new Size(720, 560);
        MinimumSize = new Size(600, 460);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        _txtSteps.Dock = DockStyle.Fill;
        _txtSteps.Font = new Font(UiStrings.p(), 10f);
        _txtSample.Dock = DockStyle.Fill;
        _lblResult.Dock = DockStyle.Fill;
        _lblResult.TextAlign = ContentAlignment.MiddleLeft;
        _lblResult.AutoEllipsis = true;
        _lblResult.Font = new Font(UiStrings.p(), 10f);

        _catalog.Dock = DockStyle.Fill;
        _catalog.ReadOnly = true;
        _catalog.AllowUserToAddRows = false;
        _catalog.AllowUserToResizeRows = false;
        _catalog.RowHeadersVisible = false;
        _catalog.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _catalog.MultiSelect = false;
        _catalog.BackgroundColor = SystemColors.Window;
        _catalog.BorderStyle = BorderStyle.FixedSingle;
        _catalog.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        _txtSteps.Text = expression;
        _txtSample.Text = sample;

        _catalog.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = UiStrings.sY(),
            HeaderText = L.T(UiStrings.sy()),
            FillWeight = 34f,
        });
        _catalog.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = UiStrings.sZ(),
            HeaderText = L.T(UiStrings.sz()),
            FillWeight = 66f,
        });
        _catalog.Columns[UiStrings.sY()].DefaultCellStyle.Font = new Font(UiStrings.p(), 9.5f);

        foreach (var (name, usage) in IntegrationTransforms.Catalog)
            _catalog.Rows.Add(name, usage);
        _catalog.CellDoubleClick += (_, e) =>
        {
            // A header double-click reports RowIndex -1, so only real rows insert a transform.
            if (e.RowIndex >= 0) InsertTransformAtCursor();
        };

        var btnAdd = UiBuilders.CreateSecondaryButton(L.T(UiStrings.TA()));
        var btnReset = UiBuilders.CreateSecondaryButton(L.T(UiStrings.Ta()));
        btnAdd.Click += (_, _) => InsertTransformAtCursor();
        btnReset.Click += (_, _) =>
        {
            _txtSteps.Clear();
            _txtSteps.Focus();
        };
        var catalogActions = UiBuilders.CreateFlowPanel(DockStyle.Bottom);
        catalogActions.Controls.AddRange(new Control[] { btnAdd, btnReset });

        var steps = UiBuilders.CreateGroupBox(L.T(UiStrings.TB()), new Control[]
        {
            UiBuilders.CreateHostPanel(_txtSteps, 30),
            UiBuilders.CreateHostPanel(new Label
            {
                Text = L.T(UiStrings.Tb()),
                Dock = DockStyle.Fill,
                ForeColor = Color.Gray,
                Font = new Font(L.UiFont, 8.25f),
            }, 22),
        });

        var middle = UiBuilders.CreateGroupBox(L.T(UiStrings.TC()), new Control[]
        {
            UiBuilders.CreateLabeledRow(L.T(UiStrings.Tc()), _txtSample, null),
            UiBuilders.CreateLabeledRow(L.T(UiStrings.TD()), _lblResult, null),
        });
        middle.Dock = DockStyle.Bottom;

        var catalog = new GroupBox
        {
            Text = L.T(UiStrings.Td()),
            Dock = DockStyle.Fill,
            Padding = new Padding(8),
        };
        // Adding the grid before the action panel lets the panel take the bottom edge first,
        // because WinForms docks the last-added control first; the grid then fills the rest.
        catalog.Controls.Add(_catalog);
        catalog.Controls.Add(catalogActions);

        var btnOk = UiBuilders.CreatePrimaryButton(UiStrings.aE());
        var btnCancel = UiBuilders.CreateSecondaryButton(L.T(UiStrings.Bi()));
        btnOk.DialogResult = DialogResult.OK;
        btnCancel.DialogResult = DialogResult.Cancel;
        var footerButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 44,
            Padding = new Padding(0, 6, 0, 0),
        };
        footerButtons.Controls.AddRange(new Control[] { btnCancel, btnOk });
        // Enter and Esc close the dialog through these buttons' DialogResult; the caller reads
        // Expression after OK.
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        var editors = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 8) };
        // The footer, added last, docks first and claims the bottom edge, the sample group stacks
        // above it, and the catalog, added first, fills whatever space remains.
        editors.Controls.Add(catalog);
        editors.Controls.Add(middle);
        editors.Controls.Add(steps);
        editors.Controls.Add(footerButtons);

        Controls.Add(editors);
        // Added after the editors panel, so the header is docked before the fill area is computed.
        Controls.Add(UiBuilders.CreateSectionHeader(Text, null));

        _txtSteps.TextChanged += (_, _) => Compile();
        _txtSample.TextChanged += (_, _) => Compile();

        Shown += (_, _) =>
        {
            _txtSteps.Focus();
            // Puts the caret after the existing expression so typing extends it instead of
            // replacing it.
            _txtSteps.SelectionStart = _txtSteps.TextLength;
        };
        // Runs once up front so the result label reflects the initial expression before any edit.
        Compile();
    }

    /// <summary>
    /// Appends the transform under the catalog cursor to the pipeline and selects
    /// its arguments, if it has any.
    /// </summary>
    void InsertTransformAtCursor()
    {
        // CurrentRow is null with no selection, and a non-string cell yields null too; either case
        // inserts nothing.
        var name = _catalog.CurrentRow?.Cells[UiStrings.sY()].Value as string;
        if (name is null) return;
        // Trailing spaces are dropped so the check for a trailing '|' sees the last real
        // character, and the prefix joiner is chosen from three cases: empty text, text already
        // ending in '|', or any other text.
        var current = _txtSteps.Text.TrimEnd();
        var prefix = current.Length == 0
            ? UiStrings.af()
            : current.EndsWith('|') ? current + UiStrings.ag() : current + UiStrings.lG();
        _txtSteps.Text = prefix + name;
        _txtSteps.Focus();
        var paren = name.IndexOf('(');
        if (paren < 0)
        {
            _txtSteps.SelectionStart = _txtSteps.TextLength;
            return;
        }
        // Selects the argument text: for a 10-character name with '(' at index 4, selection starts
        // 5 characters into the name and spans 10 - 4 - 2 = 4 characters, stopping one character
        // before the end of the name.
        _txtSteps.SelectionStart = prefix.Length + paren + 1;
        _txtSteps.SelectionLength = name.Length - paren - 2;
    }

    /// <summary>Runs the sample value through the pipeline and shows the result or the errors.</summary>
    void Compile()
    {
        try
        {
            // A single map with identical source and target keys, so the sample goes through just
            // this pipeline and the result is read back under the same key.
            var mapper = new IntegrationMapper([new IntegrationFieldMap
            {
                Source = UiStrings.Kw(),
                Target = UiStrings.Kw(),
                Type = _type,
                Transforms = _txtSteps.Text,
            }]);
            var record = mapper.Map(new Dictionary<string, object?> { [UiStrings.Kw()] = _txtSample.Text }, 1L, UiStrings.TE());
            if (record.IsValid)
            {
                _lblResult.ForeColor = Color.FromArgb(0, 110, 60);
                var value = record.Values[UiStrings.Kw()];
                // String results are wrapped in a marker on both sides so empty or space-only
                // strings stay visible; a null value shows a fixed placeholder instead.
                _lblResult.Text = value != null
                    ? _type == IntegrationFieldType.String ? UiStrings.aV() + value + UiStrings.aV() : value.ToString()
                    : UiStrings.mV();
            }
            else
            {
                _lblResult.ForeColor = Color.Firebrick;
                // Each error keeps only the text after its first ':'; with no ':' IndexOf gives
                // -1, so Substring(0) keeps the whole message.
                _lblResult.Text = UiStrings.ls() + string.Join(UiStrings.Iz(),
                    record.Errors.Select(error => error.Substring(error.IndexOf(':') + 1).Trim()));
            }
        }
        catch (IntegrationConfigException ex)
        {
            _lblResult.ForeColor = Color.Firebrick;
            _lblResult.Text = UiStrings.ls() + ex.Message.Replace(UiStrings.Te(), UiStrings.af());
        }
    }
}
