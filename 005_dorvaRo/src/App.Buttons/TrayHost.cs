using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using App.ColumnMappingUi;
using DorvaRo.Application.Cli;
using DorvaRo.Localization;
using LicenseCapability = DorvaRo.Domain.Entities.Capability;

namespace App.Buttons;

/// <summary>Tray background scheduler host and the taskbar icon itself.
///
/// The single <see cref="JobEngine"/> of the session lives here, so a recurring schedule keeps
/// firing after the window is closed or hidden. A named mutex keeps a second tray from starting,
/// and a named event lets another copy ask this one to show its window.</summary>
internal sealed partial class TrayHost : IDisposable {
    private const int NeverRun = 267011, Running = 267009;
    private const string MutexName = "Local\\dorvaRo.Tray";
    private const string ShowEventName = "Local\\dorvaRo.Show";

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private TrayHost(IDisposable owner, MenuStrip topMenu, Action open, Action exit, bool quiet) {
        _owner = owner;
        _topMenu = topMenu;
        _open = open;
        _exit = exit;
        var ui = System.Threading.SynchronizationContext.Current;
        _showWait = System.Threading.ThreadPool.RegisterWaitForSingleObject(_showEvent,
            (_, _) => ui?.Post(_ => _open(), null), null, Timeout.Infinite, false);
        var menu = new ContextMenuStrip();
        menu.Opening += (_, _) => BuildMenu(menu);
        BuildMenu(menu);
        _icon = new NotifyIcon {
            Icon = FormIconHelper.Value ?? SystemIcons.Application,
            Text = L.Main.Info.Product,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => _open();
        _icon.BalloonTipClicked += (_, _) => _open();
        EnsureEngine();
        _timer.Tick += (_, _) => { EnsureEngine(); Refresh(); Check(false); };
        _timer.Start();
        Refresh();
        Check(quiet);
    }

    /// <summary>The engine this process runs, or null when another process owns it.</summary>
    internal JobEngine Engine => _engine;

    /// <summary>The tray this process holds, or null where there is none.</summary>
    public static TrayHost? Current { get; private set; }

    /// <summary>True when a tray holds the name.</summary>
    public static bool IsAlreadyRunning() {
        using var claim = EngineTask.TryClaim(MutexName);
        return claim is null;
    }

    /// <summary>Claims the engine for this process, or null when another process holds it.</summary>
    public static IDisposable? TryClaimEngine() =>
        EngineTask.TryOwnEngine(null);

    /// <summary>Ask a running tray to show its window. False when none is running.</summary>
    public static bool SignalShowExisting() {
        if (!System.Threading.EventWaitHandle.TryOpenExisting(ShowEventName, out var e)) {
            return false;
        }
        using (e) {
            // Let the holder bring its window to the front.
            _ = AllowSetForegroundWindow(-1);
            return e.Set();
        }
    }

    /// <summary>A new tray when this process takes the name first; null when another copy holds it.</summary>
    public static TrayHost? TryCreate(MenuStrip topMenu, Action open, Action exit, bool quiet = false) {
        var owner = EngineTask.TryClaim(MutexName);
        if (owner is not null) {
            return Current = new TrayHost(owner, topMenu, open, exit, quiet);
        }
        return null;
    }

    /// <summary>Invoked by <see cref="RefreshCurrent"/> when this process holds no tray.</summary>
    public static Action? CreateRequested { get; set; }

    /// <summary>Re-applies the settings on this process's tray, or raises
    /// <see cref="CreateRequested"/> when there is none.</summary>
    public static void RefreshCurrent() {
        if (Current is { } tray) {
            tray.Check(false);
        } else {
            CreateRequested?.Invoke();
        }
    }

    private readonly IDisposable _owner;
    private readonly NotifyIcon _icon;
    private readonly MenuStrip _topMenu;
    private readonly Action _open;
    private readonly Action _exit;
    private readonly System.Threading.EventWaitHandle _showEvent = new(false,
        System.Threading.EventResetMode.AutoReset, ShowEventName);
    private readonly System.Threading.RegisteredWaitHandle _showWait;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 20000 };
    private readonly Dictionary<string, DateTime?> _seen = new(StringComparer.OrdinalIgnoreCase);
    private JobEngine? _engine;
    private IDisposable? _engineOwner;
    private LocalJobApi? _localApi;
    private bool _first = true;
    private (int Jobs, string Task)? _apiRunning;
    private (int Jobs, string Task)? _apiFailed;

