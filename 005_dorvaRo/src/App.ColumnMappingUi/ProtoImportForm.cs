/*
 * Lets the user choose a .proto file, loads it through ProtoSchema.Load together with the
 * configured import folders, and fills a grid with one row per method in the order of
 * schema.Methods. Because the rows follow that order, a grid row index doubles as an index into
 * _schema.Methods, which is how Selected and SelectedFields resolve the user's choice.
 * ReadContract keeps _schema and the rows in step: it clears both first and sets _schema again
 * only when loading succeeds. The OK button is enabled only while the current row is a unary
 * method.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using App.Buttons;
using DorvaRo.Application.Services.Integration;
using Localization = DorvaRo.Localization;

namespace App.ColumnMappingUi
{
    /// <summary>
    /// Modal dialog that reads a .proto contract and lists its RPC methods
    /// with full name, streaming kind, request type and request fields, so
    /// that a unary method can be selected. The file is read on demand
    /// (Browse, Read button, Enter in the path box) or when the dialog is
    /// shown with an existing path.
    /// </summary>
    internal sealed class ProtoImportForm : Form
    {
        private readonly TextBox _txtFile = new() { Dock = DockStyle.Fill, PlaceholderText = "Path to a .proto file..." };
        private readonly Button _btnBrowse = UiBuilders.CreateSecondaryButton(Localization.L.T("Browse..."));
        private readonly Button _btnRead = UiBuilders.CreatePrimaryButton(Localization.L.T("Read contract"));
        private readonly Label _lblStatus = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = Color.Gray };
        private readonly Button _btnOk = UiBuilders.CreatePrimaryButton("Select method");
        private readonly DataGridView _grid = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.FixedSingle,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        /// <summary>
        /// Semicolon-separated folder list; ReadContract splits it, trims each entry and drops
        /// empty ones, so "a; ;b " becomes ["a", "b"].
        /// </summary>
        private readonly string _importFolders;

        /// <summary>
        /// Null until a read succeeds and reset at the start of every read, so after a failed read
        /// Selected returns null.
        /// </summary>
        private ProtoSchema? _schema;

        /// <summary>
        /// Trimmed so stray spaces around a pasted path affect neither File.Exists in the Shown
        /// handler nor the load.
        /// </summary>
        public string FilePath => _txtFile.Text.Trim();

        /// <summary>The method chosen by the user, or null when none is selected.</summary>
        public ProtoMethod? Selected => _schema is not null && _grid.CurrentRow is { Index: >= 0 } row && row.Index < _schema.Methods.Count
            ? _schema.Methods[row.Index]
            : null;

        /// <summary>Field names of the selected method's request message.</summary>
        public IReadOnlyList<string> SelectedFields =>
            Selected is { } m ? _schema!.FieldNames(m.InputType) : [];

        public ProtoImportForm(string initialFile, string importFolders)
        {
            _importFolders = importFolders;
            Text = Localization.L.T("Load service endpoints from .proto...");
            ClientSize = new Size(860, 480);
            MinimumSize = new Size(640, 360);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font(Localization.L.UiFont, 9.5f);
            FormIconHelper.ApplyFormIcon(this);

            _txtFile.Text = initialFile;

            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "FullName", HeaderText = Localization.L.T("Method"), FillWeight = 70 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Streaming", HeaderText = Localization.L.T("Streaming"), FillWeight = 22 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Input", HeaderText = Localization.L.T("Request type"), FillWeight = 45 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fields", HeaderText = Localization.L.T("Fields"), FillWeight = 70 });
            // Re-evaluates the OK button whenever the current row changes, since only unary
            // methods may be accepted.
            _grid.SelectionChanged += (_, _) => UpdateOkState();
            _grid.CellDoubleClick += (_, e) =>
            {
                // RowIndex is -1 for a header double-click; checking _btnOk.Enabled applies the
                // same unary-only rule as the button itself.
                if (e.RowIndex >= 0 && _btnOk.Enabled)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };

            var pathPanel = UiBuilders.CreateLabeledRow(Localization.L.T("Proto file"), _txtFile, _btnBrowse);

            var hintPanel = UiBuilders.CreateHostPanel(
                new Label
                {
                    Text = Localization.L.T("Select the RPC to lock onto below. Service endpoints are set after loading."),
                    Dock = DockStyle.Fill,
                    ForeColor = Color.Gray,
                    Font = new Font(Localization.L.UiFont, 8.25f)
                }, 22);

            var fileGroup = UiBuilders.CreateGroupBox(Localization.L.T("Proto file"), [pathPanel, hintPanel]);

            var actions = UiBuilders.CreateFlowPanel(DockStyle.Top);
            actions.Controls.Add(_btnRead);

            // Clicking the button closes the modal dialog with OK through this property; it stays
            // disabled until a read succeeds and a unary row is current.
            _btnOk.DialogResult = DialogResult.OK;
            _btnOk.Enabled = false;
            var cancel = UiBuilders.CreateSecondaryButton(Localization.L.T("Cancel"));
            cancel.DialogResult = DialogResult.Cancel;
            var okPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(0, 6, 0, 0) };
            okPanel.Controls.AddRange([cancel, _btnOk]);

            var statusPanel = new Panel { Dock = DockStyle.Bottom, Height = 24 };
            statusPanel.Controls.Add(_lblStatus);

            CancelButton = cancel;

            // The Fill grid is added before the edge-docked panels, so those panels claim their
            // edges first and the grid takes the space that remains.
            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 8) };
            content.Controls.Add(_grid);
            content.Controls.Add(actions);
            content.Controls.Add(fileGroup);
            content.Controls.Add(statusPanel);
            content.Controls.Add(okPanel);
            Controls.Add(content);
            Controls.Add(UiBuilders.CreateSectionHeader(Text, null));

            _btnBrowse.Click += (_, _) =>
            {
                using var dialog = new OpenFileDialog { Filter = "Protocol Buffer contracts (*.proto)|*.proto|All files (*.*)|*.*" };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _txtFile.Text = dialog.FileName;
                // A picked file is read at once, so no separate click on Read is needed.
                ReadContract();
            };
            _btnRead.Click += (_, _) => ReadContract();
            // SuppressKeyPress keeps the Enter key from also being handled as a keystroke by the
            // text box.
            _txtFile.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ReadContract(); } };
            // Runs once the form is visible, so a load error appears in the status label; a blank
            // or missing path is skipped so the dialog opens without an error.
            Shown += (_, _) => { if (System.IO.File.Exists(FilePath)) ReadContract(); };
        }

        private void ReadContract()
        {
            // Everything is cleared before loading, so a failure leaves no stale rows, schema or
            // enabled OK button.
            _btnOk.Enabled = false;
            _grid.Rows.Clear();
            _schema = null;

            try
            {
                // For a file whose schema lists two methods, the loop below adds two rows, with
                // each method's request field names joined by ", ".
                var schema = ProtoSchema.Load(FilePath, _importFolders.Split(';').Select(folder => folder.Trim()).Where(folder => folder.Length > 0).ToArray());
                foreach (var method in schema.Methods)
                    _grid.Rows.Add(method.FullName, method.IsUnary ? Localization.L.T("Unary") : Localization.L.T("Streaming"),
                        method.InputType, string.Join(", ", schema.FieldNames(method.InputType)));

                // Adding rows raises SelectionChanged while _schema is still null, so OK stays
                // off; the UpdateOkState call below re-checks it once the schema is set.
                _schema = schema;
                _lblStatus.ForeColor = Color.Gray;
                _lblStatus.Text = Localization.L.T("{0} service(s) loaded. Select a method, then Select method.", schema.Methods.Count);
                AcceptButton = _btnOk;
                UpdateOkState();
            }
            catch (IntegrationConfigException ex)
            {
                _lblStatus.ForeColor = Color.Firebrick;
                _lblStatus.Text = ex.Message;
            }
        }

        /// <summary>
        /// Streaming methods are listed but cannot be accepted; with no schema or no current row,
        /// Selected is null and OK is disabled.
        /// </summary>
        private void UpdateOkState() => _btnOk.Enabled = Selected is { IsUnary: true };
    }
}
