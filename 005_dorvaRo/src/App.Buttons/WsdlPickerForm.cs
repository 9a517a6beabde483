/*
 * Shows a modal dialog where the user enters or browses to a WSDL address, loads its SOAP
 * operations into a grid and confirms one. The address goes from the text box, or from a file
 * dialog, into WsdlReader.ReadAsync. The returned list is kept in _operations and added to the
 * grid in list order, and Selected maps the grid's current row index back into that list. OK stays
 * disabled until a read returns at least one operation.
 */
using DorvaRo.Application.Services.Integration;
using DorvaRo.Localization;
using System;
using System.Windows.Forms;

namespace App.Buttons
{
    /// <summary>
    /// Modal picker for a SOAP operation taken from a WSDL. The address is
    /// resolved by <see cref="DorvaRo.Application.Services.Integration.WsdlReader"/>.
    /// </summary>
    internal sealed class WsdlPickerForm : System.Windows.Forms.Form
    {
        private readonly TextBox _txtAddress;
        private readonly Button _btnBrowse;
        private readonly Button _btnRead;
        private readonly Label _lblStatus;
        private readonly Button _btnOk;
        private readonly DataGridView _grid;
        /// <summary>
        /// Holds the operations from the last read. It is reset to empty when a read fails, so
        /// Selected never returns an operation from an earlier address.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<WsdlOperation> _operations;

        /// <summary>The operation the user confirmed; null if cancelled.</summary>
        public WsdlOperation Selected
        {
            get
            {
                var row = _grid.CurrentRow;
                // Returns null when there is no current row or its index falls outside the list.
                // With three operations, row index 2 yields the third and index 3 yields null.
                if (row == null || row.Index < 0 || row.Index >= _operations.Count) return null;
                return _operations[row.Index];
            }
        }