    // Guards the load-modify-save of the engine's repeats in the settings file.
    private readonly object _repeatsFile = new();

    public void Dispose() {
        if (Current == this) {
            Current = null;
        }
        _showWait.Unregister(null);
        _showEvent.Dispose();
        _localApi?.Dispose();
        _engine?.Dispose();
        _engineOwner?.Dispose();
        _timer.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        _owner.Dispose();
    }

    public void ShowBalloon(string text, ToolTipIcon icon = ToolTipIcon.Info) {
        _icon.ShowBalloonTip(8000, L.Main.Info.Product, text, icon);
    }

    /// <summary>Starts the engine once this process can claim it.</summary>
    private void EnsureEngine() {
        if (_engine is not null) {
            return;
        }
        var owner = TryClaimEngine();
        if (owner is null) {
            return;
        }
        _engineOwner = owner;
        _engine = new JobEngine(() => AppSettings2.Load().ToEngineConfig(), (launch, token) => EngineLauncher.LaunchAsync(launch, token), null);
        _engine.HoldRepeats(AppSettings2.Load().SchedulesPaused || !LicenseHelper.IsAllowed(LicenseCapability.EngineService));
        RegisterRepeats(_engine);
    }

    private void RegisterRepeats(JobEngine engine) {
        foreach (var repeat in AppSettings2.Load().EngineRepeats) {
            try {
                engine.Repeat(repeat.Job, repeat.File, TimeSpan.FromSeconds(repeat.EverySeconds), repeat.Queue,
                    repeat.Priority, repeat.MaxFailures, repeat.Paused);
            } catch (ArgumentException) {
            }
        }
        var ui = System.Threading.SynchronizationContext.Current;
        engine.RepeatsChanged += SaveRepeats;
        engine.RepeatPaused += r => Post(ui, () => ShowBalloon(
            L.T(L.Main.Api.Autopaused, r.Job, r.Failures, r.Last ?? Resources.UiStrings.af()), ToolTipIcon.Warning));
    }

    private static void Post(System.Threading.SynchronizationContext? ui, Action action) {
        if (ui is null) {
            action();
            return;
        }
        ui.Post(_ => action(), null);
    }

    private void SaveRepeats() {
        var engine = _engine;
        if (engine is null) {
            return;
        }
        lock (_repeatsFile) {
            var s = AppSettings2.Load();
            s.EngineRepeats = engine.Repeats.Select(r => new AppSettings2.ScheduledRepeat(r.Job, r.File,
                (int)r.Every.TotalSeconds, r.Queue, r.Priority, r.MaxFailures, r.Paused)).ToList();
            try {
                s.Save();
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }
        }
    }

    private void BuildMenu(ContextMenuStrip menu) {
        menu.Items.Clear();
        menu.Items.Add(new ToolStripMenuItem(L.T(L.Main.Tray.Open), null, (_, _) => _open())
            { Font = new Font(menu.Font, FontStyle.Bold) });
        if (_engine is null) {
            menu.Items.Add(new ToolStripMenuItem(L.T(L.Main.Tray.RepeatsOffline)) { Enabled = false });
        }
        menu.Items.Add(new ToolStripSeparator());
        // The form's top menu, mirrored.
        foreach (var item in _topMenu.Items.OfType<ToolStripMenuItem>()) {
            if (item.Text != L.T(L.Main.Menu.Help)) {// not in the tray
                menu.Items.Add(Mirror(item));
            }
        }
        menu.Items.Add(new ToolStripSeparator());
        var s = AppSettings2.Load();
        _ = menu.Items.Add(new ToolStripMenuItem(L.T(L.Main.Tray.Api), null, (_, _) => ToggleApi()) { Checked = s.ApiEnabled, Enabled = LicenseHelper.IsAllowed(LicenseCapability.Api) });
        menu.Items.Add(new ToolStripMenuItem(L.T(L.Main.Tray.SchedulesPause), null, (_, _) => ApplyPauseState(!AppSettings2.Load().SchedulesPaused)) { Checked = s.SchedulesPaused });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(L.T(L.Main.Tray.Exit), null, (_, _) => _exit());
    }

