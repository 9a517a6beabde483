/*
 * Drives the integration panel's dialog-based actions: picking a source file or folder, importing
 * a model file and matching it against the read source fields, filling or de-identifying mapping
 * rows, previewing one record against the grid, asking how to resume a send, and reporting run
 * progress. These steps share the mapping grid, `_sourceFields`, `_previewItems`/`_previewIndex`,
 * `_cts` and `_runStatus`. A null `_cts` means no run is in progress. `SetRunningState` creates or
 * disposes `_cts` before calling `ApplyLicenseGate`, which reads it to enable the run buttons.
 * Grid rewrites end with `ResetPreview`, so preview values never describe an older mapping.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using App.Buttons;
using DorvaRo.Application.Services.Health;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;

namespace DorvaRo.UI;

public sealed partial class IntegrationPanel
{
    /// <summary>
    /// In health mode, input index 1 opens a folder picker and any other index opens an HL7 file
    /// picker. Otherwise the filter follows the source kind, and an Excel choice loads its sheet
    /// names.
    /// </summary>
    private void BrowseSourceFile()
    {
        if (_health)
        {
            // Dwie przeglądarki pod jednym przyciskiem — tryb wejścia z listy.
            if (_cboHlInput.SelectedIndex == 1)
            {
                using var dir = new FolderBrowserDialog { SelectedPath = _txtFile.Text };
                if (dir.ShowDialog(FindForm()) == DialogResult.OK) _txtFile.Text = dir.SelectedPath;
                return;
            }

            using var dlg = new OpenFileDialog { Filter = S.hl7_filter };
            if (dlg.ShowDialog(FindForm()) == DialogResult.OK) _txtFile.Text = dlg.FileName;
            return;
        }

        var kind = (IntegrationSourceKind)_cboSourceKind.SelectedIndex;
        var isQualitySample = kind == IntegrationSourceKind.Json;
        using var file = new OpenFileDialog
        {
            Filter = kind == IntegrationSourceKind.Excel ? S.excel_filter
                     : isQualitySample ? S.json_filter
                     : S.input_filter,
        };
        if (file.ShowDialog(FindForm()) != DialogResult.OK) return;
        _txtFile.Text = file.FileName;

        if (kind == IntegrationSourceKind.Excel)
        {
            try
            {
                // Items are cleared before reading, so if `Sheets` throws, the combo is left empty
                // rather than showing the previous workbook's sheets.
                _cboSheet.Items.Clear();
                _cboSheet.Items.AddRange(ExcelRecordReader.Sheets(file.FileName).Cast<object>().ToArray());
                if (_cboSheet.Items.Count > 0) _cboSheet.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                UiBuilders.ShowError(this, ex.Message);
            }
            return;
        }

        // For kinds other than Excel and Json, the JSON-lines box is set from the extension and
        // cleared for any other extension. For example, "data.NDJSON" lowercases to ".ndjson" and
        // ticks it, while ".json" unticks it.
        if (!isQualitySample)
            _chkJsonLines.Checked = Path.GetExtension(file.FileName).ToLowerInvariant() is ".jsonl" or ".ndjson";
    }

    /// <summary>
    /// Switches the input selector to a fixed entry (2 in health mode, 0 otherwise) and then
    /// selects the profile in `_dbSource` by its Id.
    /// </summary>
    public void SetSource(ConnectionProfile profile)
    {
        if (_health)
            _cboHlInput.SelectedIndex = 2;
        else
            _cboSourceKind.SelectedIndex = 0;
        _dbSource.SelectProfileById(profile.Id);
    }

    public void RefreshLicenseGate() => ApplyLicenseGate();

    /// <summary>
    /// Run, sample and retry are enabled only when the license grants the mode's capability and
    /// `_cts` is null. The tooltip is set only when blocked: an activated license gets the
    /// "required" text and a non-activated one gets the "expired" text.
    /// </summary>
    private void ApplyLicenseGate()
    {
        var allowed = _license.Current.Allows(_health ? Capability.HealthData : Capability.SendData);
        var idle = _cts is null;
        _btnRun.Enabled = _btnSample.Enabled = _btnRetry.Enabled = allowed && idle;
        if (!allowed)
            _tips.SetToolTip(_btnRun, L.T(_license.Current.IsActivated ? S.qual_license_required : S.qual_license_expired));
    }

    private void ImportModelFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = L.T(S.intg_import_model),
            Filter = S.intg_model_filter,
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        // Import is two-pass: the first parse uses no schema. If the text lists schemas, the user
        // picks one and the text is parsed again with it, and cancelling the picker abandons the
        // import. Only I/O, format and access errors are shown here; other exceptions propagate.
        ModelImport.Result result;
        try
        {
            var text = File.ReadAllText(dlg.FileName);
            result = ModelImport.FromText(text, null);
            if (result.Schemas.Count > 0)
            {
                var schema = PickSchema(result.Schemas);
                if (schema is null) return;
                result = ModelImport.FromText(text, schema);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            UiBuilders.ShowError(this, ex.Message);
            return;
        }

        if (result.Fields.Count == 0)
        {
            UiBuilders.ShowError(this, L.T(S.intg_import_no_fields));
            return;
        }

        // Committing any pending cell edit first makes the row check and the later `Rows.Clear`
        // act on committed values. The confirmation appears only when real rows exist, not just
        // the new-row placeholder.
        _grid.EndEdit();
        if (_grid.Rows.Cast<DataGridViewRow>().Any(row => !row.IsNewRow)
            && MessageBox.Show(FindForm(), L.T(S.intg_import_replace, result.Fields.Count), L.T(S.intg_import_model),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;

        // Source names are keyed by `NormalizeKey`. Names that normalize to the same key keep the
        // first one.
        var sourceByKey = _sourceFields
            .GroupBy(field => NormalizeKey(field.Name))
            .ToDictionary(group => group.Key, group => group.First().Name);
        _grid.Rows.Clear();
        var matched = 0;
        foreach (var map in result.Fields)
        {
            // Takes the segment after the last dot: "patient.name.family" gives "family", and a
            // target without dots gives the whole string, since -1 + 1 = 0. The leaf is tried
            // first, then the full target. Unmatched maps are still added with their imported
            // Source.
            var leaf = map.Target.Substring(map.Target.LastIndexOf('.') + 1);
            if (sourceByKey.TryGetValue(NormalizeKey(leaf), out var source)
                || sourceByKey.TryGetValue(NormalizeKey(map.Target), out source))
            {
                map.Source = source;
                matched++;
            }
            AddFieldMapRow(map);
        }

        ResetPreview();
        AppendLog(L.T(S.intg_import_done, result.Fields.Count, result.Kind, Path.GetFileName(dlg.FileName), matched), Color.LightGreen);
        foreach (var note in result.Notes)
            AppendLog(S.intg_import_note_prefix + note, Color.Orange);
    }

    /// <summary>
    /// Modal picker with a filter box over a list. It returns the selected text on OK, or null on
    /// cancel or when nothing is selected.
    /// </summary>
    private string? PickSchema(IReadOnlyList<string> schemas)
    {
        using var form = new Form
        {
            Text = L.T(S.intg_pick_schema),
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(420, 520),
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            Font = Font,
            Padding = new Padding(10),
        };
        var filter = new TextBox { Dock = DockStyle.Top, PlaceholderText = L.T(S.intg_pick_schema_filter) };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        filter.TextChanged += (_, _) => PopulateList();
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 42,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 8, 0, 0),
        };
        var ok = new Button { Text = L.T(S.btn_ok), DialogResult = DialogResult.OK, Width = 100 };
        var cancel = new Button { Text = L.T(S.btn_cancel), DialogResult = DialogResult.Cancel, Width = 100 };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        list.DoubleClick += (_, _) =>
        {
            if (list.SelectedItem is not null) form.DialogResult = DialogResult.OK;
        };
        // The Fill list is added first so it is docked last and takes the space left after the
        // bottom buttons, the top filter and the spacer panel between them.
        form.Controls.Add(list);
        form.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6 });
        form.Controls.Add(filter);
        form.Controls.Add(buttons);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        PopulateList();
        return form.ShowDialog(FindForm()) == DialogResult.OK ? list.SelectedItem?.ToString() : null;

        // Re-run on every filter change; it reselects the first match so OK always has an item
        // while any schema matches.
        void PopulateList()
        {
            list.Items.Clear();
            list.Items.AddRange(schemas.Where(MatchesFilter).Cast<object>().ToArray());
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }

        // This is a case-insensitive substring test on the trimmed text; an empty filter matches
        // every schema.
        bool MatchesFilter(string schema) => schema.Contains(filter.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds one row per read source field. In health mode the target comes from
    /// `Hl7Fields.TargetName`; otherwise it copies the source name. Without `replace`, rows are
    /// appended after existing ones.
    /// </summary>
    private void PopulateMappings(bool replace)
    {
        if (_sourceFields.Count == 0)
        {
            UiBuilders.ShowError(this, L.T(S.intg_no_source_fields));
            return;
        }

        if (replace) _grid.Rows.Clear();
        foreach (var field in _sourceFields)
        {
            AddFieldMapRow(new IntegrationFieldMap
            {
                Source = field.Name,
                Target = _health ? Hl7Fields.TargetName(field.Name) : field.Name,
                Type = field.SuggestedType,
            });
        }
        ResetPreview();
    }

    /// <summary>The secret of an hmac transform already set in a row, so every de-identified field shares it.</summary>
    private static readonly Regex HmacSecret = new(@"hmac\(([^)]*)\)", RegexOptions.IgnoreCase);

    /// <summary>
    /// A null transform cell is matched as an empty string, which gives an unsuccessful match.
    /// </summary>
    private static Match MatchUnit(DataGridViewRow row) =>
        HmacSecret.Match(row.Cells[S.intg_col_transform].Value?.ToString() ?? string.Empty);

    private void DeidentifyEmptyTargets()
    {
        _grid.EndEdit();
        // Reuses the secret of the first row whose transform contains `hmac(...)`: for example
        // "HMAC(ab12)" gives "ab12", since matching ignores case. Without one, it uses 8 random
        // bytes as 16 lowercase hex characters.
        var salt = _grid.Rows.Cast<DataGridViewRow>()
                       .Select(MatchUnit)
                       .FirstOrDefault(match => match.Success)?.Groups[1].Value
                   ?? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        var filled = 0;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            // Only rows with a blank transform are filled. Rows for which `DeidentifyTransform`
            // returns null are left unchanged and not counted.
            if ((row.Cells[S.intg_col_transform].Value?.ToString() ?? string.Empty).Trim().Length > 0) continue;
            var transform = Hl7Fields.DeidentifyTransform(row.Cells[S.intg_col_source].Value?.ToString()?.Trim() ?? string.Empty, salt);
            if (transform is null) continue;
            row.Cells[S.intg_col_transform].Value = transform;
            filled++;
        }

        AppendLog(
            filled > 0 ? L.T(S.intg_deidentify_done, filled) : L.T(S.intg_deidentify_none),
            filled > 0 ? Color.LightGreen : Color.Orange);
    }

    private void ResetPreview()
    {
        // Returns early when nothing is previewed, so calling this after every grid change costs
        // little.
        if (_previewItems.Count == 0) return;
        _previewItems = [];
        _preview.SetPlain(L.T(S.intg_idle), wrap: true);
        _lblPreview.Text = string.Empty;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            row.Cells[S.intg_col_preview].Value = string.Empty;
            row.Cells[S.intg_col_preview].Style.ForeColor = Color.Empty;
        }
    }

    private void ShowPreviewItem(int index)
    {
        if (_previewItems.Count == 0) return;
        // Clamps into range: index 7 with 5 items shows item 4, and a negative index shows item 0.
        _previewIndex = Math.Clamp(index, 0, _previewItems.Count - 1);
        var item = _previewItems[_previewIndex];
        _lblPreview.Text = L.T(S.intg_preview_position, item.RecordNumber, _previewItems.Count);
        if (item.PayloadJson is not null)
            _preview.SetCode(item.PayloadJson, CodeLang.JavaScript);
        else
            _preview.SetPlain(S.intg_error_mark + string.Join(Environment.NewLine + S.intg_error_mark, item.Errors), wrap: true);

        var payload = item.PayloadJson is null ? null : JsonNode.Parse(item.PayloadJson);
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var target = row.Cells[S.intg_col_target].Value?.ToString()?.Trim() ?? string.Empty;
            // The error for a row is the first one starting with its target.
            // `Substring(target.Length + 1)` skips the target and one separator character, so
            // "a.b: required" with target "a.b" shows "required".
            var error = item.Errors.FirstOrDefault(e => e.StartsWith(target, StringComparison.Ordinal));
            var cell = row.Cells[S.intg_col_preview];
            // Rows whose enabled cell is not exactly boolean true show nothing.
            if (row.Cells[S.intg_col_enabled].Value is not true)
            {
                cell.Value = string.Empty;
            }
            else if (error is not null)
            {
                cell.Value = S.intg_error_mark + error.Substring(target.Length + 1).Trim();
                cell.Style.ForeColor = Color.Firebrick;
            }
            else
            {
                var node = payload;
                // Walks the dotted target through nested objects; a missing key or a non-object on
                // the path yields null.
                foreach (var part in target.Split('.', StringSplitOptions.RemoveEmptyEntries))
                    node = node is JsonObject obj ? obj[part] : null;
                // With no payload (an errored record), a missing value shows empty, otherwise the
                // missing mark. Scalars use `ToString`, so strings appear unquoted, and objects or
                // arrays show as JSON text.
                cell.Value = node is null
                    ? payload is null ? string.Empty : S.intg_preview_missing
                    : node is JsonValue ? node.ToString() : node.ToJsonString();
                cell.Style.ForeColor = Color.Empty;
            }
        }
    }

    /// <summary>
    /// Returns Continue, FromStart, or null when the user cancels or closes the box.
    /// </summary>
    private IntegrationResumeMode? PromptResumeMode(SendResumeInfo info)
    {
        var checkpoint = info.Checkpoint;
        var text = L.T(S.intg_resume_text, checkpoint.SavedUtc.ToLocalTime(), checkpoint.Handled,
            checkpoint.LastKey is null ? string.Empty : L.T(S.intg_resume_last_key, checkpoint.LastKey));
        // The in-flight range is mentioned only when records beyond `Handled` were sent without a
        // recorded outcome.
        if (checkpoint.InFlightTo > checkpoint.Handled)
            text += S.intg_resume_separator + L.T(S.intg_resume_in_flight, checkpoint.InFlightFrom, checkpoint.InFlightTo);
        if (info.MappingChanged)
            text += S.intg_resume_separator + L.T(S.intg_resume_mapping_changed);
        if (!info.CanContinue)
            text += S.intg_resume_separator + L.T(info.Block == SendResumeBlock.SourceChanged ? S.intg_resume_blocked_source : S.intg_resume_blocked);

        // A message box with the same choices: Yes continues (only when it can), No starts again, Cancel stops.
        var resume = L.T(S.intg_resume_continue, checkpoint.Handled + 1L);
        var restart = L.T(S.intg_resume_restart);
        var choices = info.CanContinue
            ? L.T("integration.resume.choices", resume, restart)
            : L.T("integration.resume.restartChoice", restart);
        // When continuing is allowed, Yes continues and No restarts. Otherwise OK/Cancel is shown
        // and OK restarts.
        var result = MessageBox.Show(
            FindForm(),
            L.T(S.intg_resume_heading) + S.intg_resume_separator + text + S.intg_resume_separator + choices,
            L.T(S.intg_resume_caption),
            info.CanContinue ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1);
        if (result == DialogResult.Yes) return IntegrationResumeMode.Continue;
        if (result is DialogResult.No or DialogResult.OK) return IntegrationResumeMode.FromStart;
        return null;
    }

    private void ReportProgress(IntegrationProgress progress, long? total, string? detail)
    {
        // A with-expression keeps fields not listed here, such as `Cancelled`. `Processed` counts
        // records read, not sent.
        _runStatus = _runStatus with
        {
            Detail = detail,
            Total = total,
            Processed = progress.Read,
            Extra =
            [
                new KeyValuePair<string, long>(L.T(S.intg_confirmed), progress.Confirmed),
                new KeyValuePair<string, long>(L.T(S.intg_invalid), progress.Invalid),
                new KeyValuePair<string, long>(L.T(S.intg_rejected), progress.Rejected),
                new KeyValuePair<string, long>(L.T(S.intg_unknown), progress.Unknown),
                new KeyValuePair<string, long>(L.T(S.intg_not_sent), progress.NotSent),
            ],
        };
        RunStatusChanged?.Invoke(_runStatus);
    }

    private void SetRunningState(bool running)
    {
        if (running)
        {
            // A fresh token source and status are created for each run, and listeners get the
            // reset status at once.
            _cts = new CancellationTokenSource();
            _runStatus = new RunStatus { Detail = L.T(_health ? S.hl_running : S.intg_running) };
            RunStatusChanged?.Invoke(_runStatus);
        }
        else
        {
            // The cancellation flag is read before disposing `_cts`. A detail still equal to the
            // generic running text is dropped, and the cancel flag is ORed with any already
            // recorded.
            var cancelled = _cts?.IsCancellationRequested ?? false;
            _cts?.Dispose();
            _cts = null;
            var detail = _runStatus.Detail == L.T(_health ? S.hl_running : S.intg_running) ? null : _runStatus.Detail;
            RunStatusChanged?.Invoke(_runStatus with { Detail = detail, Finished = true, Cancelled = _runStatus.Cancelled | cancelled });
        }

        _btnPreview.Enabled = _btnTest.Enabled = _btnReadStructure.Enabled = !running;
        // Must follow the `_cts` update above, because `ApplyLicenseGate` uses `_cts` being null
        // to decide whether run buttons are enabled.
        ApplyLicenseGate();
        StatusChanged?.Invoke(running ? L.T(_health ? S.hl_running : S.intg_running) : L.T(S.status_ready));
    }

    private void AppendLog(string? message, Color color)
    {
        // Null messages and writes after disposal are ignored.
        if (message is null || IsDisposed) return;
        // Moving the selection to the end makes each colour apply to the newly appended text only:
        // a grey timestamp, then the message in its colour.
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = Color.DimGray;
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] ");
        _log.SelectionColor = color;
        _log.AppendText(message + Environment.NewLine);
        _log.ScrollToCaret();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The token source and tooltip component are disposed with the panel.
            _cts?.Dispose();
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }

    private void ResetSession(object? sender, EventArgs e)
    {
        // Feeds `BuildDefinition`'s result back into `LoadDefinition`, then forgets the current
        // file path and clears the log before writing the reset notice.
        LoadDefinition(BuildDefinition());
        _currentFile = null;
        _log.Clear();
        AppendLog(L.T(S.qual_reset), Color.Gainsboro);
    }

    private void OnRetryClick(object? sender, EventArgs e) => OpenDefinition();

    private void OnCancelClick(object? sender, EventArgs e) => SaveDefinition();

    private string? GetCurrentFile() => _currentFile;

    private void LogInfo() => AppendLog(L.T(S.intg_exported), Color.LightSkyBlue);

    private void AlignSampleControl()
    {
        // Centres the numeric box vertically on the sample button: for a 30-pixel button and a
        // 23-pixel box, the top margin is the button's top margin plus 3. A taller box gets no
        // extra offset because of the `Math.Max`. The right margin is fixed at 12.
        _numSample.Margin = new Padding(
            0,
            _btnSample.Margin.Top + Math.Max(
                0,
                (_btnSample.Height - _numSample.Height) / 2),
            12,
            0);
    }

    private void OnLayoutChanged(object? sender, EventArgs e) => AlignSampleControl();
}
