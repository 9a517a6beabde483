using System.Runtime.InteropServices;
using App.ColumnMappingUi;
using DorvaRo.Localization;

namespace App.Buttons;

/// <summary>DorvaRo's scheduled jobs in the Windows Task Scheduler: state, last run and its result, next run; run
/// one now, enable or disable it, delete it. Where there is no Task Scheduler the window says so.</summary>
internal sealed class TaskForm : Form
{
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = SystemColors.Window,
        BorderStyle = BorderStyle.None,
    };
    private readonly Label _unavailable = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray, Visible = false };
    private List<TaskInfo> _tasks = [];

    public TaskForm()
    {
        Text = L.T("Tasks.Title");
        ClientSize = new Size(860, 460);
        MinimumSize = new Size(640, 360);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        foreach (var (key, weight) in new[] { ("Tasks.Col.Name", 30), ("Tasks.Col.State", 14), ("Tasks.Col.LastRun", 20), ("Tasks.Col.Result", 14), ("Tasks.Col.NextRun", 20) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T(key), FillWeight = weight });

        var toolbar = UiBuilders.CreateToolStrip(
            UiBuilders.CreateToolStripButton(L.T("Tasks.Refresh"), IconFactory.RefreshIcon(), L.T("Tasks.RefreshTip"), RefreshTasks),
            UiBuilders.CreateToolStripButton(L.T("Tasks.RunNow"), IconFactory.FlashIcon(), L.T("Tasks.RunNowTip"), () => Act(SliceHost.Run)),
            UiBuilders.CreateToolStripButton(L.T("Tasks.EnableDisable"), IconFactory.CheckIcon(), L.T("Tasks.EnableDisableTip"),
                () => Act(name => SliceHost.SetEnabled(name, !Selected()!.Enabled))),
            UiBuilders.CreateToolStripButton(L.T("Tasks.Delete"), IconFactory.CrossIcon(), L.T("Tasks.DeleteTip"), DeleteSelected));
        UiBuilders.AddSeparators(toolbar);

        var close = UiBuilders.CreateSecondaryButton(L.T("Common.Close"));
        close.DialogResult = DialogResult.Cancel;
        CancelButton = close;
        var bottom = UiBuilders.CreateFlowPanel(DockStyle.Bottom);
        bottom.FlowDirection = FlowDirection.RightToLeft;
        bottom.Controls.Add(close);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 4) };
        body.Controls.Add(_grid);
        body.Controls.Add(_unavailable);
        Controls.Add(body);
        Controls.Add(bottom);
        Controls.Add(UiBuilders.CreateSectionHeader(Text, toolbar));
        Load += (_, _) => RefreshTasks();
    }

    private TaskInfo? Selected()
        => _grid.SelectedRows.Count == 1 && _grid.SelectedRows[0].Index < _tasks.Count ? _tasks[_grid.SelectedRows[0].Index] : null;

    private void RefreshTasks()
    {
        var selected = Selected()?.Name;
        try
        {
            _tasks = SliceHost.GetInstances().OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            _unavailable.Visible = false;
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidOperationException)
        {
            _tasks = [];
            _unavailable.Text = L.T("Tasks.Unavailable", ex.Message);
            _unavailable.Visible = true;
        }
        _grid.Visible = !_unavailable.Visible;
        _grid.Rows.Clear();
        foreach (var t in _tasks)
        {
            var row = _grid.Rows.Add(t.Name,
                L.T(t.Running ? "Tasks.State.Running" : t.Enabled ? "Tasks.State.Ready" : "Tasks.State.Disabled"),
                t.LastRun?.ToString("g") ?? L.T("Tasks.NeverRun"),
                t.LastRun is null ? "" : t.LastResult == 0 ? L.T("Tasks.Result.Ok") : "0x" + t.LastResult.ToString("X8"),
                t.NextRun?.ToString("g") ?? "");
            if (TrayHost.IsFailedRun(t)) _grid.Rows[row].Cells[3].Style.ForeColor = Color.FromArgb(175, 35, 35);
            if (!t.Enabled) _grid.Rows[row].DefaultCellStyle.ForeColor = Color.DimGray;
            _grid.Rows[row].Selected = t.Name == selected;
        }
        if (selected is null) _grid.ClearSelection();
    }

    private void Act(Action<string> action)
    {
        if (Selected() is not { } task) return;
        try { action(task.Name); }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidOperationException)
        {
            UiBuilders.ShowError(this, L.T("Tasks.Failed", ex.Message));
        }
        RefreshTasks();
    }

    private void DeleteSelected()
    {
        if (Selected() is not { } task
            || MessageBox.Show(this, L.T("Tasks.ConfirmDelete", task.Name), Text, MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        Act(SliceHost.Delete);
    }
}
