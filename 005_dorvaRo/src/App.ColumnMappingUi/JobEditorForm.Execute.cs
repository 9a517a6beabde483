/*
 * Turns the form into a JobDefinition and acts on it. SaveJob and RunAsync both run Validate on
 * the controls, then Collect, then JobDefinition.Validate, before they write or run anything.
 * RunAsync first checks the license: the Jobs capability, then an online recheck and the
 * maintenance grace period. It then runs the job on a worker thread through JobRunner, with a
 * CancellationTokenSource kept in _cts. Cancel and the FormClosing handler share _cts and
 * _closing, so closing during a run cancels first and closes the form once RunAsync finishes.
 * SetBusy locks the editing controls while a run is in progress.
 */
using App.Buttons;
using DorvaRo.Application.Cli;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using System.IO;

namespace App.ColumnMappingUi;

/// <summary>Creating, saving, executing and cancelling</summary>
internal sealed partial class JobEditorForm
{
    /// <summary>
    /// Reads the controls into a new definition, then the switch overwrites the fields that depend
    /// on type. Shared fields such as Origem are built for every type first; Send and Replicate
    /// then replace Origem with an empty endpoint.
    /// </summary>
    private JobDefinition Collect()
    {
        var job = new JobDefinition
        {
            Nome = _nome.Text.Trim(),
            Tipo = CurrentType,
            Mode = CurrentType == JobType.Sync
                ? JobDefinition.SyncModeNames[Math.Max(0, _mode.SelectedIndex)] : null,
            Origem = Origem(_source, true),
            PageSize = (int)_pageSize.Value,
            Writers = (int)_writers.Value,
            UseTempStaging = _chkTempStaging.Checked,
            AdvanceIdentity = _chkAdvanceIdentity.Checked,
            Postback = CurrentType == JobType.Sync && IsPostbackMode ? _postback : null,
            Ofuscar = _chkOfuscar.Checked && CurrentType != JobType.Status,
            OfuscarCampos = _chkOfuscar.Checked && CurrentType != JobType.Status ? _ofuscarCampos : null,
            AlertEmail = _chkEmail.Checked,
            Email = _email.Text.Split(EmailSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim()).Where(e => e.Length > 0).ToList(),
            AlertWebhook = _chkWebhook.Checked,
            WebhookOk = _chkWebhook.Checked ? NullIfBlank(_hookOk.Text) : null,
            WebhookFail = _chkWebhook.Checked ? NullIfBlank(_hookFail.Text) : null,

            SourceFilePath = _currentFile ?? Path.Combine(_folder, "novo.job.json")
        };

        // Send and Replicate carry only the definition path, with no source endpoint. Export
        // stores format, directory and file. Every other type gets a destination built from the
        // _dest picker, without Where.
        switch (CurrentType)
        {
            case JobType.Send:
                job.Origem = new JobEndpoint();
                job.Integration = _integrationFile.Text.Trim();
                job.MaxRecords = (int)_maxRecords.Value;
                break;
            case JobType.Replicate:
                job.Origem = new JobEndpoint();
                job.Replicator = _integrationFile.Text.Trim();
                break;
            case JobType.Export:
                // Formats is indexed directly because the constructor fills the combo from Formats
                // in the same order.
                job.Format = Formats[_format.SelectedIndex];
                job.Directory = _diretory.Text.Trim();
                job.File = _file.Text.Trim();
                break;
            default:
                job.Destino = Origem(_dest, false);
                // When the destination key is blank, the source key is used.
                if (string.IsNullOrWhiteSpace(job.Destino.Key)) job.Destino.Key = job.Origem.Key;
                break;
        }

        return job;
    }