    private void ToggleApi() {
        var s = AppSettings2.Load();
        s.ApiEnabled = !s.ApiEnabled;
        s.Save();
        Check(false);
    }

    /// <summary>Pause or resume the schedules: pausing disables every enabled task and remembers
    /// it, resuming re-enables the remembered tasks that still exist.</summary>
    internal void ApplyPauseState(bool value) {
        var s = AppSettings2.Load();
        try {
            if (value) {
                List<string> held = [.. SliceHost.GetInstances().Where(t => t.Enabled).Select(t => t.Name)];
                foreach (var task in held) {
                    SliceHost.SetEnabled(task, false);
                }
                s.PausedTasks = [.. s.PausedTasks.Union(held, StringComparer.OrdinalIgnoreCase)];
            } else {
                var disabled = SliceHost.GetInstances().Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var task in s.PausedTasks.Where(disabled.Contains)) {
                    SliceHost.SetEnabled(task, true);
                }
                s.PausedTasks = [];
            }
        } catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidOperationException) {
            ShowBalloon(L.T(L.Main.Tray.SchedulesFailed, ex.Message), ToolTipIcon.Warning);
            return;
        }
        s.SchedulesPaused = value;
        s.Save();
        _engine?.HoldRepeats(value || !LicenseHelper.IsAllowed(LicenseCapability.EngineService));
        ShowBalloon(L.T(value ? L.Main.Tray.SchedulesPaused : L.Main.Tray.SchedulesResumed), ToolTipIcon.Info);
    }

    private ToolStripItem Mirror(ToolStripItem item) {
        if (item is not ToolStripMenuItem source) {
            return new ToolStripSeparator();
        }
        var copy = new ToolStripMenuItem(source.Text, source.Image) {
            Enabled = source.Enabled,
            Checked = source.Checked,
            Available = source.Available,
        };
        if (source.HasDropDownItems) {
            foreach (ToolStripItem child in source.DropDownItems) {
                copy.DropDownItems.Add(Mirror(child));
            }
        } else {
            copy.Click += (_, _) => {
                _open();
                source.PerformClick();
            };
        }
        return copy;
    }

    private void Refresh() {
        List<TaskInfo> tasks;
        try {
            tasks = SliceHost.GetInstances();
        } catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidOperationException) {
            return;
        }
        // The notification-area tip is kept to 63 characters.
        var info = L.T(L.Main.Tray.Summary, tasks.Count, tasks.Count(IsFailedRun));
        _icon.Text = info.Length > 63 ? info[..63] : info;
        foreach (var t in tasks) {
            if (t.LastResult == Running) {// judged by its result when it ends
                continue;
            }
            var known = _seen.TryGetValue(t.Name, out var before);
            _seen[t.Name] = t.LastRun;
            if (_first || !IsFailedRun(t)) {
                continue;
            }
            if (known && before == t.LastRun) {// did not move since the last look
                continue;
            }
            _icon.ShowBalloonTip(8000, L.T(L.Main.Tray.FailureTitle), L.T(L.Main.Tray.FailureBody, t.Name, SliceHost.DescribeStatus(t)), ToolTipIcon.Warning);
        }
        _first = false;
    }

    internal static bool IsFailedRun(TaskInfo task) =>
        task.LastRun.HasValue && task.LastResult is not (0 or NeverRun or Running);
}
