/*
 * Shows a live status panel for long-running operations reported by any number of attached
 * IRunStatusSource objects. Each source's RunStatusChanged events open, update and close RunEntry
 * records in _runs, and the panel only ever displays the Current entry. A 250 ms timer re-renders
 * while that entry is still open, so elapsed time and ETA keep moving between events. It also
 * closes a run whose source stopped being busy without reporting Finished. Grid rows are
 * registered in _rowOf during construction, so Render can hide a value together with its caption
 * whenever the value text is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using UiStrings = Resources.UiStrings;

namespace App.Buttons;

internal sealed class RunStatusPanel : Panel
{
    /// <summary>
    /// One observed run; Ended stays null while the run is considered open, and Last holds the most
    /// recent status (an empty RunStatus until the first event arrives).
    /// </summary>
    private sealed class RunEntry
    {
        public required IRunStatusSource Source;
        public DateTime Started;
        public DateTime? Ended;
        public RunStatus Last = new();
    }

    private readonly List<RunEntry> _runs = [];
    private readonly TableLayoutPanel _grid;
    private readonly Label _title;
    private readonly Label _detail;
    private readonly Label _started;
    private readonly Label _elapsed;
    private readonly Label _eta;
    private readonly Label _total;
    private readonly Label _processed;
    private readonly Label _inserted;
    private readonly Label _updated;
    private readonly Label _errors;
    private readonly Label _rate;
    private readonly TableLayoutPanel _extra;
    private readonly ProgressBar _progress;
    private readonly Button _btnCancel;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Maps every control placed in _grid to its row index; SetRowVisible relies on each control it
    /// is given being registered here.
    /// </summary>
    private readonly Dictionary<Control, int> _rowOf = [];
    /// <summary>
    /// Set when status changed since the last Render; the timer uses it to render closed runs once
    /// instead of on every tick.
    /// </summary>
    private bool _dirty;

    /// <summary>
    /// Emitowane na końcu przebudowy widoku.
    /// </summary>
    public event Action? Rendered;

    public RunStatusPanel()
    {
        _title = CreateValueLabel(true);
        _detail = CreateValueLabel();
        _started = CreateValueLabel();
        _elapsed = CreateValueLabel();
        _eta = CreateValueLabel();
        _total = CreateValueLabel();
        _processed = CreateValueLabel();
        _inserted = CreateValueLabel();
        _updated = CreateValueLabel();
        _errors = CreateValueLabel();
        _rate = CreateValueLabel();
        _extra = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill, Margin = new Padding(0) };
        _progress = new ProgressBar { Dock = DockStyle.Fill, Height = 16, Maximum = 1000, Margin = new Padding(0, 4, 0, 4) };
        _btnCancel = UiBuilders.CreateSecondaryButton(L.T(UiStrings.BS()));
        _timer = new System.Windows.Forms.Timer { Interval = 250 };

        Dock = DockStyle.Bottom;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = SystemColors.Control;

        var header = new Label { Text = L.T(UiStrings.Xc()), Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), Font = new Font(L.UiFont, 9f, FontStyle.Bold), ForeColor = Color.White, BackColor = UiBuilders.BrandNavy };
        _grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(6, 4, 6, 6) };
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        foreach (var label in new Label[] { _title, _detail })
        {
            label.AutoSize = false;
            label.Dock = DockStyle.Fill;
            label.Height = 20;
        }
        AddSpanningRow(_title);
        AddSpanningRow(_detail);
        AddRow(UiStrings.XD(), _started);
        AddRow(UiStrings.Xd(), _elapsed);
        AddRow(UiStrings.XE(), _eta);
        AddRow(UiStrings.Xe(), _total);
        AddRow(UiStrings.XF(), _processed);
        AddRow(UiStrings.Xf(), _inserted);
        AddRow(UiStrings.XG(), _updated);
        AddRow(UiStrings.Xg(), _errors);
        AddRow(UiStrings.XH(), _rate);
        AddSpanningRow(_extra);
        AddSpanningRow(_progress);

        _btnCancel.Anchor = AnchorStyles.Left;
        _btnCancel.Enabled = false;
        _btnCancel.Click += delegate { CancelRun(); };
        AddSpanningRow(_btnCancel);

        // The header is added after the grid so that it is docked first and ends up above it.
        Controls.Add(_grid);
        Controls.Add(header);

        _timer.Tick += delegate
        {
            var run = Current;
            // A source can stop being busy without ever sending a Finished status, so the tick
            // closes the run here; the title then shows the outcome from the last status received.
            if (run is { Ended: null } && !run.Source.IsBusy)
            {
                run.Ended = DateTime.Now;
                _dirty = true;
            }
            // Open runs are rendered on every tick so the elapsed time and ETA keep advancing even
            // when no events arrive.
            if (_dirty || Current is { Ended: null })
                Render();
        };
        _timer.Start();
        Render();
    }

    /// <summary>
    /// Prefers the most recent still-open run; only when every run has ended does it fall back to
    /// the last one, so a finished result stays visible.
    /// </summary>
    private RunEntry? Current => _runs.LastOrDefault(run => run.Ended is null) ?? _runs.LastOrDefault();

    /// <summary>
    /// Czy na panelu widać operację, która jeszcze trwa.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            var run = Current;
            return run is { Ended: null };
        }
    }

    /// <summary>
    /// Postęp bieżącego przebiegu w tysięcznych albo null, gdy nie da się go obliczyć.
    /// </summary>
    public int? Permille
    {
        get
        {
            var run = Current;
            if (run is not null)
            {
                var status = run.Last;
                // Total must be positive to avoid dividing by zero; for example, Processed 250 of
                // Total 1000 gives 250, and Processed 1500 of 1000 is clamped to 1000.
                if (status is not null && status.Total is > 0 and long total && status.Processed is { } processed)
                    return (int)Math.Clamp(processed * 1000L / total, 0L, 1000L);
            }
            return null;
        }
    }

    public void Attach(IRunStatusSource source)
    {
        // The source is captured so the handler can tell which attached source raised the status.
        var captured = source;
        source.RunStatusChanged += status => OnRunStatusChanged(captured, status);
    }

    public void CancelRun()
    {
        var run = Current;
        if (run is { Ended: null })
        {
            run.Source.CancelRunning();
            // Render re-enables the button only while its text equals the caption set in the
            // constructor, so after this text change the button stays disabled until the run ends
            // or a new run resets the caption.
            _btnCancel.Enabled = false;
            _btnCancel.Text = L.T(UiStrings.@if());
        }
    }

    private void OnRunStatusChanged(IRunStatusSource source, RunStatus status)
    {
        // Only an open entry belonging to this exact source is updated; a status from another
        // source never overwrites the displayed run.
        var run = _runs.LastOrDefault(entry => entry.Source == source && entry.Ended is null);
        if (run is null)
        {
            // Stray updates from a source that is neither busy nor finishing are ignored, so no
            // empty run entry is created.
            if (!status.Finished && !source.IsBusy)
                return;
            // Ended runs are dropped before the new entry is added, which keeps the list down to
            // open runs plus the new one.
            _runs.RemoveAll(entry => entry.Ended is not null);
            run = new RunEntry { Source = source, Started = DateTime.Now };
            _runs.Add(run);
            _btnCancel.Text = L.T(UiStrings.BS());
        }
        run.Last = status;
        if (status.Finished)
            run.Ended = DateTime.Now;
        _dirty = true;
        // zakończenie odświeża widok natychmiast
        if (status.Finished)
            Render();
    }

    private void Render()
    {
        _dirty = false;
        var run = Current;
        SuspendLayout();
        if (run is null)
        {
            _title.Text = L.T(UiStrings.Xh());
            foreach (var control in _rowOf.Keys.ToList())
                SetRowVisible(control, control == _title);
            _btnCancel.Enabled = false;
        }
        else
        {
            var status = run.Last;
            // For an open run the end point is "now", so elapsed grows on each timer tick.
            var end = run.Ended ?? DateTime.Now;
            var elapsed = end - run.Started;
            // Still open takes precedence; among ended runs, Cancelled is checked before Failed,
            // and anything else counts as successful.
            var state = run.Ended is null ? L.T(UiStrings.Xj()) : status.Cancelled ? L.T(UiStrings.XJ()) : status.Failed ? L.T(UiStrings.Xi()) : L.T(UiStrings.XI());
            _title.Text = run.Source.RunTitle + UiStrings.dT() + state;
            _detail.Text = status.Detail ?? UiStrings.af();
            _started.Text = run.Started.ToString(UiStrings.ij());
            _elapsed.Text = FormatDuration(elapsed);
            // An ended run shows its actual end time in the ETA row, while an open run shows an
            // estimate, or the UiStrings.af() fallback when no estimate is possible.
            _eta.Text = run.Ended is { } ? run.Ended.Value.ToString(UiStrings.ij()) : EstimateFinish(status, elapsed, end) ?? UiStrings.af();
            _total.Text = FormatCount(status.Total);
            _processed.Text = FormatCount(status.Processed);
            _inserted.Text = FormatCount(status.Inserted);
            _updated.Text = FormatCount(status.Updated);
            _errors.Text = FormatCount(status.Errors);
            _errors.ForeColor = status.Errors > 0 ? Color.Firebrick : SystemColors.ControlText;
            _rate.Text = status.RowsPerSecond is > 0 ? status.RowsPerSecond.Value.ToString(UiStrings.DB()) : UiStrings.af();
            RenderExtra(status.Extra);
            SetRowVisible(_title, true);
            // Rows whose value text is empty are hidden together with their captions.
            SetRowVisible(_detail, _detail.Text.Length > 0);
            SetRowVisible(_started, true);
            SetRowVisible(_elapsed, true);
            SetRowVisible(_eta, _eta.Text.Length > 0);
            foreach (var label in new Label[] { _total, _processed, _inserted, _updated, _errors, _rate })
                SetRowVisible(label, label.Text.Length > 0);
            SetRowVisible(_extra, _extra.Controls.Count > 0);
            SetRowVisible(_progress, true);
            SetRowVisible(_btnCancel, true);
            // A known fraction gives a determinate bar, an unknown fraction on an open run gives a
            // marquee, and an unknown fraction on an ended run shows empty for cancelled or failed
            // runs and full otherwise.
            if (Permille is { } permille)
            {
                _progress.Style = ProgressBarStyle.Blocks;
                _progress.Value = permille;
            }
            else if (run.Ended is null)
            {
                _progress.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                _progress.Style = ProgressBarStyle.Blocks;
                _progress.Value = status.Cancelled || status.Failed ? 0 : 1000;
            }
            if (run.Ended is { })
            {
                _btnCancel.Enabled = false;
                _btnCancel.Text = L.T(UiStrings.BS());
            }
            else if (_btnCancel.Text == L.T(UiStrings.BS()))
                _btnCancel.Enabled = true;
        }
        ResumeLayout(true);
        Rendered?.Invoke();
    }

    /// <summary>
    /// Linear extrapolation: remaining = elapsed × (Total − Processed) / Processed. For example, 60
    /// s elapsed with 200 of 1000 processed gives 60 × 800 / 200 = 240 s, so the finish time is now
    /// plus four minutes. It returns null unless 0 &lt; Processed &lt; Total.
    /// </summary>
    internal static string? EstimateFinish(RunStatus status, TimeSpan elapsed, DateTime now)
    {
        if (!(status.Total is > 0
            && status.Processed is > 0 && status.Processed < status.Total))
            return null;
        var remainingTicks = elapsed.Ticks * ((double)(status.Total!.Value - status.Processed!.Value) / status.Processed!.Value);
        var remaining = TimeSpan.FromTicks((long)remainingTicks);
        return $"{(now + remaining).ToString(UiStrings.ij())}{UiStrings.tj()}{FormatDuration(remaining)}{UiStrings.EP()}";
    }

    /// <summary>
    /// Durations of one hour or more write the whole hours explicitly, then append the format used
    /// for shorter spans; 1 h 30 min has TotalHours 1.5, so the prefix is "1".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
        => duration.TotalHours >= 1 ? $"{(int)duration.TotalHours}{UiStrings.tV()}{duration.ToString(UiStrings.XK())}" : duration.ToString(UiStrings.XK());

    private static string FormatCount(long? count)
        => count is { } value ? value.ToString(UiStrings.DB()) : UiStrings.af();

    /// <summary>
    /// The label pairs are rebuilt only when the number of entries changes (two controls per
    /// entry); otherwise the existing labels are reused and only their texts are updated. A null
    /// list counts as zero entries and clears the table.
    /// </summary>
    private void RenderExtra(IReadOnlyList<KeyValuePair<string, long>>? extra)
    {
        int count = extra?.Count ?? 0;
        if (_extra.Controls.Count != count * 2)
        {
            _extra.Controls.Clear();
            for (int row = 0; row < count; row++)
            {
                _extra.Controls.Add(CreateCaption(UiStrings.af()), 0, row);
                _extra.Controls.Add(CreateValueLabel(), 1, row);
            }
        }
        for (int row = 0; row < count; row++)
        {
            _extra.GetControlFromPosition(0, row).Text = extra![row].Key;
            _extra.GetControlFromPosition(1, row).Text = extra[row].Value.ToString(UiStrings.DB());
        }
    }

    private void AddRow(string caption, Label value)
    {
        // The post-increment hands back the old RowCount as the index of the new row while growing
        // the grid.
        int row = _grid.RowCount++;
        var label = CreateCaption(L.T(caption));
        _grid.Controls.Add(label, 0, row);
        _grid.Controls.Add(value, 1, row);
        _rowOf[value] = row;
    }

    private void AddSpanningRow(Control control)
    {
        int row = _grid.RowCount++;
        _grid.Controls.Add(control, 0, row);
        _grid.SetColumnSpan(control, 2);
        _rowOf[control] = row;
    }

    private void SetRowVisible(Control control, bool visible)
    {
        control.Visible = visible;
        // For spanning rows, column 0 holds the control itself, so the inequality check keeps it
        // from being toggled twice as its own caption.
        var caption = _grid.GetControlFromPosition(0, _rowOf[control]);
        if (caption is { } && caption != control)
            caption.Visible = visible;
    }

    private static Label CreateCaption(string text)
        => new() { Text = text, AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 2, 8, 2) };

    private static Label CreateValueLabel(bool bold = false)
        => new() { AutoSize = true, Margin = new Padding(0, 2, 0, 2), AutoEllipsis = true, Font = bold ? new Font(L.UiFont, 9f, FontStyle.Bold) : null };

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is not part of Controls, so base disposal would not stop it; it is
            // disposed here so it stops ticking.
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
