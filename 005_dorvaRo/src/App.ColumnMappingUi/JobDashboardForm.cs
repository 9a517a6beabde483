/*
 * Shows a window that polls a job engine every two seconds and lists its queues, runs and
 * repeating jobs in three stacked grids. It also offers toolbar actions on the selected row of
 * each grid. Every action and every timer tick goes through RunBusyAsync, which runs the action,
 * fetches a fresh EngineSnapshot into _state and redraws all three grids from it. The selection
 * helpers map the selected grid row back into _state by row index, so rows must be rendered in the
 * same order as the snapshot lists. Closing the window cancels _closing, which ends any call still
 * in flight.
 */
using System.Drawing;
using App.Buttons;
using DorvaRo.Localization;
using JobEngineAdapters;

namespace App.ColumnMappingUi;
using Resources = global::Resources.Properties;

internal sealed class JobDashboardForm : Form
{
    /// <summary>
    /// Engine client. When it is null, the form shows only the _unavailable label.
    /// </summary>
    private readonly IEngineJobApi? _view;
    private readonly DataGridView _queues = Grid();
    private readonly DataGridView _runs = Grid();
    private readonly DataGridView _repeats = Grid();
    /// <summary>
    /// Shares the fill area with _sections, and ShowUnavailable keeps exactly one of the two
    /// visible.
    /// </summary>
    private readonly Label _unavailable = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray, Visible = false };
    private readonly TableLayoutPanel _sections = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 2_000 };
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Last snapshot received. It starts empty so the selection helpers and RenderGrids have lists
    /// to read before the first fetch completes.
    /// </summary>
    private EngineSnapshot _state = new([], [], []);
    /// <summary>
    /// Set while RunBusyAsync is working. A click or tick that arrives meanwhile is dropped, not
    /// queued.
    /// </summary>
    private bool _busy;

    public JobDashboardForm() : this(IEngineJobApi.Create()) { }

    public JobDashboardForm(IEngineJobApi view)
    {
        _view = view;
        Text = L.T(Resources.UiStrings.QueuesWindowTitle);
        ClientSize = new Size(1100, 640);
        MinimumSize = new Size(860, 480);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);

        FormIconHelper.ApplyFormIcon(this);
        // Each weight is a FillWeight, so columns share the grid width in proportion. For example,
        // 20 out of the queue grid's total of 96 gives the queue name column about 21%.
        Columns(_queues, [( Resources.UiStrings.ColQueue, 20 ), ( Resources.UiStrings.ColParallel, 9 ), ( Resources.UiStrings.ColPriorityShort, 9 ),
            ( Resources.UiStrings.ColCores, 10 ), ( Resources.UiStrings.ColMemoryMb, 12 ), ( Resources.UiStrings.ColStatus, 14 ), ( Resources.UiStrings.ColRunning, 11 ), ( Resources.UiStrings.ColQueued, 11 )]);
        Columns(_runs, [( Resources.UiStrings.ColJob, 24 ), ( Resources.UiStrings.ColStatus, 12 ), ( Resources.UiStrings.ColQueue, 15 ), ( Resources.UiStrings.ColPriorityShort, 9 ),
            ( Resources.UiStrings.ColOrigin, 10 ), ( Resources.UiStrings.ColStarted, 17 ), ( Resources.UiStrings.ColDuration, 13 )]);
        Columns(_repeats, [( Resources.UiStrings.ColJob, 22 ), ( Resources.UiStrings.ColEvery, 10 ), ( Resources.UiStrings.ColQueue, 14 ), ( Resources.UiStrings.ColStatus, 12 ),
            ( Resources.UiStrings.ColAttempt, 9 ), ( Resources.UiStrings.ColLastRun, 21 ), ( Resources.UiStrings.ColNextRun, 12 )]);

        var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        toolbar.Items.AddRange(
        [
            Toolbar(Resources.UiStrings.ActionRefresh, IconFactory.RefreshIcon(), () => Task.CompletedTask),
            new ToolStripSeparator(),
            Toolbar(Resources.UiStrings.ActionPause, IconFactory.LockIcon(false), PauseSelectedQueueAsync),
            new ToolStripSeparator(),
            Toolbar(Resources.UiStrings.ActionIncreasePriority, IconFactory.UpDownArrowIcon(true), () => PrioritizeSelectedAsync( 1)),
            Toolbar(Resources.UiStrings.ActionDecreasePriority, IconFactory.UpDownArrowIcon( false), () => PrioritizeSelectedAsync(-1)),
            Toolbar(Resources.UiStrings.ActionCancel, IconFactory.CrossIcon(), CancelSelectedAsync),
            new ToolStripSeparator(),
            Toolbar(Resources.UiStrings.ActionPauseRepeat, IconFactory.CheckIcon(), PauseSelectedRepeatAsync),
            Toolbar(Resources.UiStrings.ActionRemoveRepeat, IconFactory.PinIcon(), RemoveSelectedRepeatAsync)
        ]);
        // The tag holds the name of the help string resource, not its translated text.
        toolbar.Items[0].Tag = nameof(Resources.UiStrings.ActionRefreshHelp);
        UiBuilders.AddSeparators(toolbar);

        _sections.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
        _sections.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        _sections.RowStyles.Add(new RowStyle(SizeType.Percent, 28));
        _sections.Controls.Add(Section(Resources.UiStrings.TabQueues, _queues), 0, 0);
        _sections.Controls.Add(Section(Resources.UiStrings.TabRuns, _runs), 0, 1);
        _sections.Controls.Add(Section(Resources.UiStrings.RepeatsSection, _repeats), 0, 2);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 10) };
        content.Controls.Add(_sections);
        content.Controls.Add(_unavailable);
        // Docking is processed from the last-added control first. This bottom label therefore
        // claims its strip before the two fill controls share what is left.
        content.Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 34, ForeColor = Color.DimGray, Text = L.T(Resources.UiStrings.QueueAdminLocalScope), Padding = new Padding(0, 6, 0, 0) });
        Controls.Add(content);
        Controls.Add(toolbar);
        // Added after content and toolbar, so it docks first and sits at the very top, with the
        // toolbar below it and content filling the rest.
        Controls.Add(UiBuilders.CreateSectionHeader(Text, null));
        _unavailable.Text = L.T(Resources.UiStrings.QueueAdminUnavailable);
        // Polling passes polling: true, so a failed tick only switches to the unavailable view and
        // shows no error dialog every two seconds.
        _timer.Tick += async (_, _) => await RunBusyAsync(() => Task.CompletedTask, polling: true);
        Load += async (_, _) => { await RunBusyAsync(() => Task.CompletedTask); _timer.Start(); };
        // Cancelling _closing makes any in-flight engine call throw OperationCanceledException,
        // which RunBusyAsync swallows silently.
        FormClosed += (_, _) => { _timer.Dispose(); _closing.Cancel(); ( _view as IDisposable )?.Dispose(); };
    }

    private static DataGridView Grid() => new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = SystemColors.Window,
        BorderStyle = BorderStyle.None
    };

    private static void Columns(DataGridView grid, params ( string Text, int Weight )[] columns)
    {
        foreach (var (text, weight) in columns) grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T(text), FillWeight = weight });
    }

    /// <summary>
    /// The title label is added after the grid, so it docks to the top first and the grid fills the
    /// space below it.
    /// </summary>
    private static Panel Section(string title, DataGridView grid) => new()
    {
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 0, 0, 6),
        Controls = { grid, new Label { Dock = DockStyle.Top, Height = 24, Text = L.T(title), Font = new Font(L.UiFont, 9.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft } }
    };

    private async Task RunBusyAsync(Func<Task> action, bool polling = false)
    {
        if (_busy || IsDisposed) return;
        _busy = true;
        try
        {
            if (_view is null)
            {
                ShowUnavailable(true);
                return;
            }
            // The action runs before the snapshot fetch, so the grids show the state after the
            // change.
            await action();
            _state = await _view.GetSnapshotAsync(_closing.Token);
            ShowUnavailable(false);
            RenderGrids();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or ArgumentException or IOException)
        {
            ShowUnavailable(true);
            if (!polling) UiBuilders.ShowError(this, L.T(Resources.UiStrings.QueueAdminActionFailed, ex.Message));
        }
        finally { _busy = false; }
    }

    private void ShowUnavailable(bool value)
    {
        _unavailable.Visible = value;
        _sections.Visible = !value;
    }

    private void RenderGrids()
    {
        // The row tag for queues is the queue name, so Render can restore the selection after a
        // redraw. A CPU or memory value of zero or less is shown as the Unlimited text.
        Render(_queues, _state.Queues.Select(q => ( q.Name, (object[])[q.Name, q.Parallel, q.Priority,
            q.CpuCores > 0 ? q.CpuCores.ToString("0.###") : Resources.UiStrings.Unlimited, q.MemoryMb > 0 ? $"{q.MemoryMb} MB" : Resources.UiStrings.Unlimited, L.T(q.Paused ? Resources.UiStrings.Paused : Resources.UiStrings.Active), q.Running, q.Queued] )),
            (i, row) => { if (_state.Queues[i].Paused) row.DefaultCellStyle.ForeColor = Color.DimGray; });
        var now = DateTime.UtcNow;
        // Status text is built by appending the status, with its first letter upper-cased, to
        // StatusPrefix, then translating the result. Duration runs to EndedUtc, or to now while
        // the run is still going.
        Render(_runs, _state.Runs.Select(r => ( r.Id.ToString(), (object[])[r.Job, L.T(Resources.UiStrings.StatusPrefix + char.ToUpperInvariant(r.Status[0]) + r.Status[1..]), r.Queue, r.Priority, r.Origin,
            r.StartedUtc?.ToLocalTime().ToString("g") ?? Resources.UiStrings.Unlimited, r.StartedUtc is { } started ? FormatAge(( r.EndedUtc ?? now ) - started) : Resources.UiStrings.Unlimited] )),
            (i, row) => { if (_state.Runs[i].Status == Resources.UiStrings.StatusFailed) row.Cells[1].Style.ForeColor = Color.FromArgb(175, 35, 35); });
        // The attempt column shows failures against the limit, for example "2/5".
        Render(_repeats, _state.Repeats.Select(r => ( r.Job, (object[])[r.Job, FormatAge(TimeSpan.FromSeconds(r.EverySeconds)), r.Queue, L.T(r.Paused ? Resources.UiStrings.Paused : Resources.UiStrings.Active), $"{r.Failures}/{r.MaxFailures}", r.Last ?? Resources.UiStrings.Unlimited, r.NextUtc?.ToLocalTime().ToString("g") ?? Resources.UiStrings.Unlimited] )),
            (i, row) => { if (_state.Repeats[i].Paused) row.Cells[3].Style.ForeColor = Color.FromArgb(175, 35, 35); });
    }

    private static void Render(DataGridView grid, IEnumerable<( string Id, object[] Cells )> rows, Action<int, DataGridViewRow> style)
    {
        // The selected row is remembered by its tag id rather than its index, because rows may
        // move between snapshots.
        var selected = grid.SelectedRows.Count == 1 ? grid.SelectedRows[0].Tag as string : null;
        var first = grid.FirstDisplayedScrollingRowIndex;
        // Rows are rebuilt from scratch on every tick, so per-row styling must be reapplied
        // through the style callback.
        grid.Rows.Clear();
        var index = 0;
        foreach (var item in rows)
        {
            var row = grid.Rows.Add(item.Cells); grid.Rows[row].Tag = item.Id;
            style(index++, grid.Rows[row]);
            if (item.Id == selected) grid.Rows[row].Selected = true;
        }
        // This stops the grid from auto-selecting the first new row when nothing was selected
        // before.
        if (selected is null && grid.Rows.Count > 0) grid.ClearSelection();
        // The scroll position is restored only while that index still exists in the new row count.
        if (first >= 0 && first < grid.Rows.Count) grid.FirstDisplayedScrollingRowIndex = first;
    }

    /// <summary>
    /// Picks the two largest units. For example, 3725 s gives "1h 2m", 90 s gives "1m 30s", and 42
    /// s gives "42s". A negative span is shown as "0s".
    /// </summary>
    private static string FormatAge(TimeSpan value)
        => value.TotalHours >= 1 ? $"{(int)value.TotalHours}{Resources.UiStrings.HoursSuffix} {value.Minutes}{Resources.UiStrings.MinutesSuffix}"
            : value.TotalMinutes >= 1 ? $"{(int)value.TotalMinutes}{Resources.UiStrings.MinutesSuffix} {value.Seconds}{Resources.UiStrings.SecondsSuffix}"
            : $"{Math.Max(0, value.TotalSeconds):0}{Resources.UiStrings.SecondsSuffix}";

    /// <summary>
    /// Reads the selected row's index straight into the snapshot list. The bounds check covers a
    /// grid that briefly holds more rows than values.
    /// </summary>
    private T Selected<T>(DataGridView grid, IReadOnlyList<T> values) where T : class
        => grid.SelectedRows.Count == 1 && grid.SelectedRows[0].Index < values.Count ? values[grid.SelectedRows[0].Index] : null!;

    private EngineQueueRow? SelectedQueue() => Selected(_queues, _state.Queues);
    private EngineRun? SelectedRun() => Selected(_runs, _state.Runs);
    private EngineRepeatRow? SelectedRepeat() => Selected(_repeats, _state.Repeats);

    private Task PauseSelectedQueueAsync() { var queue = SelectedQueue(); return queue is null || _view is null ? Task.CompletedTask : _view.SetQueuePausedAsync(queue.Name, !queue.Paused, _closing.Token); }
    /// <summary>
    /// Only pending runs can be reprioritised. The new value is kept between 1 and 9, so priority 9
    /// plus 1 stays 9.
    /// </summary>
    private Task PrioritizeSelectedAsync(int delta) { var run = SelectedRun(); return run is null || run.Status != Resources.UiStrings.StatusPending || _view is null ? Task.CompletedTask : _view.SetPriorityAsync(run.Id, Math.Clamp(run.Priority + delta, 1, 9), _closing.Token); }
    /// <summary>
    /// Only pending or executing runs can be cancelled. The confirmation defaults to No, so
    /// pressing Enter does not cancel.
    /// </summary>
    private Task CancelSelectedAsync() { var run = SelectedRun(); if (run is null || run.Status is not (Resources.UiStrings.StatusPending or Resources.UiStrings.StatusExecuting) || _view is null || MessageBox.Show(this, L.T(Resources.UiStrings.ConfirmCancelRun, run.Job), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return Task.CompletedTask; return _view.CancelAsync(run.Id, _closing.Token); }
    /// <summary>
    /// Declining the confirmation skips the engine call, but RunBusyAsync still refreshes the
    /// snapshot.
    /// </summary>
    private Task RemoveSelectedRepeatAsync() { var repeat = SelectedRepeat(); if (repeat is null || MessageBox.Show(this, L.T(Resources.UiStrings.ConfirmForgetRepeat, repeat.Job), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return Task.CompletedTask; return _view?.StopRepeatAsync(repeat.Job, _closing.Token) ?? Task.CompletedTask; }

    private ToolStripButton Toolbar(string text, Image icon, Func<Task> call)
    {
        // Each button goes through RunBusyAsync, so it shares the busy guard and error handling
        // with the poll timer.
        var button = new ToolStripButton(L.T(text), icon, async (_, _) => await RunBusyAsync(call)) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        return button;
    }

    /// <summary>
    /// Sends the selected repeat's job name to ResumeRepeatAsync. Nothing happens when no repeat
    /// row is selected or no engine client exists.
    /// </summary>
    private Task PauseSelectedRepeatAsync() { var repeat = SelectedRepeat(); return repeat is null || _view is null ? Task.CompletedTask : _view.ResumeRepeatAsync(repeat.Job, _closing.Token); }
}