    /// <summary>Validates the fields required by the selected job type.</summary>
    private bool Validate()
    {
        // Markers from an earlier check are cleared first, because each branch below sets only the
        // errors it finds.
        _errors.SetError(_diretory, string.Empty);
        _errors.SetError(_file, string.Empty);
        _errors.SetError(_integrationFile, string.Empty);
        // Send and Replicate need only a non-blank definition path. Their source and destination
        // pickers are not checked.
        if (CurrentType is JobType.Send or JobType.Replicate)
        {
            if (!string.IsNullOrWhiteSpace(_integrationFile.Text))
                return true;

            _errors.SetError(_integrationFile,
                L.T(L.ERR_REQUIRED, CurrentType == JobType.Send ? L.LBL_INTEGRATION : L.LBL_REPLICATOR));
            Info(L.T(L.JB_FIELDS_INVALID), Color.Orange);
            return false;
        }

        // Every check runs even after one fails, so each invalid field gets its marker in a single
        // pass. Export checks directory and file instead of the destination picker.
        var okSource = _source.ValidateInputs();
        if (CurrentType == JobType.Export)
        {
            if (string.IsNullOrWhiteSpace(_diretory.Text))
            {
                _errors.SetError(_diretory, L.T(L.ERR_REQUIRED, L.JB_EXPORT_DIRECTORY));
                okSource = false;
            }
            if (string.IsNullOrWhiteSpace(_file.Text))
            {
                _errors.SetError(_file, L.T(L.ERR_REQUIRED, L.JB_EXPORT_FILE));
                okSource = false;
            }
        }
        else if (!_dest.ValidateInputs())
        {
            okSource = false;
        }

        if (!okSource)
            Info(L.T(L.JB_FIELDS_INVALID), Color.Orange);
        return okSource;
    }

