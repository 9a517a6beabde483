/*
 * Runs a row-by-row data comparison between a source and a target table or query, picked in two
 * picker controls, and reports each run in a colored log. A compare click validates the pickers,
 * builds a preset from every control, turns it into an operation, and runs the compare service on
 * a worker task while progress callbacks stream back into the log. A successful run keeps its
 * operation and result so the report export and the divergent-key copy buttons can use them later.
 * Column mappings are stored together with a signature of the profile and table pair, and are
 * dropped once that pair changes. Presets can be started fresh, opened, saved or generated for a
 * replicated table, and applying one clears the previous result and deletes its key temp files.
 */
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

public sealed class DataComparePanel : UserControl
{
    /// <summary>
    /// Services passed in by the constructor: profile storage, provider creation for the pickers
    /// and mapping dialog, the compare engine, and application settings.
    /// </summary>
    private readonly IProfileService _profiles;
    private readonly IProviderFactory _factory;
    private readonly ICompareService _compare;
    private readonly IAppSettings _settings;

    /// <summary>
    /// Source picker shows the WHERE filter, and BuildPreset reads ApplyWhere and Where from it
    /// alone; the target picker hides that filter.
    /// </summary>
    private readonly SourcePickerControl _source;
    private readonly SourcePickerControl _target;
    private readonly Button _btnCompare;
    private readonly Button _btnMap;
    private readonly ToolStripButton _btnReport;
    private readonly CheckBox _chkValues;
    private readonly Label _lblSummary;
    private readonly RichTextBox _log;
    private readonly ToolStripButton _btnKeysNotInSource;
    private readonly ToolStripButton _btnKeysNotInTarget;

    // Throttles live progress lines so a fast phase doesn't spam the log.
    private long _lastLiveTicks;

    // Column mapping — held between runs only while the table pair is unchanged.
    private List<ColumnMapping>? _mappings;
    /// <summary>
    /// Signature from MappingFor taken when _mappings was stored; _mappings is reused only while a
    /// fresh MappingFor() still equals it.
    /// </summary>
    private string? _mappingFor;

    /// <summary>
    /// Set only after a successful compare; both stay null after a failed or cancelled run, which
    /// keeps the report and key buttons off.
    /// </summary>
    private CompareOperation? _lastOp;
    private CompareResult? _lastResult;
    /// <summary>
    /// Non-null exactly while a compare is in flight; the compare button and every preset loader
    /// test it as the busy flag.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>Shared base path for the divergent-keys temp files of the last compare, if any.</summary>
    private string? _keysBase;

    /// <summary>Display labels (<c>engine · profile name</c>) for the last compare's source and
    /// target — captured at compare time so the HTML report header identifies the databases by profile
    /// name even if the pane's pickers move on.</summary>
    private (string Source, string Target) _lastLabels;

    /// <summary>Comparison preset the toolbar last opened or saved, as a full path.</summary>
    private string? _presetFile;

    /// <summary>
    /// Raised with progress messages, preset notices, errors and saved-file messages, for a host to
    /// show as status text.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Builds every control before the services are stored and Wire runs, because the handlers Wire
    /// attaches refer to these fields.
    /// </summary>
    public DataComparePanel(IProfileService profiles, IProviderFactory factory, ICompareService compare, IAppSettings settings)
    {
        _btnCompare = UiBuilders.CreatePrimaryButton(L.T(Strings.DataCompareButton));
        _btnMap = UiBuilders.CreateSecondaryButton(L.T(Strings.DataCompareMapButton));
        _btnReport = ExportHelper.CreateScreenButton();
        // Checked by default; its state becomes the preset's CompareValues and, through it,
        // whether values are compared as well as keys.
        _chkValues = new CheckBox { Text = L.T(Strings.DataCompareValues), AutoSize = true, Checked = true };
        _lblSummary = new Label { AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(10, 8, 0, 0) };
        _log = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = Color.FromArgb(30, 30, 36),
            ForeColor = Color.Gainsboro,
            Font = new Font(DorvaRo.Localization.Fonts.Mono, 9f),
            BorderStyle = BorderStyle.None,
            WordWrap = false
        };
        // Copy the divergent keys of the last compare; enabled only after a compare that produced them.
        _btnKeysNotInSource = new ToolStripButton(L.T(Strings.DataCompareCopyNotInSource)) { Enabled = false };
        // Both key buttons stay disabled until SetBusy sees a result that carries the matching key
        // file.
        _btnKeysNotInTarget = new ToolStripButton(L.T(Strings.DataCompareCopyNotInTarget)) { Enabled = false };

