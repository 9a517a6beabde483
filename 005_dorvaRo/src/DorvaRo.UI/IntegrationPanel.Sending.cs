/*
 * Runs the integration panel's send actions on the UI thread: loading a retry list from disk,
 * running a full, sampled, resumed or retry-only send, and probing the destination. Each entry
 * point returns at once while IsBusy is set. Sends and tests wrap their work in
 * SetRunningState(true) and SetRunningState(false), so the panel is locked only while a run is in
 * flight. SendSampleAsync checks the license and the definition, asks for confirmation, runs the
 * send on a thread-pool task through ProgressReporter and ProgressContext, logs the outcome and
 * then writes a history record. RetryFailedAsync passes a loaded SendRetryList into
 * SendSampleAsync with a sample of 0.
 */
using System.Drawing;
using System.Text.Encodings.Web;
using System.Text.Json;
using App.Buttons;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using IoPath = System.IO.Path;

namespace DorvaRo.UI;

public sealed partial class IntegrationPanel
{
    private async Task RetryFailedAsync()
    {
        if (IsBusy)
        {
            return;
        }
        // Null lets the dialog use its default folder when the run-log directory does not exist
        // yet.
        string initial = System.IO.Directory.Exists(WorkDirs.RunLogs) ? WorkDirs.RunLogs : null;
        // When an earlier send produced an error report, the dialog opens on that file, so
        // retrying the latest failures needs no browsing.
        using var dialog = new OpenFileDialog
        {
            Title = L.T("integration.retry.title"),
            Filter = L.T("integration.retry.filter"),
            InitialDirectory = _lastErrorFile is null ? initial : IoPath.GetDirectoryName(_lastErrorFile),
            FileName = _lastErrorFile is null ? string.Empty : IoPath.GetFileName(_lastErrorFile),
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }

        SendRetryList retry;
        // Only file-access and format errors are shown to the user here; any other exception from
        // Load propagates.
        try
        {
            retry = SendRetryList.Load(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            UiBuilders.ShowError(this, ex.Message);
            return;
        }

        // An empty list is reported here and no run is started.
        if (retry.Count == 0)
        {
            UiBuilders.ShowError(this, L.T("integration.retry.empty"));
            return;
        }

        // A sample of 0 with a non-null list sends only the listed records and skips the resume
        // prompt.
        await SendSampleAsync(0, retry);
    }

    /// <summary>One full or sampled send. <paramref name="sample"/> &gt; 0 sends that many;
    /// a non-null <paramref name="retry"/> sends only the records listed in it.</summary>
    private async Task SendSampleAsync(int sample, SendRetryList retry)
    {
        if (IsBusy)
        {
            return;
        }
        // An activated license that lacks the SendData capability gets the "license required"
        // message, and an unactivated one gets the invalid-license message.
        if (!_license.Current.Allows(Capability.SendData))
        {
            UiBuilders.ShowError(this, L.T(_license.Current.IsActivated ? "nav.license.required" : "license.invalid"));
            return;
        }

        var definition = BuildDefinition2();
        // All validation errors are joined one per line into a single dialog, and nothing is sent.
        var errors = _service.Validate(definition);
        if (errors.Count > 0)
        {
            UiBuilders.ShowError(this, string.Join(Environment.NewLine, errors));
            return;
        }

        // Resume applies only to a fresh full run (no sample override, no retry list).
        long resumeSkip = 0;
        IntegrationResumeMode? resume = null;
        if (sample == 0 && retry is null
            && _service.PendingResume(definition) is { } prior)
        {
            // A null mode means the user dismissed the prompt, so the send is abandoned.
            if (PromptResumeMode(prior) is not { } mode)
            {
                return;
            }
            resume = mode;
            if (mode == IntegrationResumeMode.Continue)
            {
                // With a checkpoint Handled of 499, resumeSkip becomes 500 and the confirmation
                // reports that count. Other modes leave resumeSkip at 0, so the scope falls
                // through to the full-run text.
                resumeSkip = prior.Checkpoint.Handled + 1;
            }
        }

        // Scope precedence is retry list first, then sample size, then resume, then a full run.
        string scope = retry is not null
            ? L.T("integration.confirm.scope.retry", retry.Count.ToString("N0"), IoPath.GetFileName(retry.FilePath))
            : sample > 0
                ? L.T("integration.confirm.scope.sample", sample)
                : resumeSkip > 0
                    ? L.T("integration.confirm.scope.resume", resumeSkip)
                    : L.T("integration.confirm.scope.full");
        string destination = _cboDestKind.Text ?? string.Empty;
        // Cancel is the default button, so pressing Enter does not start a send.
        if (MessageBox.Show(
                FindForm(),
                $"{scope}{Environment.NewLine}{destination}{Environment.NewLine}{L.T("integration.confirm.warning")}",
                L.T("confirm"),
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.OK)
        {
            return;
        }

        SetRunningState(true);
        IntegrationRunResult result = null;
        // Full and resumed runs leave total null, so progress is reported without a known target.
        long? total = sample > 0 ? sample : retry?.Count; // an exact target when known
        DateTime lastStats = DateTime.MinValue;
        string detail = (sample > 0 ? L.T("integration.counter.rows") + ": " + sample : L.T("confirm")) + " " + destination;
        ReportProgress(new IntegrationProgress(0, 0, 0, 0, 0, 0, null, false), total, detail);
        try
        {
            AppendLog(L.T("integration.detail.starting", sample > 0 ? L.T("integration.counter.rows") + ": " + sample : L.T("confirm")), Color.LightSkyBlue);
            // Progress<T> is created here on the UI thread, so the reporter's callbacks from the
            // background run are posted back to this thread.
            var reporter = new ProgressReporter { Owner = this, lastStats = lastStats, total = total, detail = detail, definition = definition, sample = sample, resume = resume, retry = retry };
            var run = new ProgressContext { Reporter = reporter, progress = new Progress<IntegrationProgress>(reporter.ReportProgress) };
            // The send runs on the thread pool so the form stays responsive while progress
            // arrives.
            result = await Task.Run(run.RunAsync);
            // A run that writes no error report keeps the previous path, so the retry dialog still
            // points at the last one.
            _lastErrorFile = result.ErrorLogPath ?? _lastErrorFile;
            ReportProgress(new IntegrationProgress(
                result.Read,
                result.Invalid,
                result.Confirmed,
                result.Rejected,
                result.Unknown,
                result.NotSent,
                null,
                false), total, detail);
            // Rate is confirmed rows per second, for example 1200 confirmed in 60 s gives 20. A
            // zero duration yields null instead of dividing by zero.
            _runStatus = _runStatus with
            {
                Cancelled = result.Cancelled,
                Failed = !result.Success && !result.Cancelled,
                RowsPerSecond = result.Duration.TotalSeconds > 0 ? result.Confirmed / result.Duration.TotalSeconds : null,
            };
            AppendLog(
                (result.Success ? L.T("ok") + " " : L.T("status.error") + " ") + result.Message,
                result.Success ? Color.LightGreen
                    : result.Cancelled ? Color.Orange : Color.OrangeRed);
            AppendLog(L.T("integration.result.duration", result.Duration.TotalSeconds.ToString("F1"), result.Duration.TotalSeconds > 0 ? (result.Confirmed / result.Duration.TotalSeconds).ToString("F1") : "-"), Color.Gainsboro);
            if (result.ErrorLogPath is not null)
            {
                AppendLog(L.T("integration.result.errorReport", result.ErrorLogPath), Color.Gainsboro);
            }
            if (result.LogPath is not null)
            {
                AppendLog(L.T("integration.result.logTo", result.LogPath), Color.Gainsboro);
            }
        }
        finally
        {
            // With no result and no cancellation request, the run threw, so it is marked failed.
            // The exception still propagates after the panel is unlocked.
            if (result is null && _cts?.IsCancellationRequested != true)
            {
                _runStatus = _runStatus with { Failed = true };
            }
            SetRunningState(false);
        }
        // History is written only after the panel is unlocked and only when the run returned a
        // result.
        if (result is not null)
        {
            try
            {
                // File sources record their source kind and file name, while database sources
                // record the profile and object name, with views under a generic label. Metrics
                // packs every counter as key:value pairs separated by semicolons.
                await _history.AppendAsync(new SyncRunRecord
                {
                    Kind = RunKind.Integration,
                    SourceProfile = definition.Source.Kind != IntegrationSourceKind.Database
                        ? definition.Source.Kind.ToString()
                        : definition.Source.ProfileName,
                    SourceTable = definition.Source.Kind != IntegrationSourceKind.Database
                        ? IoPath.GetFileName(definition.Source.FilePath)
                        : definition.Source.ObjectKind == SourceKind.View ? L.T("common.view") : definition.Source.ObjectName,
                    TargetProfile = definition.Destination.Kind.ToString(),
                    Success = result.Success,
                    Cancelled = result.Cancelled,
                    TotalRecords = result.Read,
                    Inserted = result.Confirmed,
                    DurationSeconds = result.Duration.TotalSeconds,
                    Message = result.Message,
                    Metrics = $"confirmed:{result.Confirmed};invalid:{result.Invalid};rejected:{result.Rejected};unknown:{result.Unknown};notsent:{result.NotSent}",
                });
            }
            catch (IOException)
            {
                // History is best-effort and must not mask the completed send.
            }
        }
    }

    private async Task TestDestinationAsync()
    {
        if (IsBusy)
        {
            return;
        }
        // Unlike a send, the test skips the license check and validation.
        var definition = BuildDefinition2();
        SetRunningState(true);
        try
        {
            try
            {
                AppendLog(L.T("integration.detail.testing"), Color.Gainsboro);
                // The returned string is shown in the success line as the usable destination.
                string database = await _service.TestDestinationAsync(definition, _cts.Token);
                AppendLog(L.T("ok") + " " + L.T("integration.result.destinationUsable", database), Color.LightGreen);
            }
            catch (IntegrationConfigException ex)
            {
                UiBuilders.ShowError(this, ex.Message);
            }
            catch (OperationCanceledException)
            {
                AppendLog(L.T("integration.result.cancelled"), Color.Orange);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                AppendLog(L.T("status.error") + " " + L.T("integration.result.destinationFailed", ex.Message), Color.OrangeRed);
            }
        }
        finally
        {
            SetRunningState(false);
        }
    }
}