    /// <summary>
    /// A failure in Collect or JobDefinition.Validate shows a message box and writes nothing. An
    /// unsaved job goes to the jobs folder under its cleaned Nome plus ".job.json", so "Daily/Load"
    /// becomes "DailyLoad.job.json". An open file is overwritten in place even if Nome changed.
    /// </summary>
    private void SaveJob()
    {
        if (!Validate())
            return;

        JobDefinition job;
        try
        {
            job = Collect();
            job.Validate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var path = _currentFile ?? Path.Combine(_folder, Fold(job.Nome ?? L.JB_EXPORT_FILE) + ".job.json");
        var name = Path.GetFileName(path);

        try
        {
            // _currentFile is updated only after the write succeeds. The list is relisted and
            // reselected under _loading, so it shows the saved file without reloading it.
            job.Save(path);
            _currentFile = path;
            ListJobs();
            _loading = true;
            _list.SelectedItem = name;
            _loading = false;
            UpdateCurrentFileLabel();
            Info(L.T(L.JB_SAVED, name), Color.LightGreen);
        }
        catch (Exception ex)
        {
            Info(L.T(L.JB_SAVE_ERROR, ex.Message), Color.OrangeRed);
        }
    }

    /// <summary>
    /// Acts only on a current file that exists, and only after a Yes answer. On success the form
    /// resets to a new job; on failure the file and the form stay as they were.
    /// </summary>
    private void DeleteFile()
    {
        if (_currentFile is null || !File.Exists(_currentFile))
            return;

        if (MessageBox.Show(this, L.T(L.JB_CONFIRM_DELETE, Path.GetFileName(_currentFile)), Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        try { File.Delete(_currentFile); }
        catch (Exception ex)
        {
            Info(L.T(L.JB_DELETE_ERROR, ex.Message), Color.OrangeRed);
            return;
        }

        _currentFile = null;
        ListJobs();
        NewJob();
    }

    private void CopyCli()
    {
        // The command line is built from _currentFile, so an unsaved job is refused with a prompt.
        if (_currentFile is null)
        {
            MessageBox.Show(this, L.T(L.JB_SAVE_FIRST), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            Clipboard.SetText(ScheduleHelper.BuildCommandLine(_currentFile));
            Info(L.T(L.JB_CLI_COPIED), Color.LightSkyBlue);
        }
        catch { /* clipboard can be locked by another application */ }
    }

    /// <summary>
    /// The license checks come before input validation, so a user without a license is stopped
    /// before any form checks run.
    /// </summary>
    private async Task RunAsync()
    {
        // Premium engine job (CLI parity)
        if (!_license.Current.Allows(Capability.Jobs))
        {
            MessageBox.Show(this, L.T(_license.IsActivated ? L.LIC_NEED_JOBS_ACTIVE : L.LIC_NEED_JOBS),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // License state is checked before running.
        string? banner = null;
        if (!_license.Current.UpdatesActive)
        {
            // Recheck online before reporting the maintenance window as expired.
            try
            {
                // The online recheck is limited to CliCommands.LicenseOnlineWait. Any failure,
                // including the timeout, is swallowed.
                using var check = new CancellationTokenSource(CliCommands.LicenseOnlineWait);
                await _license.CheckOnlineAsync(force: false, check.Token);
            }
            catch
            {
                // Best effort: fall through with whatever is already there.
            }
        }

        // Checked a second time because the online recheck may have refreshed _license.Current.
        if (!_license.Current.UpdatesActive)
        {
            // Maintenance expired: runs only while the grace period lasts.
            var i = _license.Current.UpdatesUntilUtc!.Value.ToLocalTime();
            // The expiry is formatted as day/month/year with 24-hour time in the invariant
            // culture, so the message does not depend on the machine's locale.
            var longa = i.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

            // If the grace check does not allow the run, it stops with a warning. Otherwise a
            // banner showing the days left and the maximum days is logged.
            var grace = await _license.UseMaintenanceGraceAsync();
            if (!grace.Allowed)
            {
                MessageBox.Show(this, L.T(L.LIC_MAINTENANCE_EXPIRED_FULL, longa),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            banner = L.T(L.LIC_MAINTENANCE_EXPIRED_JOBS, longa, grace.DaysLeft, grace.MaxDays);
        }

        // When no expiry banner was set, the update window description is used instead. If that is
        // null, no banner is logged.
        banner ??= CliCommands.DescribeUpdateWindow(_license.Current);

        if (!Validate())
            return;

        JobDefinition job;
        try
        {
            job = Collect();
            job.Validate(); // Check having a valid DEST before executing
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // _cts is published so Cancel and Closing can reach it. The local copy lets finally
        // dispose the same source after _cts has been cleared.
        var cts = _cts = new CancellationTokenSource();
        var token = cts.Token;

        SetBusy(true);
        Info($"  {job.Nome} [{job.Tipo}{(job.Tipo == JobType.Sync ? " " + job.Mode : "")}]", Color.White);
        if (banner is not null)
            Info(banner, Color.Orange);
        // Progress<string> is created on the UI thread, so each report from the runner is posted
        // back to that thread before Info writes to the log.
        var progress = new Progress<string>(m => Info(m, Color.Gainsboro));

        try
        {
            // Task.Run moves the runner off the UI thread. The token is also passed to Task.Run,
            // so cancelling before the task starts throws OperationCanceledException.
            var report = await Task.Run(() => _runner.RunAsync(job, progress, token), token);
            // If the runner returns normally after a cancel, the run is still logged as cancelled
            // and its report is not shown.
            if (token.IsCancellationRequested)
                Info(L.T(L.JB_CANCELLED), Color.Orange);
            else
                Info(report.OneLine, report.Success ? Color.LightGreen : Color.OrangeRed);
        }
        catch (OperationCanceledException)
        {
            // no stack on cancellation by user
            Info(L.T(L.JB_CANCELLED), Color.Orange);
        }
        catch (Exception ex)
        {
            Info(L.T(L.JB_RUN_ERROR, ex.Message), Color.OrangeRed);
        }
        finally
        {
            // If Closing turned a close into a cancel, the form closes now. _closing is reset and
            // _cts is already null, so Closing lets this close go through.
            _cts = null;
            cts.Dispose();
            if (_closing)
            {
                _closing = false;
                Close();
            }
            else
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>Requests cancellation, the current job stops at the next check</summary>
    private void Cancel()
    {
        // Repeat presses are ignored. The button stays disabled and relabelled until
        // SetBusy(false) restores it.
        if (_cts is null || _cts.IsCancellationRequested)
            return;
        _btnCancel.Enabled = false;
        _btnCancel.Text = L.T(L.JB_CANCELLING);
        Info(L.T(L.JB_CANCELLING), Color.Orange);
        _cts.Cancel();
    }

    /// <summary>
    /// While a run is active and not yet cancelling, the close is refused and turned into a cancel.
    /// RunAsync's finally block then closes the form.
    /// </summary>
    private void Closing(object? sender, FormClosingEventArgs e)
    {
        if (_cts is null || _cts.IsCancellationRequested)
            return;

        // Cancels and avoids closing while execution is still active
        _closing = true;
        e.Cancel = true;
        Cancel();
    }

    /// <summary>Enables/disables buttons while the job is running</summary>
    private void SetBusy(bool busy)
    {
        // Toolbar actions, the list and both pickers are disabled while busy, and Cancel is the
        // only button left enabled. Its text is reset here after Cancel changed it.
        _btnOpen.Enabled = _btnNew.Enabled = _btnSave.Enabled = _btnDelete.Enabled =
            _btnRun.Enabled = _btnCopy.Enabled = !busy;
        _btnCancel.Enabled = busy;
        _btnCancel.Text = L.T(L.JB_BTN_CANCEL);
        _list.Enabled = !busy;
        _source.SetEnabled(!busy);
        _dest.SetEnabled(!busy);
    }
}