        _profiles = profiles;
        _factory = factory;
        _compare = compare;
        _settings = settings;

        _source = new SourcePickerControl(factory) { ShowWhere = true, ShowKey = true };
        // The target key is optional; CopyKeys falls back to the source key column when the
        // destination key is blank.
        _target = new SourcePickerControl(factory) { ShowWhere = false, ShowKey = true, KeyOptional = true };
        // Each picker stores its state in settings under its own id, so source and target are kept
        // apart.
        _source.RememberAs(settings, Strings.DataCompareSourceStateId);
        _target.RememberAs(settings, Strings.DataCompareTargetStateId);

        Wire();
    }

    private void Wire()
    {
        _source.Notify += Log;
        _target.Notify += Log;
        // The compare button also cancels: while _cts exists, a click cancels the running compare
        // instead of starting a second one.
        _btnCompare.Click += async (_, _) =>
        {
            if (_cts != null) _cts.Cancel();
            else await CompareAsync();
        };
        _btnMap.Click += (_, _) => EditMapping();
        _btnReport.Click += (_, _) => ExportReport();
        // The report stays off until a successful compare; SetBusy enables it from _lastResult.
        _btnReport.Enabled = false;
        var tools = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(16, 16)
        };
        var presetNew = new ToolStripButton(L.T(Strings.DataComparePresetNew), IconFactory.NewFileIcon())
            { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        var presetOpen = new ToolStripButton(L.T(Strings.DataComparePresetOpen), IconFactory.FolderIcon())
            { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T(Strings.DataComparePresetOpenHint) };
        var presetSave = new ToolStripButton(L.T(Strings.DataComparePresetSave), IconFactory.DiskIcon())
            { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T(Strings.DataComparePresetSaveHint) };
        presetNew.Click += (_, _) => NewComparison();
        presetOpen.Click += (_, _) => OpenPreset();
        presetSave.Click += (_, _) => SavePreset();

        tools.Items.Add(presetNew);
        tools.Items.Add(new ToolStripSeparator());
        tools.Items.Add(presetOpen);
        tools.Items.Add(new ToolStripSeparator());
        tools.Items.Add(presetSave);
        // The schedule copy items get GetCurrentPresetFile as a delegate, so they read the preset
        // path at click time and see null for an unsaved comparison.
        tools.Items.AddRange(ScheduleHelper.CreateCopyMenuItems(this, GetCurrentPresetFile, Strings.DataCompareJobKind,
            DataComparePresetOption.Name, () => Log(L.T(Strings.ScheduleCopied), false)));

        // Source and target pickers, each in its own group.
        var srcBox = UiBuilders.CreateGroupBox(L.T(Strings.DataCompareSource), [_source]);
        var dstBox = UiBuilders.CreateGroupBox(L.T(Strings.DataCompareTarget), [_target]);
        var compareRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(4), Margin = new Padding(4, 0, 4, 0), WrapContents = true };
        compareRow.Controls.Add(_btnCompare);
        compareRow.Controls.Add(_btnMap);
        compareRow.Controls.Add(_chkValues);
        compareRow.Controls.Add(_lblSummary);

        // The result's own toolbar.
        var resultBar = ExportHelper.BuildToolStrip(_log, null, null);
        resultBar.Items.Add(new ToolStripSeparator());
        resultBar.Items.Add(_btnReport);
        resultBar.Items.Add(new ToolStripSeparator());
        // Gives both key buttons the same icon and display style, each with its own hint text.
        foreach (var (item, tip) in new[] { (_btnKeysNotInSource, Strings.DataCompareCopyNotInSourceHint), (_btnKeysNotInTarget, Strings.DataCompareCopyNotInTargetHint) })
        {
            item.Image = IconFactory.DocumentIcon();
            item.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            item.ToolTipText = L.T(tip);
        }
        _btnKeysNotInSource.Click += (_, _) => CopyKeys(notInSource: true);
        _btnKeysNotInTarget.Click += (_, _) => CopyKeys(notInSource: false);
        resultBar.Items.Add(_btnKeysNotInSource);
        resultBar.Items.Add(_btnKeysNotInTarget);

        var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 8), Margin = new Padding(0) };
        // WinForms docks controls in reverse order of addition, so resultBar, added second, takes
        // the top strip and _log fills the rest beneath it.
        middle.Controls.Add(_log);
        middle.Controls.Add(resultBar);

        var panel = new Panel { Dock = DockStyle.Fill };
        var north = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // Added in reverse so that, with top docking, the source group sits first, then the target
        // group, then the compare row.
        north.Controls.Add(compareRow);
        north.Controls.Add(dstBox);
        north.Controls.Add(srcBox);

        panel.Controls.Add(middle);
        panel.Controls.Add(new MaxWidthPanel(north, 1600));
        panel.Controls.Add(tools);

        Controls.Add(panel);
    }

    /// <summary>Loads the supported profiles into both pickers. Awaitable.</summary>
    public async Task ReloadProfilesAsync()
    {
        // Both pickers get the same list, filtered to profile types that DatabaseTypeInfo reports
        // as supported, plus the environments in effect.
        var profiles = await _profiles.GetAllAsync();
        var usable = profiles.Where(p => DatabaseTypeInfo.IsSupported(p.Type)).ToList();
        var environments = _settings.Current.EffectiveEnvironments;
        _source.SetProfiles(usable, environments);
        _target.SetProfiles(usable, environments);
    }

    public void SetSource(ConnectionProfile profile) => _source.SelectProfileById(profile.Id);
    public void SetTarget(ConnectionProfile profile) => _target.SelectProfileById(profile.Id);

    /// <summary>
    /// The pair the destination-side actions operate on: the destination-* fields, which fall back to the
    /// source's same-named fields when left blank.
    /// </summary>
    private DataOrigin? Destination() => _target.Kind != SourceKind.Query
        ? (string.IsNullOrWhiteSpace(_target.ObjectName) ? (_source.Kind != SourceKind.Query ? DataOrigin.Table(_source.ObjectName) : null) : DataOrigin.Table(_target.ObjectName))
        : _target.ResolveOrigin();
    // ^ falls back to the source's object with the same name. For a Query destination there's no fallback.

    private string MappingFor() => $"{_source.SelectedProfile?.Id}?{_source.ResolveOrigin()?.Text}?{_target.SelectedProfile?.Id}?{Destination()?.Text}".ToUpperInvariant();

    /// <summary>
    /// Checks the source profile, target profile, source origin and destination in that order, and
    /// shows the first error found.
    /// </summary>
    private void EditMapping()
    {
        var srcProfile = _source.SelectedProfile;
        if (srcProfile == null) { UiBuilders.ShowError(this, L.T(Strings.ConnNone)); return; }
        var dstProfile = _target.SelectedProfile;
        if (dstProfile == null) { UiBuilders.ShowError(this, L.T(Strings.DataCompareNoDst)); return; }

        if (_source.ResolveOrigin() is not { } src || string.IsNullOrWhiteSpace(src.Text)) { UiBuilders.ShowError(this, _source.MissingInputMessage); return; }
        if (Destination() is not { } dst || string.IsNullOrWhiteSpace(dst.Text)) { UiBuilders.ShowError(this, L.T(Strings.DataCompareDestTable)); return; }

        // Stored mappings are offered only when the signature still matches; after the source or
        // target table changes, the dialog opens without them.
        using var dlg = new ColumnMappingDialog(_factory, srcProfile, src, dstProfile, dst, _source.KeyColumn,
            _mappingFor == MappingFor() ? _mappings : null, null);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // Saves the dialog result together with the current signature, so CompareAsync (through
        // BuildPreset) and later dialogs reuse it for this pair only.
        _mappings = dlg.Result;
        _mappingFor = MappingFor();
        Log(L.T(Strings.DataCompareMappingSet, _mappings.Count(m => m.IsMapped)), false);
    }

    /// <summary>
    /// Validates both pickers and the destination, runs the compare service on a worker task with
    /// throttled progress logging, then keeps the result for the report and key buttons.
    /// </summary>
    private async Task CompareAsync()
    {
        var srcProfile = _source.SelectedProfile;
        var dstProfile = _target.SelectedProfile;
        if (srcProfile == null || dstProfile == null) { UiBuilders.ShowError(this, L.T(Strings.DataCompareNoProfiles)); return; }

        if (!_source.ValidateInputs()) { UiBuilders.ShowError(this, L.T(Strings.DataCompareNotQuery)); return; }

        if (Destination() is not { } dst || string.IsNullOrWhiteSpace(dst.Text)) { UiBuilders.ShowError(this, L.T(Strings.DataCompareDestTable)); return; }

        // Deletes the previous run's key files first; a new GUID in N format (32 hex digits) gives
        // each run its own temp base path.
        DeleteKeysTemp();
        _keysBase = Path.Combine(WorkDirs.Temp, $"comparar-claves-fantasma-{Guid.NewGuid():N}");
        var op = DataComparePresetRun.BuildOperation(BuildPreset(), srcProfile.Id, dstProfile.Id, false, _keysBase);

        // Picker state is saved before the run, so it is kept even when the compare later fails.
        _source.SaveLastRun();
        _target.SaveLastRun();

        // _cts must exist before SetBusy so the button switches to cancel; the previous result is
        // cleared so a failed run leaves no stale report.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        _lastOp = null;
        _lastResult = null;
        // A zero stamp makes the first live progress line pass the throttle at once.
        _lastLiveTicks = 0L;
        Log(L.T(Strings.DataCompareRunning, srcProfile.Name, op.SourceTableName, dstProfile.Name, op.DestTableNameOrDefault), Color.LightSkyBlue);
        var clock = new DiffClock();
        CompareProgress? last = null;

        // Progress<T> captures the UI synchronization context when it is constructed, so this
        // callback can write to _log even though the compare runs on a worker task.
        var progress = new Progress<CompareProgress>(p =>
        {
            clock.Track(p);
            last = p;
            StatusChanged?.Invoke(p.Message);
            // Warnings and errors are always logged; Info lines during scanning and indexing go
            // through the throttle; the Completed line is skipped because the summary follows it.
            if (p.Kind != ComparePhaseKind.Info)
            {
                Log(p.Message, p.Kind == ComparePhaseKind.Error ? Color.OrangeRed : Color.Orange);
            }
            else if (p.Phase is ComparePhase.ScanningSource or ComparePhase.IndexingDestination)
            {
                LiveProgress(p, force: false);
            }
            else if (p.Phase != ComparePhase.Completed)
            {
                Log(p.Message, Color.Gainsboro);
            }
        });

        try
        {
            // Task.Run keeps the UI responsive; cancelling _cts through the button reaches the
            // service via this token, and anything thrown lands in the catch below.
            var result = await Task.Run(() => _compare.CompareAsync(op, progress, _cts.Token));

            // Forced so the final counts are shown even inside the 0.7 second throttle window.
            if (last != null) LiveProgress(last, force: true); // final counts

            // On failure, the log gets the message and the summary label shows it in red; finally
            // still runs and re-enables the controls, with no result kept.
            if (!result.Success)
            {
                Log(Strings.Error + result.Message, Color.OrangeRed);
                Log(result.Message, true);
                return;
            }

            _lastOp = op;
            _lastResult = result;
            // Captured now so the report header names both sides even after the pickers change.
            _lastLabels = ($"{DatabaseTypeInfo.DisplayName(srcProfile.Type)} · {srcProfile.Name}",
                           $"{DatabaseTypeInfo.DisplayName(dstProfile.Type)} · {dstProfile.Name}");
            Log(Strings.DataCompareDone + result.Message, Color.LightGreen);
            DiffReportWriter.AppendDiffReport(_log, DiffReport.ForCompare(L.T(Strings.DataCompareTitle), op, srcProfile, dstProfile, clock, result, op.CompareValues, null));

            // Reports a match only when the three difference counts sum to zero; for example 1,200
            // matched with 0/0/0 uses the match text, while 1,200/3/0/1 uses the four-count
            // difference text.
            var summary = result.MissingInDestinationCount + result.MissingInSourceCount + result.MismatchedCount == 0
                ? L.T(Strings.DataCompareSummaryMatch, result.MatchedCount.ToString("N0"))
                : L.T(Strings.DataCompareSummaryDiff,
                    result.MatchedCount.ToString("N0"),
                    result.MissingInDestinationCount.ToString("N0"),
                    result.MissingInSourceCount.ToString("N0"),
                    result.MismatchedCount.ToString("N0"));
            _lblSummary.Text = summary;
            Log(summary, false);
        }
        catch (Exception ex)
        {
            Log(Strings.Error + L.T(Strings.DataCompareFailed, ex.Message), Color.OrangeRed);
            Log(L.T(Strings.DataCompareFailed, ex.Message), true);
        }
        finally
        {
            // Cleared before SetBusy so the next click starts a run, and so the buttons enable
            // from the _lastResult just set.
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Writes one line of scan and index counts, skipped if the previous one was under 0.7 seconds
    /// ago unless forced.
    /// </summary>
    private void LiveProgress(CompareProgress p, bool force)
    {
        var now = Stopwatch.GetTimestamp();
        // Stopwatch.Frequency * 7 / 10 is 0.7 seconds in ticks; at a frequency of 10,000,000 that
        // is 7,000,000, so a callback 0.5 seconds after the last line is dropped.
        if (!force && now - _lastLiveTicks < Stopwatch.Frequency * 7 / 10) return;
        _lastLiveTicks = now;
        var counts = L.T(Strings.DataCompareCounts,
            p.SourceScanned.ToString("N0"), p.SourceTotal.ToString("N0"),
            p.DestinationIndexed.ToString("N0"), p.DestinationTotal.ToString("N0"),
            p.Matched.ToString("N0"), p.MissingInDestination.ToString("N0"),
            p.MissingInSource.ToString("N0"), p.Mismatched.ToString("N0"));
        // Khaki once there are issues, same as the post-run summary.
        var issues = p.MissingInDestination + p.MissingInSource + p.Mismatched;
        Log(counts, issues > 0 ? Color.Khaki : Color.Gainsboro);
    }

    /// <summary>
    /// Appends colored text with no timestamp or newline; CopyKeys uses it for the key dump.
    /// </summary>
    private void Append(string text, Color color)
    {
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = color;
        _log.AppendText(text);
        _log.ScrollToCaret();
    }

    /// <summary>
    /// Writes a dim gray timestamp, then the text in the given color on its own line, and scrolls
    /// to the end.
    /// </summary>
    private void Log(string text, Color color)
    {
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = Color.DimGray;
        _log.AppendText(Strings.LogStampOpen + DateTime.Now.ToString(Strings.LogStampFormat) + Strings.LogStampClose);
        _log.SelectionColor = color;
        _log.AppendText(text + Environment.NewLine);
        _log.ScrollToCaret();
    }

    /// <summary>
    /// This overload writes nothing to the log box: it colors the summary label, replaces its text
    /// only on error, and raises StatusChanged.
    /// </summary>
    private void Log(string text, bool error)
    {
        _lblSummary.ForeColor = error ? Color.Firebrick : Color.Gray;
        if (error) _lblSummary.Text = text;
        StatusChanged?.Invoke(text);
    }

    /// <summary>
    /// The report and key buttons depend on _lastResult and its key files, so they stay off while
    /// busy and after a run that left no result.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _btnCompare.Text = busy ? L.T(Strings.DataCompareCancel) : L.T(Strings.DataCompareButton);
        _btnMap.Enabled = !busy;
        _btnReport.Enabled = !busy && _lastResult != null;
        _btnKeysNotInSource.Enabled = !busy && _lastResult?.MissingInSourceFile != null;
        _btnKeysNotInTarget.Enabled = !busy && _lastResult?.MissingInDestinationFile != null;
        _source.SetEnabled(!busy);
        _target.SetEnabled(!busy);
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Copies the divergent keys of the last compare to the clipboard as an IN clause and echoes them
    /// into the log, capped at 1000 lines.
    /// </summary>
    private void CopyKeys(bool notInSource)
    {
        // Reads both fields into locals and leaves if no successful compare has been kept.
        var op = _lastOp;
        var result = _lastResult;
        if (op == null || result == null) return;

        // Not-in-source keys exist only in the destination, so that case uses the destination key
        // column, or the source key if that one is blank.
        var file = notInSource ? result.MissingInSourceFile : result.MissingInDestinationFile;
        if (file == null || !File.Exists(file)) { UiBuilders.ShowError(this, L.T(Strings.DataCompareKeysMissing)); return; }

        var keyColumn = notInSource ? (string.IsNullOrWhiteSpace(op.DestKeyColumn) ? op.KeyColumn : op.DestKeyColumn) : op.KeyColumn;
        var (clause, count) = DivergentKeysFile.InClause(keyColumn, file, 1000, 10);
        // A missing file and a file that yields zero keys show the same error.
        if (count == 0) { UiBuilders.ShowError(this, L.T(Strings.DataCompareKeysMissing)); return; }

        Clipboard.SetText(clause);
        Log(L.T(Strings.DataCompareKeysCopied, count.ToString("N0"), keyColumn), Color.LightSkyBlue);

        // The clipboard keeps the full clause; the log echo stops at 1000 lines and adds the
        // truncation marker and notice after them.
        var lines = clause.Split(Environment.NewLine, StringSplitOptions.None);
        var shown = lines.Length <= 1000
            ? clause
            : string.Join(Environment.NewLine, lines.Take(1000)) + Environment.NewLine + Strings.TruncatedMarker + L.T(Strings.DataCompareKeysTruncated);
        Append(Environment.NewLine + shown + Environment.NewLine + Environment.NewLine, Color.Gainsboro);
    }

    /// <summary>
    /// Null while the current comparison is unsaved or was generated by NewComparison or OpenTable.
    /// </summary>
    private string? GetCurrentPresetFile() => _presetFile;

    /// <summary>Deletes any temp divergent-keys files from the last compare and clears the reference.</summary>
    private void DeleteKeysTemp()
    {
        // Also called when no compare has run, with _keysBase null; the key buttons are turned off
        // along with the reference.
        DivergentKeysFile.DeleteTemp(_keysBase);
        _keysBase = null;
        _btnKeysNotInSource.Enabled = false;
        _btnKeysNotInTarget.Enabled = false;
    }

    protected override void Dispose(bool disposing)
    {
        // Removes the last run's key temp files when the panel is disposed.
        if (disposing) DivergentKeysFile.DeleteTemp(_keysBase);
        base.Dispose(disposing);
    }

    private void ExportReport()
    {
        var op = _lastOp;
        var result = _lastResult;
        if (op == null || result == null) return;

        // Strips file-name-invalid characters from the destination name and uses the default name
        // if nothing is left.
        var baseName = new string(op.DestTableNameOrDefault.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        using var dlg = new SaveFileDialog
        {
            Filter = L.T(Strings.DataCompareReportFilter),
            FileName = Strings.DataCompareReportFile + (baseName.Length == 0 ? Strings.DataCompareReportDefaultName : baseName) + ".html",
            DefaultExt = "html",
            AddExtension = true
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // The extension the user ends up with picks the format: .csv writes CSV with a UTF-8
            // BOM; anything else writes HTML without a BOM and opens it in the shell.
            if (string.Equals(Path.GetExtension(dlg.FileName), ".csv", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllText(dlg.FileName,
                    CompareReport.ToCsv(op, result, DateTime.Now),
                    new System.Text.UTF8Encoding(true));
            }
            else
            {
                File.WriteAllText(dlg.FileName,
                    CompareReport.ToHtml(op, result, DateTime.Now, _lastLabels.Source, _lastLabels.Target),
                    new System.Text.UTF8Encoding(false));
                // A failure to open the saved report is ignored; the file is already written.
                try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
            }
            Log(L.T(Strings.DataCompareReportSaved, dlg.FileName), false);
        }
        catch (Exception ex) { Log(ex.Message, true); }
    }

    // --- Presets -------------

    /// <summary>Where the user's preset files live and default to — part of the shared data directory.</summary>
    private static string PresetsDir()
    {
        // Creates the folder on every call; Directory.CreateDirectory does nothing if it already
        // exists.
        var dir = Path.Combine(AppDataDir.Root, Strings.PresetsFolder);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Starts a new comparison: keeps the selected profiles and clears everything else.</summary>
    private void NewComparison()
    {
        // Ignored while a run is in flight; profiles and environments are read from the current
        // controls before ApplyPreset clears the rest.
        if (_cts != null) return;
        var current = BuildPreset();
        // Clearing the path means schedule copies and later saves treat this as a new, unsaved
        // comparison.
        _presetFile = null;
        var preset = new DataComparePreset
        {
            Source = new SourceEndpointConfig
            {
                SourceProfile = current.Source.SourceProfile,
                Environment = current.Source.Environment,
            },
            Target = new TargetEndpointConfig
            {
                TargetProfile = current.Target.TargetProfile,
                Environment = current.Target.Environment,
            },
        };
        ApplyPreset(preset);
        StatusChanged?.Invoke(L.T(Strings.DataComparePresetCleared));
    }

    /// <summary>Opens an existing preset file and loads it as the current comparison.</summary>
    private void OpenPreset()
    {
        if (_cts != null) return; // a run in flight must finish first
        using var dlg = new OpenFileDialog { Filter = L.T(Strings.DataComparePresetFilter), InitialDirectory = PresetsDir() };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            ApplyPreset(DataComparePreset.Load(dlg.FileName));
            // The path is kept only after the preset loads and applies, so a failed load keeps the
            // previous file.
            _presetFile = dlg.FileName;
            Log(L.T(Strings.DataCompareOpenOk, Path.GetFileName(dlg.FileName)), false);
        }
        catch (Exception ex) { Log(ex.Message, true); }
    }

    /// <summary>Opens the given preset file without a dialog.</summary>
    public void OpenPresetFile(string file)
    {
        // Same as OpenPreset without the dialog, and equally ignored while a compare runs.
        if (_cts != null) return;
        try
        {
            ApplyPreset(DataComparePreset.Load(file));
            _presetFile = file;
            Log(L.T(Strings.DataCompareOpenOk, Path.GetFileName(file)), false);
        }
        catch (Exception ex) { Log(ex.Message, true); }
    }

    /// <summary>
    /// Loads a comparison for one replicated table pair; the result is left unsaved.
    /// </summary>
    public void OpenTable(ConnectionProfile source, ConnectionProfile target, ReplicatorTable t)
    {
        // Builds a table-to-table preset from the replicated table, with the target object name
        // from ReplicatorRun.TargetName and empty environments stored as null.
        if (_cts != null) return;
        var preset = new DataComparePreset
        {
            Source = new SourceEndpointConfig
            {
                SourceProfile = source.Name,
                Environment = GetEnvironmentOrNull(source),
                SourceType = Strings.SourceTable,
                Object = t.Table,
                Key = t.Key,
            },
            Target = new TargetEndpointConfig
            {
                TargetProfile = target.Name,
                Environment = GetEnvironmentOrNull(target),
                TargetType = Strings.SourceTable,
                Object = ReplicatorRun.TargetName(t),
                Key = t.TargetKey,
            },
        };
        ApplyPreset(preset);
        _presetFile = null; // unsaved generated comparison
    }

    /// <summary>
    /// Proposes a file name from the target object, otherwise the source object, otherwise the
    /// default name, skipping a side set to Query; for example a Query target with source table
    /// Orders gives Orders plus the preset extension.
    /// </summary>
    private void SavePreset()
    {
        var preset = BuildPreset();
        var baseName = new string((_target.Kind != SourceKind.Query && !string.IsNullOrWhiteSpace(_target.ObjectName)
            ? _target.ObjectName
            : _source.Kind != SourceKind.Query && !string.IsNullOrWhiteSpace(_source.ObjectName)
                ? _source.ObjectName
                : DataComparePresetOption.Name).Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()) + DataComparePresetOption.FileExtension;
        using var dlg = new SaveFileDialog
        {
            Filter = L.T(Strings.DataComparePresetFilter),
            InitialDirectory = PresetsDir(),
            FileName = baseName,
            DefaultExt = DataComparePresetOption.Extension,
            AddExtension = true
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            preset.Save(dlg.FileName);
            _presetFile = dlg.FileName;
            Log(L.T(Strings.DataCompareSaveOk, Path.GetFileName(dlg.FileName)), false);
        }
        catch (Exception ex) { Log(ex.Message, true); }
    }

    /// <summary>Applies a Comparison Preset — shared tail of new, file open and quick-open.</summary>
    private void ApplyPreset(DataComparePreset p)
    {
        // Selects profiles by environment and raw profile value, then sets each field; a type name
        // that fails to parse falls back to Table.
        _source.SelectProfileByIdentity(p.Source.Environment, p.Source.RawProfile);
        _target.SelectProfileByIdentity(p.Target.Environment, p.Target.RawProfile);
        _source.Kind = Enum.TryParse<SourceKind>(p.Source.TypeName, ignoreCase: true, out var sk) ? sk : SourceKind.Table;
        _source.ObjectName = p.Source.Object ?? "";
        _source.Query = p.Source.Query ?? "";
        _source.KeyColumn = p.Source.Key ?? "";
        _source.ApplyWhere = p.ApplyWhere;
        _source.Where = p.Where ?? "";
        _target.Kind = Enum.TryParse<SourceKind>(p.Target.TypeName, ignoreCase: true, out var tk) ? tk : SourceKind.Table;
        _target.ObjectName = p.Target.Object ?? "";
        _target.Query = p.Target.Query ?? "";
        _target.KeyColumn = p.Target.Key ?? "";
        _chkValues.Checked = p.CompareValues;
        // An empty mapping list counts as none.
        _mappings = p.ColumnMappings is { Count: > 0 } ? p.ColumnMappings : null;
        // Computed after every picker field above is set, so the loaded mappings belong to the
        // pair this preset describes.
        _mappingFor = _mappings == null ? null : MappingFor();
        _log.Clear();
        // The applied preset becomes a fresh current comparison: the last compare's results and keys go.
        _lastOp = null;
        _lastResult = null;
        // Also disables both key buttons and deletes the previous run's key files.
        DeleteKeysTemp();
        _btnReport.Enabled = false;
        // The summary label is reset, or shows how many columns the loaded mappings map.
        _lblSummary.Text = _mappings == null ? "" : L.T(Strings.DataCompareMappingSet, _mappings.Count(m => m.IsMapped));
    }

    /// <summary>Reads every control into a preset.</summary>
    private DataComparePreset BuildPreset() => new()
    {
        Source = new SourceEndpointConfig
        {
            SourceProfile = _source.SelectedProfile?.Name,
            Environment = _source.SelectedProfile?.Environment is { Length: > 0 } env ? env : null,
            SourceType = _source.Kind.ToString(),
            Object = string.IsNullOrWhiteSpace(_source.ObjectName) ? null : _source.ObjectName,
            Query = string.IsNullOrWhiteSpace(_source.Query) ? null : _source.Query,
            Key = string.IsNullOrWhiteSpace(_source.KeyColumn) ? null : _source.KeyColumn,
        },
        Target = new TargetEndpointConfig
        {
            TargetProfile = _target.SelectedProfile?.Name,
            Environment = _target.SelectedProfile?.Environment is { Length: > 0 } env2 ? env2 : null,
            TargetType = _target.Kind.ToString(),
            Object = string.IsNullOrWhiteSpace(_target.ObjectName) ? null : _target.ObjectName,
            Query = string.IsNullOrWhiteSpace(_target.Query) ? null : _target.Query,
            Key = string.IsNullOrWhiteSpace(_target.KeyColumn) ? null : _target.KeyColumn,
        },
        ApplyWhere = _source.ApplyWhere,
        Where = string.IsNullOrWhiteSpace(_source.Where) ? null : _source.Where,
        CompareValues = _chkValues.Checked,
        ColumnMappings = _mappingFor == MappingFor() && _mappings is { Count: > 0 } ? _mappings : null,
    };

    /// <summary>
    /// Treats an empty environment as null, the same rule BuildPreset uses for picker profiles.
    /// </summary>
    internal static string? GetEnvironmentOrNull(ConnectionProfile profile) =>
        profile.Environment is { Length: > 0 } environment ? environment : null;
}
