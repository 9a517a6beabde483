using System.Diagnostics;
using DorvaRo.Application.Config;
using DorvaRo.Application.Presets;
using DorvaRo.Application.Services;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using App.Buttons;
using App.ColumnMappingUi;

namespace DorvaRo.UI;

/// <summary>
/// The Sync tab: copies one table, view or query (or a CSV/JSON/Excel file) into a table of another
/// connection by a key column, in one of the sync modes, with progress, cancel and resume from the last
/// checkpoint. The settings are a sync preset: they can be saved, reopened and run from the command line.
/// </summary>
public sealed class SyncPanel : UserControl, IRunStatusSource
{
    private const string LastRunKey = "sync";
    private const string PresetsFolder = "SyncPresets";
    private const string PresetExtension = ".sync.json";

    private static readonly (SyncMode Mode, string Label)[] Modes =
    [
        (SyncMode.Upsert, L.T("SyncPanel.Mode.Upsert")),
        (SyncMode.InsertNew, L.T("SyncPanel.Mode.InsertNew")),
        (SyncMode.InsertOnly, L.T("SyncPanel.Mode.InsertOnly")),
        (SyncMode.UpdateOnly, L.T("SyncPanel.Mode.UpdateOnly")),
        (SyncMode.ForceLoad, L.T("SyncPanel.Mode.ForceLoad")),
        (SyncMode.Postback, L.T("SyncPanel.Mode.Postback")),
    ];

    private readonly IProfileService _profiles;
    private readonly ISyncService _sync;
    private readonly IProviderFactory _factory;
    private readonly ISyncCheckpoint _checkpoint;
    private readonly IAppSettings _settings;
    private readonly INoSqlConnectorFactory? _noSql;
    private readonly IIntegrationDestinationFactory _destinations;
    private readonly IIntegrationSecrets _secrets;