        public WsdlPickerForm(string initialAddress)
        {
            _txtAddress = new TextBox { Dock = DockStyle.Fill, PlaceholderText = Resources.UiStrings.tp() };
            _btnBrowse = UiBuilders.CreateSecondaryButton(L.T(Resources.UiStrings.Lr()));
            _btnRead = UiBuilders.CreatePrimaryButton(L.T(Resources.UiStrings.tQ()));

            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                ForeColor = System.Drawing.Color.Gray
            };
            _btnOk = UiBuilders.CreatePrimaryButton(Resources.UiStrings.aE());

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = System.Drawing.SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // Starting with an empty list rather than null lets Selected read Count before any
            // read has run.
            _operations = System.Array.Empty<WsdlOperation>();
            this.Text = L.T(Resources.UiStrings.tq());
            ClientSize = new System.Drawing.Size(860, 480);
            MinimumSize = new System.Drawing.Size(640, 360);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new System.Drawing.Font(L.UiFont, 9.5f);
            global::App.ColumnMappingUi.FormIconHelper.ApplyFormIcon(this);
            _txtAddress.Text = initialAddress;

            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.UiStrings.kz(), HeaderText = L.T(Resources.UiStrings.tR()), FillWeight = 50 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.UiStrings.tr(), HeaderText = Resources.UiStrings.tS(), FillWeight = 14 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.UiStrings.ts(), HeaderText = Resources.UiStrings.tT(), FillWeight = 70 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.UiStrings.gg(), HeaderText = L.T(Resources.UiStrings.LW()), FillWeight = 70 });
            // Double-clicking a data row confirms the dialog the same way OK does. RowIndex -1 is
            // the column header, so clicks there are ignored.
            _grid.CellDoubleClick += (x, y) => { if (y.RowIndex >= 0) { DialogResult = System.Windows.Forms.DialogResult.OK; Close(); } };

            var source = UiBuilders.CreateGroupBox(L.T(Resources.UiStrings.tt()), new Control[]
            {
                UiBuilders.CreateLabeledRow(L.T(Resources.UiStrings.tt()), _txtAddress, _btnBrowse),
                UiBuilders.CreateHostPanel(new Label
                {
                    Text = L.T(Resources.UiStrings.tU()),
                    Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.Gray,
                    Font = new System.Drawing.Font(L.UiFont, 8.25f)
                }, 22)
            });

            var bar = UiBuilders.CreateFlowPanel(DockStyle.Top);
            bar.Controls.Add(_btnRead);
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 44,
                Padding = new Padding(0, 6, 0, 0)
            };
            var cancel = UiBuilders.CreateSecondaryButton(L.T(Resources.UiStrings.Bi()));
            _btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            // OK stays off until ReadAsync finds at least one operation.
            _btnOk.Enabled = false;
            cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            buttons.Controls.AddRange(new Control[] { cancel, _btnOk });

            var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 24 };
            statusBar.Controls.Add(_lblStatus);

            // Escape closes the dialog with Cancel. AcceptButton is only assigned after a
            // successful read, so before that Enter in the address box starts a read instead of
            // confirming.
            CancelButton = cancel;

            var inner = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 8) };
            inner.Controls.Add(_grid);   // Fill
            inner.Controls.Add(bar);     // Top (below source)
            inner.Controls.Add(source);  // Top
            inner.Controls.Add(statusBar); // Bottom (above buttons)
            inner.Controls.Add(buttons); // Bottom (outermost)
            Controls.Add(inner);
            Controls.Add(UiBuilders.CreateSectionHeader(this.Text, null));

            _btnBrowse.Click += BrowseClicked;
            _btnRead.Click += async (x, y) => await ReadAsync();
            _txtAddress.KeyDown += async (x, y) =>
            {
                // Enter in the address box starts the same read as the Read button.
                // SuppressKeyPress keeps the key from also reaching the text box as input.
                if (y.KeyCode == Keys.Enter) { y.SuppressKeyPress = true; await ReadAsync(); }
            };
        }

        /// <summary>
        /// Disables Read and OK and clears the grid before awaiting, so stale rows and the Read
        /// button are unavailable while the read is pending. The finally block turns Read back on
        /// whatever the outcome.
        /// </summary>
        private async System.Threading.Tasks.Task ReadAsync()
        {
            _btnRead.Enabled = false;
            _btnOk.Enabled = false;
            _grid.Rows.Clear();
            _lblStatus.ForeColor = System.Drawing.Color.Gray;
            _lblStatus.Text = L.T(Resources.UiStrings.aeY());
            try
            {
                _operations = await WsdlReader.ReadAsync(_txtAddress.Text);
                foreach (var o in _operations)
                    _grid.Rows.Add(o.Name, o.SoapVersion, o.SoapAction, string.Join(Resources.UiStrings.Lc(), o.RequestFields));
                _lblStatus.Text = L.T(Resources.UiStrings.aey(), _operations.Count);
                _btnOk.Enabled = _operations.Count > 0;
                // Assigned only here, so Enter confirms the dialog only once a read has succeeded.
                AcceptButton = _btnOk;
            }
            catch (Exception x) when (x is IntegrationConfigException or System.IO.IOException or System.UnauthorizedAccessException)
            {
                // Clearing the list keeps Selected consistent with the grid, which was already
                // emptied before the await.
                _operations = System.Array.Empty<WsdlOperation>();
                _lblStatus.ForeColor = System.Drawing.Color.Firebrick;
                _lblStatus.Text = x.Message;
            }
            finally
            {
                _btnRead.Enabled = true;
            }
        }

        private void BrowseClicked(object x, EventArgs y)
        {
            // The dialog is disposed when the method returns. Choosing a file only fills the
            // address box, and loading it still needs Read or Enter.
            using var picker = new OpenFileDialog
            {
                Filter = Resources.UiStrings.tu(),
            };
            if (picker.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                _txtAddress.Text = picker.FileName;
        }
    }
}
