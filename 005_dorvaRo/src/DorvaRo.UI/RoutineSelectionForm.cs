using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using App.Buttons;
using App.ColumnMappingUi;

namespace DorvaRo.UI;

/// <summary>
/// Lists the stored procedures and functions of a connection, with a filter, and returns the one the
/// user picks in <see cref="Selected"/>.
/// </summary>
public sealed class RoutineSelectionForm : Form
{
    private readonly IDatabaseProvider _provider;
    private readonly ConnectionProfile _profile;
    private readonly TextBox _txtFilter = new() { Dock = DockStyle.Top };
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false
    };
    private readonly Label _lblStatus = new() { Dock = DockStyle.Fill, ForeColor = Color.Gray, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly Button _btnOk;
    private List<RoutineInfo> _routines = [];

    /// <summary>The routine chosen with OK, or null.</summary>
    public RoutineInfo? Selected { get; private set; }

    public RoutineSelectionForm(IDatabaseProvider provider, ConnectionProfile profile)
    {
        _provider = provider;
        _profile = profile;

        Text = L.T("Routines.Title", profile.Name);
        ClientSize = new Size(640, 480);
        MinimumSize = new Size(460, 320);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        _txtFilter.PlaceholderText = L.T("Routines.Filter");
        _txtFilter.TextChanged += (_, _) => Render();
        _list.Columns.Add(L.T("Routines.Name"), 220);
        _list.Columns.Add(L.T("Routines.Kind"), 90);
        _list.Columns.Add(L.T("Routines.Parameters"), 300);
        _list.SelectedIndexChanged += (_, _) => _btnOk.Enabled = _list.SelectedItems.Count == 1;
        _list.DoubleClick += (_, _) => Confirm();

        _btnOk = UiBuilders.CreatePrimaryButton(L.T("Common.OK"));
        _btnOk.Enabled = false;
        _btnOk.Click += (_, _) => Confirm();
        var cancel = UiBuilders.CreateSecondaryButton(L.T("Common.Cancel"));
        cancel.DialogResult = DialogResult.Cancel;

        var bottom = UiBuilders.CreateDialogBar(null, _lblStatus, _btnOk, cancel);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        body.Controls.Add(_list);
        body.Controls.Add(_txtFilter);
        Controls.Add(body);
        Controls.Add(bottom);
        AcceptButton = _btnOk;
        CancelButton = cancel;
        Shown += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _lblStatus.Text = L.T("Routines.Loading");
        UseWaitCursor = true;
        try
        {
            _routines = await _provider.GetRoutinesAsync(_profile);
            if (IsDisposed) return;
            Render();
            _lblStatus.Text = _routines.Count == 0 ? L.T("Routines.None") : L.T("Routines.Count", _routines.Count);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            _lblStatus.ForeColor = Color.Firebrick;
            _lblStatus.Text = L.T("Routines.LoadFailed", ex.Message);
        }
        finally
        {
            if (!IsDisposed) UseWaitCursor = false;
        }
    }

    private void Render()
    {
        var filter = _txtFilter.Text.Trim();
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var routine in _routines
                     .Where(r => filter.Length == 0 || r.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                     .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
        {
            var item = new ListViewItem(routine.Name) { Tag = routine };
            item.SubItems.Add(routine.Kind == RoutineKind.Function ? L.T("Routines.Function") : L.T("Routines.Procedure"));
            item.SubItems.Add(string.Join(", ", routine.Parameters.Select(p =>
                (p.Name + " " + p.DataType).Trim() + (p.IsOutput ? " OUT" : string.Empty))));
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        _btnOk.Enabled = _list.SelectedItems.Count == 1;
    }

    private void Confirm()
    {
        if (_list.SelectedItems.Count != 1 || _list.SelectedItems[0].Tag is not RoutineInfo routine) return;
        Selected = routine;
        DialogResult = DialogResult.OK;
        Close();
    }
}
