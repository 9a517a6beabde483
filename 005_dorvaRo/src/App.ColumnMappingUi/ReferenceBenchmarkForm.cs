/*
 * Collects a source and a target endpoint, a set of sync modes, a page size and a missing-row
 * percentage, then sends them as one request to the benchmark service and streams its progress
 * into a colored log. The constructor builds the controls, wires the handlers and lays them out,
 * and the Load event fills both pickers with the supported profiles. The same inputs can be
 * written to a JSON config and read back through BuildConfig and ApplyConfig. A run keeps its
 * cancellation source in _cts, which the Cancel button and closing the form both signal. When a
 * run finishes, the HTML report path it returns is kept in _lastHtml and opened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Buttons;
using DorvaRo.Application.Cli;
using DorvaRo.Application.Config;
using DorvaRo.Application.Services;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI;
using DorvaRo.UI.Controls;

namespace App.ColumnMappingUi;

/// <summary>
/// Select tables on both sides, choose modes, run the benchmark,
/// watch results and open the report.
/// </summary>
internal sealed class ReferenceBenchmarkForm : Form
{
    private readonly IReferenceBenchmark _bench;
    private readonly IProfileService _profiles;
    private readonly IAppSettings _settings;
    private readonly SourcePickerControl _source, _target;
    /// <summary>
    /// One check box per mode in ComboOrder; each Tag holds the SyncMode it stands for, which
    /// BuildConfig, ApplyConfig and RunAsync cast back.
    /// </summary>
    private readonly CheckBox[] _modeChecks;
    private readonly NumericUpDown _numPageSize, _numMissing;
    private readonly Button _btnRun, _btnCancel, _btnReport, _btnClose;
    private readonly RichTextBox _log;
    /// <summary>
    /// Non-null only while RunAsync is in flight; Cancel and FormClosing signal it through a
    /// null-conditional call, so they do nothing when no run is active.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Path of the HTML report from the most recent run, or null when that run produced none;
    /// OpenReport reads it.
    /// </summary>
    private string? _lastHtml;
    /// <summary>
    /// Must be checked before RunAsync will start, and its value is passed on as AllowTargetDelete.
    /// </summary>
    private readonly CheckBox _chkAllowDelete;

    public ReferenceBenchmarkForm(IReferenceBenchmark bench, IProfileService profiles, IProviderFactory factory, IAppSettings settings)
    {
        _bench = bench;
        _profiles = profiles;
        _settings = settings;
        Text = L.T(Strings.BmTitle);
        ClientSize = new Size(940, 720);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(760, 560);
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        _source = new SourcePickerControl(factory) { ShowWhere = false };
        _target = new SourcePickerControl(factory) { ShowWhere = false };
        // Every mode starts checked, in the order ComboOrder lists them.
        _modeChecks = DorvaRo.Application.Services.ReferenceBenchmark.ComboOrder
            .Select(m => new CheckBox { Text = m.ToString(), Checked = true, AutoSize = true, Tag = m, Margin = new Padding(0, 0, 14, 0) })
            .ToArray();
        // Page size runs from 500 to 1,000,000 in steps of 1000 with a default of 20000, and the
        // missing percentage from 0 to 50 with a default of 10; ApplyConfig clamps loaded values
        // into these same ranges.
        _numPageSize = new NumericUpDown { Width = 110, Minimum = 500, Maximum = 1_000_000, Increment = 1000, Value = 20000, ThousandsSeparator = true };
        _numMissing = new NumericUpDown { Width = 60, Minimum = 0, Maximum = 50, Value = 10 };
        _btnRun = UiBuilders.CreatePrimaryButton(L.T(Strings.BmRun));
        _btnCancel = UiBuilders.CreateSecondaryButton(L.T(Strings.BmCancel));
        _btnReport = UiBuilders.CreateSecondaryButton(L.T(Strings.BmReport));
        _btnClose = UiBuilders.CreateSecondaryButton(L.T(Strings.BmClose));
        _log = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, WordWrap = false, ScrollBars = RichTextBoxScrollBars.Both, Font = new Font("Consolas", 9f), BackColor = Color.FromArgb(30, 30, 36), ForeColor = Color.Gainsboro, BorderStyle = BorderStyle.None };
        _chkAllowDelete = new CheckBox { Text = L.T(Strings.BmAllowDeleteExtra), AutoSize = true, Checked = false, ForeColor = Color.FromArgb(124, 45, 0) };

        // Load is hooked last, so the pickers are filled asynchronously only once the form is
        // shown.
        WireEvents();
        BuildLayout();
        Load += async (_, _) => await LoadPickersAsync();
    }

    private void WireEvents()
    {
        // Picker messages share the run log; the boolean marks an error and selects orange-red
        // instead of light green.
        _source.Notify += (m, e) => AppendLog(m, e ? Color.OrangeRed : Color.LightGreen);
        _target.Notify += (m, e) => AppendLog(m, e ? Color.OrangeRed : Color.LightGreen);
        _btnRun.Click += async (_, _) => await RunAsync();
        _btnClose.Click += (_, _) => Close();
        // Cancel only requests cancellation; the cancelled message from RunAsync appears once the
        // OperationCanceledException reaches it.
        _btnCancel.Click += (_, _) => { _cts?.Cancel(); AppendLog(L.T(Strings.BmCancelling), Color.Orange); };
        _btnReport.Click += (_, _) => OpenReport();
        // Closing during a run cancels it; RunAsync checks IsDisposed afterwards before touching
        // any control.
        FormClosing += (_, _) => { _cts?.Cancel(); };
        // Cancel and Report stay disabled until SetRunning and a finished run enable them.
        _btnCancel.Enabled = _btnReport.Enabled = false;
    }

    private void BuildLayout()
    {
        var ts = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, RenderMode = ToolStripRenderMode.System, ImageScalingSize = new Size(16, 16) };
        var tBtnLoad = new ToolStripButton(L.T(Strings.MenuLoad), IconFactory.FolderIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T(Strings.BmLoadTip) };
        var tBtnSave = new ToolStripButton(L.T(Strings.MenuSave), IconFactory.DiskIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T(Strings.BmSaveTip) };
        tBtnLoad.Click += (_, _) => LoadConfig();
        tBtnSave.Click += (_, _) => SaveConfig();
        ts.Items.Add(tBtnLoad);
        ts.Items.Add(new ToolStripSeparator());
        ts.Items.Add(tBtnSave);

        var gbSrc = Box(L.T(Strings.BmSource), _source);
        var gbTgt = Box(L.T(Strings.BmTarget), _target);

        var warn = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 56, Text = "⚠ " + L.T(Strings.BmDeleteWarning), ForeColor = Color.FromArgb(124, 45, 0), BackColor = Color.FromArgb(255, 244, 214), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0) };

        var flowModes = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        foreach (var c in _modeChecks) flowModes.Controls.Add(c);

        var optsTable = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8, 4, 8, 4) };
        optsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        optsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        optsTable.Controls.Add(new Label { Text = L.T(Strings.BmModes), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 0);
        optsTable.Controls.Add(flowModes, 1, 0);
        optsTable.Controls.Add(new Label { Text = L.T(Strings.BmSizing), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, 1);
        var sizingRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        sizingRow.Controls.Add(_numPageSize);
        sizingRow.Controls.Add(new Label { Text = L.T(Strings.BmRowsPerPage), AutoSize = true, Padding = new Padding(10, 6, 2, 0) });
        sizingRow.Controls.Add(_numMissing);
        sizingRow.Controls.Add(new Label { Text = L.T(Strings.BmMissingSuffix), AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(6, 6, 2, 0) });
        optsTable.Controls.Add(sizingRow, 1, 1);
        optsTable.Controls.Add(_chkAllowDelete, 1, 2);

        var bottomBtns = UiBuilders.CreateFlowPanel(DockStyle.Bottom);
        bottomBtns.FlowDirection = FlowDirection.RightToLeft;
        // With right-to-left flow the first control added, Close, sits at the far right, followed
        // leftwards by Run, Cancel and Report.
        bottomBtns.Controls.AddRange(new Control[] { _btnClose, _btnRun, _btnCancel, _btnReport });

        var root = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(6) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.Controls.Add(gbSrc, 0, 0);
        root.Controls.Add(gbTgt, 1, 0);
        root.Controls.Add(optsTable, 0, 1);
        root.SetColumnSpan(optsTable, 2);

        var panelLog = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 2, 8, 8) };
        panelLog.Controls.Add(_log);
        panelLog.Controls.Add(ExportHelper.BuildToolStrip(_log, null, null));

        // The control added last is docked first, so the section header takes the very top, then
        // root, then the warning, then the bottom buttons, and the log fills what remains.
        Controls.Add(panelLog);
        Controls.Add(bottomBtns);
        Controls.Add(warn);
        Controls.Add(root);
        Controls.Add(UiBuilders.CreateSectionHeader(Text, ts));
        // Enter starts a run and Escape closes the form.
        AcceptButton = _btnRun;
        CancelButton = _btnClose;
    }

    /// <summary>
    /// Docks the wrapped control to the top so it keeps its own height inside a group box that
    /// fills its cell.
    /// </summary>
    private static GroupBox Box(string title, Control ctl)
    {
        var g = new GroupBox { Text = title, Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(8), Margin = new Padding(4) };
        ctl.Dock = DockStyle.Top; g.Controls.Add(ctl); return g;
    }

    private async Task LoadPickersAsync()
    {
        // Both pickers get the same list of profiles whose database type is supported, plus the
        // environment list from the current settings.
        var profiles = (await _profiles.GetAllAsync()).Where(p => DatabaseTypeInfo.IsSupported(p.Type)).ToList();
        var envs = _settings.Current.EffectiveEnvironments;
        _source.SetProfiles(profiles, envs);
        _target.SetProfiles(profiles, envs);
        AppendLog(L.T(Strings.BmDeleteWarning), Color.Khaki);

        // Counts existing .txt logs in the benchmark log folder only to tell the user they exist;
        // a missing folder is skipped without a message.
        var dir = BenchmarkLog.Dir;
        if (Directory.Exists(dir))
        {
            var n = Directory.GetFiles(dir, "*.txt").Length;
            if (n > 0) AppendLog($"{n} benchmark log(s) — {dir}", Color.Gray);
        }
    }

    /// <summary>Selects the given profile as the source.</summary>
    public void SelectSourceProfile(ConnectionProfile profile)
        => _source.SelectProfileById(profile.Id);

    /// <summary>Where benchmark configs are saved/loaded by default: a Config sub‑folder.</summary>
    private static string ConfigDir()
    {
        // CreateDirectory does nothing when the folder already exists, so it can run every time a
        // file dialog opens.
        var dir = Path.Combine(AppDataDir.Root, "Config");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Blank or whitespace text fields become null and others are trimmed. A blank target key falls
    /// back to the source key, so source key " Id " with an empty target key stores "Id" for both.
    /// Modes are stored as the enum names of the checked boxes.
    /// </summary>
    private ReferenceBenchmarkConfig BuildConfig()
    {
        var src = _source.SelectedProfile;
        var tgt = _target.SelectedProfile;
        return new ReferenceBenchmarkConfig
        {
            Source = new SourceEndpointConfig
            {
                SourceProfile = src?.Name,
                Environment = src?.Environment,
                SourceType = _source.Kind.ToString(),
                Object = string.IsNullOrWhiteSpace(_source.ObjectName) ? null : _source.ObjectName.Trim(),
                Query = string.IsNullOrWhiteSpace(_source.Query) ? null : _source.Query.Trim(),
                Key = string.IsNullOrWhiteSpace(_source.KeyColumn) ? null : _source.KeyColumn.Trim(),
            },
            Target = new TargetEndpointConfig
            {
                TargetProfile = tgt?.Name,
                Environment = tgt?.Environment,
                TargetType = _target.Kind.ToString(),
                Object = string.IsNullOrWhiteSpace(_target.ObjectName) ? null : _target.ObjectName.Trim(),
                Key = string.IsNullOrWhiteSpace(_target.KeyColumn) ? _source.KeyColumn?.Trim() : _target.KeyColumn.Trim(),
            },
            PageSize = (int)_numPageSize.Value,
            Modes = _modeChecks.Where(c => c.Checked).Select(c => ((SyncMode)c.Tag!).ToString()).ToList(),
            MissingPercent = (int)_numMissing.Value,
        };
    }

    /// <summary>
    /// Mirrors BuildConfig: null fields become empty strings, a missing target key falls back to
    /// the source key, and numbers are clamped, so PageSize 100 becomes 500 and MissingPercent 80
    /// becomes 50. Mode names are matched ignoring case, and a null or empty list checks every
    /// mode.
    /// </summary>
    private void ApplyConfig(ReferenceBenchmarkConfig cfg)
    {
        _source.SelectProfileByIdentity(cfg.Source.Environment, cfg.Source.RawProfile);
        _target.SelectProfileByIdentity(cfg.Target.Environment, cfg.Target.RawProfile);
        _source.Kind = ParseKind(cfg.Source.TypeName);
        _target.Kind = ParseKind(cfg.Target.TypeName);
        _source.ObjectName = cfg.Source.Object ?? string.Empty;
        _source.Query = cfg.Source.Query ?? string.Empty;
        _source.KeyColumn = cfg.Source.Key ?? string.Empty;
        _target.ObjectName = cfg.Target.Object ?? string.Empty;
        _target.KeyColumn = cfg.Target.Key ?? cfg.Source.Key ?? string.Empty;
        _numPageSize.Value = Math.Clamp(cfg.PageSize, (int)_numPageSize.Minimum, (int)_numPageSize.Maximum);
        _numMissing.Value = Math.Clamp(cfg.MissingPercent, (int)_numMissing.Minimum, (int)_numMissing.Maximum);
        var modes = new HashSet<string>(cfg.Modes ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var c in _modeChecks)
            c.Checked = modes.Count == 0 || modes.Contains(((SyncMode)c.Tag!).ToString());
    }

    /// <summary>
    /// Parses the trimmed name ignoring case; null, empty or unknown names fall back to Table.
    /// </summary>
    private static SourceKind ParseKind(string? s)
        => Enum.TryParse<SourceKind>((s ?? string.Empty).Trim(), true, out var k) ? k : SourceKind.Table;

    private void SaveConfig()
    {
        // The suggested file name keeps only the letters and digits of the target object name,
        // lowercased, so "dbo.Customer_Ref" gives "dbocustomerref"; an empty name uses the
        // localized fallback instead.
        var tgtObj = _target.ObjectName;
        var suggested = L.T(Strings.SuggestedReferenceName,
            new string((tgtObj is { Length: > 0 } s ? s.Trim() : L.T(Strings.RTableFallback))
                .Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant());
        using var dlg = new SaveFileDialog
        {
            Filter = L.T(Strings.FilterJson),
            InitialDirectory = ConfigDir(),
            FileName = suggested,
            DefaultExt = Config.JsonExt,
            AddExtension = true,
        };
        // Save errors are reported in the log rather than in a dialog.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            BuildConfig().Save(dlg.FileName);
            AppendLog(L.T(Strings.ConfigSaved, Path.GetFileName(dlg.FileName)), Color.LightGreen);
        }
        catch (Exception ex) { AppendLog(L.T(Strings.LogPrefix) + ex.Message, Color.OrangeRed); }
    }

    private void LoadConfig()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = L.T(Strings.FilterJson),
            InitialDirectory = ConfigDir(),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // A failed read or apply is reported in the log, and the form stays open.
            ApplyConfig(ReferenceBenchmarkConfig.Load(dlg.FileName));
            AppendLog(L.T(Strings.ConfigLoaded, Path.GetFileName(dlg.FileName)), Color.LightSkyBlue);
        }
        catch (Exception ex) { AppendLog(L.T(Strings.LogPrefix) + ex.Message, Color.OrangeRed); }
    }

    /// <summary>
    /// Inputs are checked in order: source inputs, then target profile and origin, then modes, then
    /// the delete opt-in. Each failure shows an error and returns before any run state is created.
    /// </summary>
    private async Task RunAsync()
    {
        if (!_source.ValidateInputs())
        {
            UiBuilders.ShowError(this, L.T(Strings.BmMissingInputs));
            return;
        }
        if (_target.SelectedProfile is null || _target.ResolveOrigin() is null)
        {
            UiBuilders.ShowError(this, L.T(Strings.BmPickTargetFirst));
            return;
        }

        var src = _source.SelectedProfile!;
        var srcOrigin = _source.ResolveOrigin()!.Value;
        var tgt = _target.SelectedProfile!;
        var tgtOrigin = _target.ResolveOrigin()!.Value;
        var modes = _modeChecks.Where(c => c.Checked).Select(c => (SyncMode)c.Tag!).ToList();
        // With no mode checked, the error message reuses the Modes label text.
        if (modes.Count == 0) { UiBuilders.ShowError(this, L.T(Strings.BmModes)); return; }
        // Without the delete opt-in the run is refused, and focus moves to that box so the user
        // sees what is needed.
        if (!_chkAllowDelete.Checked)
        {
            UiBuilders.ShowError(this, L.T(Strings.BmAllowDeleteRequired));
            _chkAllowDelete.Focus();
            return;
        }

        // The key column comes from the source picker only, and the table names are the resolved
        // origin text of each picker. EmitReportToLog is false because the report lines are
        // appended here after the run.
        var req = new ReferenceBenchmarkRequest
        {
            SourceProfileId = src.Id,
            TargetProfileId = tgt.Id,
            SourceTable = srcOrigin.Text,
            TargetTable = tgtOrigin.Text,
            KeyColumn = _source.KeyColumn,
            PageSize = (int)_numPageSize.Value,
            Modes = modes,
            MissingPercent = (int)_numMissing.Value,
            EmitReportToLog = false,
            AllowTargetDelete = _chkAllowDelete.Checked,
        };

        _cts = new CancellationTokenSource();
        SetRunning(true);
        // Progress created on the UI thread posts its callbacks back to that thread, so AppendLog
        // can touch the RichTextBox while the benchmark runs elsewhere. Messages that start with ✖
        // or contain "No differences" are shown in orange-red.
        var progress = new Progress<string>(s => AppendLog(s, s.StartsWith('✖') || s.Contains("No differences") ? Color.OrangeRed : Color.Gainsboro));

        // Whatever the outcome, the finally block re-enables the inputs if the form still exists,
        // then disposes and clears _cts so Cancel and FormClosing no longer reach it.
        try
        {
            // Task.Run moves the whole benchmark, including any synchronous start before its first
            // await, off the UI thread; the await resumes on the UI thread.
            var result = await Task.Run(() => _bench.RunAsync(req, progress, _cts.Token));
            // The form may have closed while the run was awaited, and returning here keeps
            // disposed controls untouched.
            if (IsDisposed) return;

            DiffReportWriter.AppendDiffLines(_log, result.ReportLines);
            // An empty path counts as no report, which leaves Report disabled and makes OpenReport
            // do nothing.
            _lastHtml = string.IsNullOrEmpty(result.HtmlPath) ? null : result.HtmlPath;
            _btnReport.Enabled = _lastHtml is not null;
            OpenReport();
        }
        catch (OperationCanceledException) { if (!IsDisposed) AppendLog(L.T(Strings.BmCancelled), Color.Orange); }
        catch (Exception ex) { if (!IsDisposed) AppendLog(L.T(Strings.LogPrefix) + ex.Message, Color.OrangeRed); }
        finally { if (!IsDisposed) SetRunning(false); _cts.Dispose(); _cts = null; }
    }

    /// <summary>
    /// Toggles every input together so settings cannot change mid-run. Report is only disabled
    /// here; RunAsync enables it when a report exists.
    /// </summary>
    private void SetRunning(bool running)
    {
        _btnRun.Enabled = !running;
        _btnCancel.Enabled = running;
        if (running) _btnReport.Enabled = false;
        _source.SetEnabled(!running);
        _target.SetEnabled(!running);
        foreach (var c in _modeChecks) c.Enabled = !running;
        _numPageSize.Enabled = _numMissing.Enabled = _chkAllowDelete.Enabled = !running;
        UseWaitCursor = running;
    }

    private void OpenReport()
    {
        // Does nothing when there is no report or its file has since been removed.
        if (_lastHtml is null || !File.Exists(_lastHtml)) return;
        // UseShellExecute passes the path to the shell, which opens it with the default handler
        // for its file type.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_lastHtml) { UseShellExecute = true }); }
        catch (Exception ex) { AppendLog(L.T(Strings.LogPrefix) + ex.Message, Color.OrangeRed); }
    }

    private void AppendLog(string? text, Color color)
    {
        // Null or empty text writes only a blank line, with no timestamp.
        if (string.IsNullOrEmpty(text)) { _log.AppendText(Environment.NewLine); return; }
        // Moving the selection to the end first makes each SelectionColor apply to the text
        // appended next: the timestamp in dim gray, then the message in the requested color.
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = Color.DimGray;
        _log.AppendText($"{L.T(Strings.LogTime, DateTime.Now)} ");
        _log.SelectionColor = color;
        _log.AppendText(text + Environment.NewLine);
        // Keeps the newest line in view.
        _log.ScrollToCaret();
    }
}