    private readonly SourcePickerControl _source;
    private readonly SourcePickerControl _target;
    private readonly CheckBox _chkFile = new() { Text = L.T("SyncPanel.FromFile"), AutoSize = true };
    private readonly TextBox _txtFile = new() { Dock = DockStyle.Fill };
    private readonly Button _btnFile = UiBuilders.CreateSecondaryButton(L.T("Common.Browse"));
    private readonly TextBox _txtFileKey = new() { Dock = DockStyle.Fill };
    private Control _fileRow = null!;
    private Control _fileKeyRow = null!;
    private readonly ComboBox _cboMode = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _btnPostback = UiBuilders.CreateSecondaryButton(L.T("SyncPanel.Postback"));
    private readonly NumericUpDown _numPageSize = new()
    {
        Minimum = 100, Maximum = 1_000_000, Increment = 1000, Value = 10_000, ThousandsSeparator = true
    };
    private readonly NumericUpDown _numWriters = UiBuilders.CreateNumericUpDown();
    private readonly CheckBox _chkKeepIdentity = new() { Text = L.T("SyncPanel.KeepIdentity") };
    private readonly CheckBox _chkAdvanceIdentity = new() { Text = L.T("SyncPanel.AdvanceIdentity"), Checked = true };
    private readonly CheckBox _chkTempStaging = new() { Text = L.T("SyncPanel.TempStaging") };
    private readonly CheckBox _chkSkipRowCount = new() { Text = L.T("SyncPanel.SkipRowCount") };
    private readonly CheckBox _chkSkipDuplicates = new() { Text = L.T("SyncPanel.SkipDuplicates") };
    private readonly Button _btnRun = UiBuilders.CreatePrimaryButton(L.T("SyncPanel.Run"));
    private readonly Button _btnMap = UiBuilders.CreateSecondaryButton(L.T("SyncPanel.MapColumns"));
    private readonly Label _lblSummary = new() { AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(10, 8, 0, 0) };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Top, Height = 6, Maximum = 1000, Visible = false };
    private readonly RichTextBox _log = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        BackColor = Color.FromArgb(30, 30, 36),
        ForeColor = Color.Gainsboro,
        Font = new Font(Fonts.Mono, 9f),
        BorderStyle = BorderStyle.None,
        WordWrap = false
    };
    private readonly EnvironmentWarningLabel _envWarn = new();
    private readonly ErrorProvider _errors = new() { BlinkStyle = ErrorBlinkStyle.NeverBlink };
    private readonly ToolTip _tips = new();

    private CancellationTokenSource? _cts;
    private List<ColumnMapping>? _mappings;
    private string? _mappingFor;
    private PostbackOptions? _postback;
    private string? _presetFile;
    private bool _recalled;
    private long _lastLiveTicks;
    private string _runDetail = string.Empty;

    public event Action<string>? StatusChanged;

    public event Action<RunStatus>? RunStatusChanged;

    public SyncPanel(IProfileService profiles, ISyncService sync, ICompareService compare, IProviderFactory factory,
        ISyncCheckpoint checkpoint, IAppSettings settings, INoSqlConnectorFactory? noSql,
        IIntegrationDestinationFactory integrationDestinations, IIntegrationSecrets integrationSecrets)
    {
        _profiles = profiles;
        _sync = sync;
        _factory = factory;
        _checkpoint = checkpoint;
        _settings = settings;
        _noSql = noSql;
        _destinations = integrationDestinations;
        _secrets = integrationSecrets;

        _source = new SourcePickerControl(factory) { ShowWhere = true, ShowKey = true, NoSqlConnectors = noSql };
        _target = new SourcePickerControl(factory) { ShowWhere = false, ShowKey = true, KeyOptional = true };

        var defaultPage = settings.Current.DefaultPageSize;
        if (defaultPage >= _numPageSize.Minimum && defaultPage <= _numPageSize.Maximum) _numPageSize.Value = defaultPage;
        foreach (var (_, label) in Modes) _cboMode.Items.Add(label);
        _cboMode.SelectedIndex = 0;

        BuildLayout();
    }

    public string RunTitle => L.T("SyncPanel.RunTitle");

    public bool IsBusy => _cts is not null;

    public void CancelRunning()
    {
        var cts = _cts;
        if (cts is null || cts.IsCancellationRequested) return;
        cts.Cancel();
        Log(L.T("SyncPanel.Cancelling"), Color.Orange);
    }

    private SyncMode CurrentMode => Modes[Math.Max(0, _cboMode.SelectedIndex)].Mode;

    private void BuildLayout()
    {
        _source.Notify += OnPickerNotify;
        _target.Notify += OnPickerNotify;
        _source.SelectionChanged += (_, _) => RefreshEnvWarning();
        _target.SelectionChanged += (_, _) => RefreshEnvWarning();
        _chkFile.CheckedChanged += (_, _) => ApplySourceKind();
        _btnFile.Click += (_, _) => BrowseFile();
        _txtFile.TextChanged += (_, _) => _errors.SetError(_txtFile, string.Empty);
        _txtFileKey.TextChanged += (_, _) => _errors.SetError(_txtFileKey, string.Empty);
        _cboMode.SelectedIndexChanged += (_, _) => _btnPostback.Visible = CurrentMode == SyncMode.Postback;
        _btnPostback.Click += async (_, _) => await ConfigurePostbackAsync();
        _btnPostback.Visible = false;
        _btnRun.Click += async (_, _) =>
        {
            if (_cts is not null) CancelRunning();
            else await RunAsync();
        };
        _btnMap.Click += (_, _) => EditMapping();
        _tips.SetToolTip(_chkTempStaging, L.T("SyncPanel.TempStagingHint"));
        _tips.SetToolTip(_chkAdvanceIdentity, L.T("SyncPanel.AdvanceIdentityHint"));
        _tips.SetToolTip(_chkSkipRowCount, L.T("SyncPanel.SkipRowCountHint"));
        _tips.SetToolTip(_numWriters, L.T("SyncPanel.WritersHint"));

        var tools = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(16, 16)
        };
        var presetNew = new ToolStripButton(L.T("SyncPanel.PresetNew"), IconFactory.NewFileIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        var presetOpen = new ToolStripButton(L.T("SyncPanel.PresetOpen"), IconFactory.FolderIcon())
            { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T("SyncPanel.PresetOpenHint") };
        var presetSave = new ToolStripButton(L.T("SyncPanel.PresetSave"), IconFactory.DiskIcon())
            { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T("SyncPanel.PresetSaveHint") };
        presetNew.Click += (_, _) => NewSync();
        presetOpen.Click += (_, _) => OpenPreset();
        presetSave.Click += (_, _) => SavePreset();
        tools.Items.Add(presetNew);
        tools.Items.Add(new ToolStripSeparator());
        tools.Items.Add(presetOpen);
        tools.Items.Add(new ToolStripSeparator());
        tools.Items.Add(presetSave);
        tools.Items.AddRange(ScheduleHelper.CreateCopyMenuItems(this, () => _presetFile!, LastRunKey, LastRunKey,
            () => Log(L.T("SyncPanel.CommandCopied"), Color.LightSkyBlue)));

        _fileRow = UiBuilders.CreateLabeledRow(L.T("SyncPanel.File"), _txtFile, _btnFile);
        _fileKeyRow = UiBuilders.CreateLabeledRow(L.T("SyncPanel.FileKey"), _txtFileKey, null);
        var srcBox = UiBuilders.CreateGroupBox(L.T("Common.Source"),
            UiBuilders.CreateCheckBoxRow(_chkFile), _source, _fileRow, _fileKeyRow);
        var dstBox = UiBuilders.CreateGroupBox(L.T("Common.Target"), _target);

        var optionsBox = UiBuilders.CreateGroupBox(L.T("SyncPanel.Options"),
            UiBuilders.CreateColumnsLayout([50, 50],
            [
                UiBuilders.CreateLabeledRow(L.T("SyncPanel.Mode"), _cboMode, _btnPostback),
                UiBuilders.CreateLabeledRow(L.T("SyncPanel.PageSize"), _numPageSize, null),
                UiBuilders.CreateLabeledRow(L.T("SyncPanel.Writers"), _numWriters, null),
            ],
            [
                UiBuilders.CreateHostPanel(_chkKeepIdentity, UiBuilders.CheckRowHeight),
                UiBuilders.CreateHostPanel(_chkAdvanceIdentity, UiBuilders.CheckRowHeight),
                UiBuilders.CreateHostPanel(_chkTempStaging, UiBuilders.CheckRowHeight),
                UiBuilders.CreateHostPanel(_chkSkipRowCount, UiBuilders.CheckRowHeight),
                UiBuilders.CreateHostPanel(_chkSkipDuplicates, UiBuilders.CheckRowHeight),
            ]));

        var runRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(4), Margin = new Padding(4, 0, 4, 0), WrapContents = true
        };
        runRow.Controls.Add(_btnRun);
        runRow.Controls.Add(_btnMap);
        runRow.Controls.Add(_lblSummary);

        var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 8) };
        middle.Controls.Add(_log);
        middle.Controls.Add(_progress);
        middle.Controls.Add(ExportHelper.BuildToolStrip(_log, LastRunKey, BuildInfoLines));

        var north = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        north.Controls.Add(runRow);
        north.Controls.Add(optionsBox);
        north.Controls.Add(dstBox);
        north.Controls.Add(srcBox);

        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        panel.Controls.Add(middle);
        panel.Controls.Add(new MaxWidthPanel(north, 1600));
        panel.Controls.Add(tools);

        Controls.Add(panel);
        Controls.Add(_envWarn);
        ApplySourceKind();
        Log(L.T("SyncPanel.Intro"), Color.LightSkyBlue);
    }

    /// <summary>Loads the connections into both pickers; the first time, the last run's settings come back.</summary>
    public async Task ReloadProfilesAsync()
    {
        var all = await _profiles.GetAllAsync();
        var environments = _settings.Current.EffectiveEnvironments;
        _source.SetProfiles(all.Where(p => DatabaseTypeInfo.IsSupported(p.Type)
            || (DatabaseTypeInfo.IsNoSql(p.Type) && _noSql?.Supports(p.Type) == true)), environments);
        _target.SetProfiles(all.Where(p => DatabaseTypeInfo.IsSyncTarget(p.Type)), environments);

        if (_recalled) return;
        _recalled = true;
        if (LastRunMemory.Recall<SyncPreset>(_settings, LastRunKey) is { } last) ApplyPreset(last);
        RefreshEnvWarning();
    }

    public void SetSource(ConnectionProfile profile)
    {
        _chkFile.Checked = false;
        _source.SelectProfileById(profile.Id);
    }

    public void SetTarget(ConnectionProfile profile) => _target.SelectProfileById(profile.Id);

    /// <summary>Switches the source to a file (CSV, JSON or Excel) and asks for it.</summary>
    public void UseFileSource()
    {
        _chkFile.Checked = true;
        if (_txtFile.Text.Trim().Length == 0) BeginInvoke(new Action(BrowseFile));
    }

    /// <summary>
    /// Sets up a copy from <paramref name="source"/> to <paramref name="target"/> and shows the text of
    /// <paramref name="introKey"/> in the log: the source's first table is picked (the target table of the
    /// same name), so the copy is ready to run.
    /// </summary>
    public async Task PrefillAsync(ConnectionProfile source, ConnectionProfile target, string introKey)
    {
        SetSource(source);
        SetTarget(target);
        _cboMode.SelectedIndex = 0;
        _target.ObjectName = string.Empty;
        Log(L.T(introKey), Color.LightSkyBlue);
        try
        {
            var tables = await _factory.GetProvider(source.Type).GetTablesAsync(source);
            if (tables.FirstOrDefault() is { } first) await _source.ConnectAndPickTableAsync(first.TableName);
        }
        catch (Exception ex)
        {
            Log(L.T("SyncPanel.Error", ex.Message), Color.OrangeRed);
        }
    }

    // ---------------------------------------------------------------- run

    private async Task RunAsync()
    {
        if (!ValidateInputs(out var source, out var target)) return;

        var preset = BuildPreset();
        SyncOperation operation;
        try
        {
            operation = SyncPresetRun.BuildOperation(preset, source?.Id ?? Guid.Empty, target.Id, false);
            operation = operation with { ConfirmIdentityAdjust = ConfirmIdentityAdjustAsync };
            operation.Validate();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            UiBuilders.ShowError(this, ex.Message);
            return;
        }

        if (operation.Mode == SyncMode.ForceLoad
            && MessageBox.Show(this, L.T("SyncPanel.ForceLoadConfirm", operation.DestTableNameOrDefault, target.Name),
                L.T("SyncPanel.RunTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        var resumed = await ResumeFromCheckpointAsync(operation);
        if (resumed is null) return;
        operation = resumed;

        LastRunMemory.Save(_settings, LastRunKey, preset);

        var sourceName = source?.Name ?? Path.GetFileName(_txtFile.Text.Trim());
        _runDetail = $"{sourceName} · {operation.SourceTableName} → {target.Name} · {operation.DestTableNameOrDefault}";
        _cts = new CancellationTokenSource();
        SetBusy(true);
        _lastLiveTicks = 0L;
        _lblSummary.ForeColor = Color.Gray;
        _lblSummary.Text = string.Empty;
        Report(new RunStatus { Detail = _runDetail });
        Log(L.T("SyncPanel.Running", sourceName, operation.SourceTableName, target.Name,
            operation.DestTableNameOrDefault, Modes[_cboMode.SelectedIndex].Label), Color.LightSkyBlue);

        SyncProgress? last = null;
        var progress = new Progress<SyncProgress>(p =>
        {
            last = p;
            OnProgress(p);
        });

        var cancelled = false;
        var failed = false;
        try
        {
            var token = _cts.Token;
            var result = await Task.Run(() => _sync.SynchronizeAsync(operation, progress, token));
            cancelled = token.IsCancellationRequested;
            failed = !result.Success && !cancelled;
            if (source is not null) StatusIndicator.SetStatus(source.Id, true);
            StatusIndicator.SetStatus(target.Id, !failed || result.Inserted + result.Updated > 0);

            var summary = L.T("SyncPanel.Summary",
                result.TotalRecords.ToString("N0"), result.Inserted.ToString("N0"), result.Updated.ToString("N0"),
                result.Skipped.ToString("N0"), result.Errors.ToString("N0"), result.Duration.TotalSeconds.ToString("N1"));
            if (result.PostBacks > 0) summary += " " + L.T("SyncPanel.SummaryPostbacks", result.PostBacks.ToString("N0"));
            Log((cancelled ? L.T("SyncPanel.Cancelled") : result.Success ? L.T("SyncPanel.Done") : L.T("SyncPanel.Failed"))
                + (string.IsNullOrWhiteSpace(result.Message) ? string.Empty : " " + result.Message),
                cancelled ? Color.Orange : result.Success ? Color.LightGreen : Color.OrangeRed);
            Log(summary, result.Errors > 0 ? Color.Khaki : Color.Gainsboro);
            SetSummary(summary, failed);
            Report(new RunStatus
            {
                Detail = result.Success || cancelled ? _runDetail : result.Message,
                Total = result.TotalRecords > 0 ? result.TotalRecords : last is { Total: > 0 } ? last.Total : null,
                Processed = last?.Processed ?? result.TotalRecords,
                Inserted = result.Inserted,
                Updated = result.Updated,
                Errors = result.Errors,
                RowsPerSecond = last is { RowsPerSecond: > 0 } ? last.RowsPerSecond : null,
                Finished = true,
                Cancelled = cancelled,
                Failed = failed || result.Errors > 0,
            });
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            Log(L.T("SyncPanel.Cancelled"), Color.Orange);
            SetSummary(L.T("SyncPanel.Cancelled"), false);
            Report(new RunStatus { Detail = _runDetail, Processed = last?.Processed, Finished = true, Cancelled = true });
        }
        catch (Exception ex)
        {
            Log(L.T("SyncPanel.Error", ex.Message), Color.OrangeRed);
            SetSummary(ex.Message, true);
            Report(new RunStatus { Detail = ex.Message, Processed = last?.Processed, Finished = true, Failed = true });
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>Checks what a run needs and marks the missing fields.</summary>
    private bool ValidateInputs(out ConnectionProfile? source, out ConnectionProfile target)
    {
        source = null;
        target = null!;
        var ok = true;
        if (_chkFile.Checked)
        {
            if (!File.Exists(_txtFile.Text.Trim())) { _errors.SetError(_txtFile, L.T("SyncPanel.FileMissing")); ok = false; }
            if (string.IsNullOrWhiteSpace(_txtFileKey.Text)) { _errors.SetError(_txtFileKey, L.T("SyncPanel.FileKeyMissing")); ok = false; }
        }
        else
        {
            source = _source.SelectedProfile;
            ok &= _source.ValidateInputs();
        }
        if (_target.SelectedProfile is not { } chosen)
        {
            UiBuilders.ShowError(this, L.T("SyncPanel.NoTarget"));
            return false;
        }
        target = chosen;
        if (!ok)
        {
            UiBuilders.ShowError(this, L.T("SyncPanel.InputsMissing"));
            return false;
        }
        if (target.Access == ProfileAccess.ReadOnly)
        {
            UiBuilders.ShowError(this, L.T("SyncPanel.TargetReadOnly", target.Name));
            return false;
        }
        if (_chkFile.Checked && string.IsNullOrWhiteSpace(_target.ObjectName))
        {
            UiBuilders.ShowError(this, L.T("SyncPanel.TargetTableMissing"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// When an earlier run of the same copy stopped half way, offers to go on from its last committed key.
    /// Returns the operation to run, or null when the user cancels.
    /// </summary>
    private async Task<SyncOperation?> ResumeFromCheckpointAsync(SyncOperation operation)
    {
        if (operation.SourceFile is not null) return operation;
        SyncCheckpoint? checkpoint;
        try { checkpoint = await _checkpoint.LoadAsync(operation.CheckpointSignature); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log(L.T("SyncPanel.CheckpointUnreadable", ex.Message), Color.Orange);
            return operation;
        }
        if (checkpoint is null || checkpoint.LastKey.Length == 0) return operation;

        var answer = MessageBox.Show(this,
            L.T("SyncPanel.ResumeAsk", checkpoint.Processed.ToString("N0"), checkpoint.LastKey,
                checkpoint.UpdatedUtc.ToLocalTime().ToString("g")),
            L.T("SyncPanel.RunTitle"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (answer == DialogResult.Cancel) return null;
        if (answer == DialogResult.No)
        {
            await _checkpoint.ClearAsync(operation.CheckpointSignature);
            return operation;
        }
        Log(L.T("SyncPanel.Resuming", checkpoint.LastKey, checkpoint.Processed.ToString("N0")), Color.LightSkyBlue);
        return operation with
        {
            ResumeFromKey = checkpoint.DecodeKey(),
            ResumeProcessed = checkpoint.Processed,
            ResumeInserted = checkpoint.Inserted,
            ResumeUpdated = checkpoint.Updated,
            ResumeRunId = checkpoint.RunId.Length > 0 ? checkpoint.RunId : null,
            ResumePendingOperation = checkpoint.PendingOperation.Length > 0 ? checkpoint.PendingOperation : null,
        };
    }

    /// <summary>Asks before the target's identity counters are moved past the copied keys.</summary>
    private Task<bool> ConfirmIdentityAdjustAsync(IReadOnlyList<string> adjustments)
    {
        if (IsDisposed || !IsHandleCreated) return Task.FromResult(false);
        var text = L.T("SyncPanel.IdentityConfirm", string.Join(Environment.NewLine, adjustments));
        return Task.FromResult((DialogResult)Invoke(new Func<DialogResult>(() =>
            MessageBox.Show(this, text, L.T("SyncPanel.RunTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Question))) == DialogResult.Yes);
    }

    private void OnProgress(SyncProgress p)
    {
        if (p.Total > 0)
        {
            _progress.Style = ProgressBarStyle.Blocks;
            _progress.Value = (int)Math.Max(0, Math.Min(1000, p.Processed * 1000 / p.Total));
        }
        if (p.Phase == SyncPhase.Processing && p.Kind == SyncProgressKind.Info)
        {
            var counts = L.T("SyncPanel.Live", p.Processed.ToString("N0"), p.Total > 0 ? p.Total.ToString("N0") : "?",
                p.Inserted.ToString("N0"), p.Updated.ToString("N0"), p.Errors.ToString("N0"), p.RowsPerSecond.ToString("N0"));
            _lblSummary.Text = counts;
            StatusChanged?.Invoke(counts);
            var now = Stopwatch.GetTimestamp();
            if (now - _lastLiveTicks >= Stopwatch.Frequency * 7 / 10)
            {
                _lastLiveTicks = now;
                Log(counts, p.Errors > 0 ? Color.Khaki : Color.Gainsboro);
            }
        }
        else if (p.Message.Length > 0)
        {
            StatusChanged?.Invoke(p.Message);
            Log(p.Message, p.Kind switch
            {
                SyncProgressKind.Error => Color.OrangeRed,
                SyncProgressKind.Warning => Color.Orange,
                SyncProgressKind.SqlShown => Color.LightSkyBlue,
                _ => Color.Gainsboro
            });
            if (p.Kind == SyncProgressKind.SqlShown && !string.IsNullOrWhiteSpace(p.SqlSnippet))
                ExportHelper.AppendColored(_log, p.SqlSnippet + Environment.NewLine, Color.DarkGray);
        }
        Report(new RunStatus
        {
            Detail = _runDetail,
            Total = p.Total > 0 ? p.Total : null,
            Processed = p.Processed,
            Inserted = p.Inserted,
            Updated = p.Updated,
            Errors = p.Errors,
            RowsPerSecond = p.RowsPerSecond > 0 ? p.RowsPerSecond : null,
        });
    }

    private void Report(RunStatus status)
    {
        if (_cts is not null || status.Finished) RunStatusChanged?.Invoke(status);
    }

    private void SetBusy(bool busy)
    {
        _btnRun.Text = busy ? L.T("SyncPanel.Cancel") : L.T("SyncPanel.Run");
        _btnMap.Enabled = _btnPostback.Enabled = _chkFile.Enabled = _cboMode.Enabled = !busy;
        _numPageSize.Enabled = _numWriters.Enabled = !busy;
        _txtFile.Enabled = _btnFile.Enabled = _txtFileKey.Enabled = !busy;
        foreach (var check in new[] { _chkKeepIdentity, _chkAdvanceIdentity, _chkTempStaging, _chkSkipRowCount, _chkSkipDuplicates })
            check.Enabled = !busy;
        _source.SetEnabled(!busy);
        _target.SetEnabled(!busy);
        _progress.Visible = busy;
        _progress.Style = ProgressBarStyle.Marquee;
        UseWaitCursor = busy;
        _btnRun.UseWaitCursor = false;
    }

    // ---------------------------------------------------------------- source kind, file, postback, mapping

    private void ApplySourceKind()
    {
        var file = _chkFile.Checked;
        _source.Visible = !file;
        _fileRow.Visible = _fileKeyRow.Visible = file;
        _btnMap.Enabled = !file && _cts is null;
        RefreshEnvWarning();
    }

    private void BrowseFile()
    {
        using var dlg = new OpenFileDialog { Filter = L.T("SyncPanel.FileFilter") };
        if (File.Exists(_txtFile.Text.Trim())) dlg.FileName = _txtFile.Text.Trim();
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _txtFile.Text = dlg.FileName;
        if (string.IsNullOrWhiteSpace(_target.ObjectName))
            _target.ObjectName = Path.GetFileNameWithoutExtension(dlg.FileName);
    }

    /// <summary>The file source of the run: its kind follows the extension; a CSV's separator is the most
    /// frequent of ; , tab and | on its first line.</summary>
    private IntegrationSource BuildFileSource()
    {
        var path = _txtFile.Text.Trim();
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var source = new IntegrationSource
        {
            FilePath = path,
            KeyColumn = _txtFileKey.Text.Trim(),
            Encoding = "utf-8",
            Kind = extension switch
            {
                ".json" or ".jsonl" or ".ndjson" => IntegrationSourceKind.Json,
                ".xlsx" or ".xls" => IntegrationSourceKind.Excel,
                _ => IntegrationSourceKind.Csv
            },
            JsonLines = extension is ".jsonl" or ".ndjson",
        };
        if (source.Kind == IntegrationSourceKind.Csv) source.CsvDelimiter = GuessDelimiter(path);
        return source;
    }

    private static string GuessDelimiter(string path)
    {
        try
        {
            using var reader = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
            var header = reader.ReadLine() ?? string.Empty;
            return new[] { ";", ",", "\t", "|" }.OrderByDescending(d => header.Count(c => c == d[0])).First();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ";";
        }
    }

    private async Task ConfigurePostbackAsync()
    {
        var all = await _profiles.GetAllAsync();
        var key = string.IsNullOrWhiteSpace(_target.KeyColumn) ? SourceKey() : _target.KeyColumn;
        using var dlg = new PostbackSettingsForm(_destinations, _secrets, all, _settings, _postback, key,
            PostbackSettingsForm.CreateColumnPreviewLoader(_factory,
                () => _target.SelectedProfile,
                () => string.IsNullOrWhiteSpace(_target.ObjectName) ? _source.ObjectName : _target.ObjectName,
                () => key));
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result is null) return;
        _postback = dlg.Result;
        Log(PostbackSettingsForm.DescribeOptions(_postback), Color.LightGreen);
    }

    private string SourceKey() => _chkFile.Checked ? _txtFileKey.Text.Trim() : _source.KeyColumn;

    private DataOrigin? Destination() => !string.IsNullOrWhiteSpace(_target.ObjectName)
        ? DataOrigin.Table(_target.ObjectName)
        : _source.Kind != SourceKind.Query && !string.IsNullOrWhiteSpace(_source.ObjectName) ? DataOrigin.Table(_source.ObjectName) : null;

    private string MappingFor() =>
        $"{_source.SelectedProfile?.Id}?{_source.ResolveOrigin()?.Text}?{_target.SelectedProfile?.Id}?{Destination()?.Text}".ToUpperInvariant();

    private void EditMapping()
    {
        if (_source.SelectedProfile is not { } srcProfile) { UiBuilders.ShowError(this, L.T("SyncPanel.NoSource")); return; }
        if (_target.SelectedProfile is not { } dstProfile) { UiBuilders.ShowError(this, L.T("SyncPanel.NoTarget")); return; }
        if (_source.ResolveOrigin() is not { } src || string.IsNullOrWhiteSpace(src.Text)) { UiBuilders.ShowError(this, _source.MissingInputMessage); return; }
        if (Destination() is not { } dst) { UiBuilders.ShowError(this, L.T("SyncPanel.TargetTableMissing")); return; }

        using var dlg = new ColumnMappingDialog(_factory, srcProfile, src, dstProfile, dst, _source.KeyColumn,
            _mappingFor == MappingFor() ? _mappings : null,
            string.IsNullOrWhiteSpace(_target.KeyColumn) ? null : _target.KeyColumn);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _mappings = dlg.Result;
        _mappingFor = MappingFor();
        ShowMappingState();
    }

    private void ShowMappingState()
    {
        _lblSummary.ForeColor = Color.Gray;
        _lblSummary.Text = _mappings is { Count: > 0 } ? L.T("SyncPanel.MappingSet", _mappings.Count(m => m.IsMapped)) : string.Empty;
    }

    private void RefreshEnvWarning() =>
        _envWarn.Refresh(_chkFile.Checked ? null : _source.SelectedProfile?.Environment, _target.SelectedProfile?.Environment);

    // ---------------------------------------------------------------- presets

    private static string PresetsDir()
    {
        var dir = Path.Combine(AppDataDir.Root, PresetsFolder);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A new copy: keeps the chosen connections and clears everything else.</summary>
    private void NewSync()
    {
        if (_cts is not null) return;
        var current = BuildPreset();
        _presetFile = null;
        ApplyPreset(new SyncPreset
        {
            Source = new SourceEndpointConfig { SourceProfile = current.Source.SourceProfile, Environment = current.Source.Environment },
            Target = new TargetEndpointConfig { TargetProfile = current.Target.TargetProfile, Environment = current.Target.Environment },
            AdvanceIdentity = true,
            PageSize = _settings.Current.DefaultPageSize,
        });
        StatusChanged?.Invoke(L.T("SyncPanel.PresetCleared"));
    }

    private void OpenPreset()
    {
        if (_cts is not null) return;
        using var dlg = new OpenFileDialog { Filter = L.T("SyncPanel.PresetFilter"), InitialDirectory = PresetsDir() };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            ApplyPreset(SyncPreset.Load(dlg.FileName));
            _presetFile = dlg.FileName;
            Log(L.T("SyncPanel.PresetOpened", Path.GetFileName(dlg.FileName)), Color.LightSkyBlue);
        }
        catch (Exception ex) { Log(ex.Message, Color.OrangeRed); }
    }

    private void SavePreset()
    {
        var preset = BuildPreset();
        var name = !string.IsNullOrWhiteSpace(_target.ObjectName) ? _target.ObjectName
            : !string.IsNullOrWhiteSpace(_source.ObjectName) ? _source.ObjectName : LastRunKey;
        using var dlg = new SaveFileDialog
        {
            Filter = L.T("SyncPanel.PresetFilter"),
            InitialDirectory = PresetsDir(),
            FileName = new string(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()) + PresetExtension,
            DefaultExt = "json",
            AddExtension = true
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            preset.Name = Path.GetFileNameWithoutExtension(dlg.FileName);
            preset.Save(dlg.FileName);
            _presetFile = dlg.FileName;
            Log(L.T("SyncPanel.PresetSaved", Path.GetFileName(dlg.FileName)), Color.LightGreen);
        }
        catch (Exception ex) { Log(ex.Message, Color.OrangeRed); }
    }

    private void ApplyPreset(SyncPreset p)
    {
        var file = p.SourceFile is { } sf && sf.Kind != IntegrationSourceKind.Database;
        _chkFile.Checked = file;
        _txtFile.Text = file ? p.SourceFile!.FilePath : string.Empty;
        _txtFileKey.Text = file ? p.Source.Key ?? p.SourceFile!.KeyColumn : string.Empty;
        if (!file)
        {
            _source.SelectProfileByIdentity(p.Source.Environment ?? string.Empty, p.Source.RawProfile);
            _source.Kind = Enum.TryParse<SourceKind>(p.Source.TypeName, ignoreCase: true, out var kind) ? kind : SourceKind.Table;
            _source.ObjectName = p.Source.Object ?? string.Empty;
            _source.Query = p.Source.Query ?? string.Empty;
            _source.KeyColumn = p.Source.Key ?? string.Empty;
            _source.ApplyWhere = p.ApplyWhere;
            _source.Where = p.Where ?? string.Empty;
        }
        _target.SelectProfileByIdentity(p.Target.Environment ?? string.Empty, p.Target.RawProfile);
        _target.ObjectName = p.Target.Object ?? string.Empty;
        _target.KeyColumn = p.Target.Key ?? string.Empty;
        var mode = Enum.TryParse<SyncMode>(p.Mode, ignoreCase: true, out var parsed) ? parsed : SyncMode.Upsert;
        _cboMode.SelectedIndex = Math.Max(0, Array.FindIndex(Modes, m => m.Mode == mode));
        if (p.PageSize >= _numPageSize.Minimum && p.PageSize <= _numPageSize.Maximum) _numPageSize.Value = p.PageSize;
        _numWriters.Value = Math.Max(_numWriters.Minimum, Math.Min(_numWriters.Maximum, p.Writers));
        _chkKeepIdentity.Checked = p.KeepIdentity;
        _chkAdvanceIdentity.Checked = p.AdvanceIdentity;
        _chkTempStaging.Checked = p.UseTempStaging;
        _chkSkipRowCount.Checked = p.SkipRowCount;
        _chkSkipDuplicates.Checked = p.SkipDuplicateKeyErrors;
        _postback = p.Postback;
        _mappings = p.ColumnMappings is { Count: > 0 } ? p.ColumnMappings : null;
        _mappingFor = _mappings is null ? null : MappingFor();
        ShowMappingState();
        RefreshEnvWarning();
    }

    private SyncPreset BuildPreset()
    {
        var file = _chkFile.Checked;
        var mode = CurrentMode;
        return new SyncPreset
        {
            Source = file
                ? new SourceEndpointConfig { Key = NullIfBlank(_txtFileKey.Text) }
                : new SourceEndpointConfig
                {
                    SourceProfile = _source.SelectedProfile?.Name,
                    Environment = _source.SelectedProfile?.Environment is { Length: > 0 } env ? env : null,
                    SourceType = _source.Kind.ToString(),
                    Object = NullIfBlank(_source.ObjectName),
                    Query = NullIfBlank(_source.Query),
                    Key = NullIfBlank(_source.KeyColumn),
                },
            Target = new TargetEndpointConfig
            {
                TargetProfile = _target.SelectedProfile?.Name,
                Environment = _target.SelectedProfile?.Environment is { Length: > 0 } env2 ? env2 : null,
                TargetType = SourceKind.Table.ToString(),
                Object = NullIfBlank(_target.ObjectName),
                Key = NullIfBlank(_target.KeyColumn),
            },
            Mode = mode.ToString(),
            PageSize = (int)_numPageSize.Value,
            Writers = (int)_numWriters.Value,
            KeepIdentity = _chkKeepIdentity.Checked,
            AdvanceIdentity = _chkAdvanceIdentity.Checked,
            UseTempStaging = _chkTempStaging.Checked,
            SkipRowCount = _chkSkipRowCount.Checked,
            SkipDuplicateKeyErrors = _chkSkipDuplicates.Checked,
            ApplyWhere = !file && _source.ApplyWhere,
            Where = file ? null : NullIfBlank(_source.Where),
            ColumnMappings = !file && _mappingFor == MappingFor() && _mappings is { Count: > 0 } ? _mappings : null,
            SourceFile = file ? BuildFileSource() : null,
            Postback = mode == SyncMode.Postback ? _postback : null,
        };
    }

    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text!.Trim();

    // ---------------------------------------------------------------- log

    private IEnumerable<string> BuildInfoLines()
    {
        var lines = new List<string>();
        if (_chkFile.Checked) lines.AddRange(ExportHelper.FileLines(_txtFile.Text.Trim()));
        else lines.AddRange(ExportHelper.SourceLines(L.T("Common.Source"), _source));
        lines.AddRange(ExportHelper.SourceLines(L.T("Common.Target"), _target));
        lines.Add(L.T("SyncPanel.Mode") + ": " + _cboMode.Text);
        lines.AddRange(ExportHelper.FileLines(_presetFile));
        return lines;
    }

    private void OnPickerNotify(string message, bool error)
    {
        Log(message, error ? Color.OrangeRed : Color.LightGreen);
        StatusChanged?.Invoke(message);
    }

    private void SetSummary(string text, bool error)
    {
        _lblSummary.ForeColor = error ? Color.Firebrick : Color.Gray;
        _lblSummary.Text = text;
        StatusChanged?.Invoke(text);
    }

    private void Log(string text, Color color) => ExportHelper.AppendStamped(_log, text, color);
}
