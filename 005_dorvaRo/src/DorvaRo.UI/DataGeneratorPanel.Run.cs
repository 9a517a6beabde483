/*
 * Runs Verify and Generate. Both make sure a plan exists, rebuild the request from the grid,
 * validate it and paint warnings into the grid. Generate then stops on blocking warnings, checks
 * the target, asks for confirmation before table writes and records the run. It calls
 * DataGenLayoutRun.WriteAsync with a progress reporter and a cancellation token. `_cts` is
 * non-null only during the run, which IsBusy and CancelRunning read. RunStatusChanged gets a
 * status at start, one per progress report and a final one marked Finished.
 */
using System.Diagnostics;
using App.Buttons;
using DorvaRo.Application.Presets;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using DorvaRo.Shared;
using DorvaRo.UI.Controls;

namespace DorvaRo.UI;

public sealed partial class DataGeneratorPanel
{
    private async Task VerifyAsync()
    {
        if (!await EnsureValidatedAsync())
            return;
        if (BuildRequestFromGrid() is not { } request)
            return;

        IReadOnlyList<GenWarning> warnings = _dataGen.Validate(request);
        RefreshWarnings(warnings);
        // With no warnings at all, report success and stop.
        if (warnings.Count == 0)
        {
            Log(L.T(S.dg_verify_ok), Color.LightGreen);
            return;
        }
        foreach (var w in warnings)
            Log($"   [{(w.Blocking ? "NG" : "WARN")}] {w.ColumnName} — {w.Message}",
                w.Blocking ? Color.OrangeRed : Color.Orange);
    }

    private async Task GenerateAsync()
    {
        if (!await EnsureValidatedAsync())
            return;
        if (BuildRequestFromGrid() is not { } request)
            return;

        IReadOnlyList<GenWarning> warnings = _dataGen.Validate(request);
        RefreshWarnings(warnings);
        // Only blocking warnings stop the run; the others were already shown in the grid.
        if (warnings.Any(w => w.Blocking))
        {
            foreach (var w in warnings.Where(w => w.Blocking))
                Log(TxtGlyph.Ng + " " + w.ColumnName + " — " + w.Message, Color.OrangeRed);
            Rowsmessage(L.T(S.dg_blocking), error: true);
            return;
        }

        bool toTable = _rbToTable.Checked;
        ConnectionProfile? target = _cboTargetConn.SelectedProfile;
        string table = _cboTargetTable.Text.Trim();
        // Writing to a table requires both a profile and a table name.
        if (toTable && (target is null || table.Length == 0))
        {
            UiBuilders.ShowError(this, L.T(S.dg_no_target));
            return;
        }

        // Writing into a table asks for confirmation first, naming any
        // identity columns the generated rows will set explicitly.
        if (toTable)
        {
            IReadOnlyList<string> identityCols = _dataGen.WritesIdentityColumns(request);
            // e.g. an identity column Id on Orders gives the note "Orders (IDENTITY_INSERT: Id)".
            string? formNote = identityCols is { Count: > 0 }
                ? table + " (IDENTITY_INSERT: " + string.Join(", ", identityCols) + ")"
                : null;
            bool proceed = ConfirmationDialogs.ConfirmProfileAction(
                this, table, target!, true, false, formNote, null);
            if (!proceed) return;
        }
        // Writing to a file requires a non-empty path.
        string? outputPath = null;
        ConnectionProfile? sourceProfile = _cboSourceConn.SelectedProfile;
        if (!toTable)
        {
            outputPath = _txtFile.Text.Trim();
            if (outputPath.Length == 0)
            {
                UiBuilders.ShowError(this, L.T(S.dg_no_output));
                return;
            }
        }

        // Stored before the run starts, so even a failed run is remembered.
        Rememberrun();
        // Set before SetBusy so that code checking `_cts` sees the panel as busy.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        var sw = Stopwatch.StartNew();
        string target2 = toTable ? table : outputPath!;
        // Rows per second divides processed rows by elapsed time, e.g. 5000 rows after 2 s give
        // 2500; it is null while no time has passed.
        RunStatus BuildStatus(long n) => new()
        {
            Detail = target2,
            Total = request.RowCount,
            Processed = n,
            Inserted = toTable ? n : null,
            RowsPerSecond = sw.Elapsed.TotalSeconds > 0 ? n / sw.Elapsed.TotalSeconds : null
        };
        var last = BuildStatus(0);
        RunStatusChanged?.Invoke(last);
        // Progress<T> created on the UI thread posts its callbacks back to it, so controls are set
        // directly; each report also updates `last`.
        var progress = new Progress<int>(n =>
        {
            _lblImpact.Text = L.T(S.dg_progress_rows, n.ToString(Cond.KeyColumn));
            StatusChanged?.Invoke(_lblImpact.Text);
            RunStatusChanged?.Invoke(last = BuildStatus(n));
        });
        try
        {
            Log(L.T(toTable ? S.dg_run_to_table : S.dg_run_to_file,
                request.RowCount.ToString(Cond.KeyColumn), toTable ? table : outputPath)
                , Color.LightSkyBlue);
            // The layout is rebuilt from the current controls; the call returns the number of rows
            // written.
            long rows = await DataGenLayoutRun.WriteAsync(
                _dataGen, BuildLayout(), request, target, outputPath, sourceProfile, progress, _cts.Token);
            sw.Stop();
            last = BuildStatus(rows);
            Log(TxtGlyph.Ok + " " + L.T(S.dg_done, rows.ToString(Cond.KeyColumn),
                sw.Elapsed.TotalSeconds.ToString(Cond.ElapsedFormat)), Color.LightGreen);
            Rowsmessage(L.T(S.dg_done, rows.ToString(Cond.KeyColumn),
                sw.Elapsed.TotalSeconds.ToString(Cond.ElapsedFormat)));
        }
        catch (OperationCanceledException)
        {
            Log(L.T(S.dg_cancel), Color.Orange);
            // The with-expression keeps the last counts and only marks the status as cancelled.
            last = last with { Cancelled = true };
        }
        catch (Exception ex)
        {
            Log(TxtGlyph.Ng + " " + ex.Message, Color.OrangeRed);
            Rowsmessage(ex.Message, error: true);
            last = last with { Failed = true, Detail = ex.Message };
        }
        finally
        {
            SetBusy(false);
            // Subscribers always receive a final Finished status, whatever the outcome.
            RunStatusChanged?.Invoke(last with { Finished = true });
            // Disposing and clearing `_cts` makes IsBusy false again.
            _cts.Dispose();
            _cts = null;
            // Restores the impact line, which the progress callback overwrote.
            UpdateImpullet();
        }
    }

    private void SetBusy(bool busy)
    {
        _btnGenerate.Enabled = _btnVerify.Enabled = !busy;
        _grid.Enabled = !busy;
        UpdateFieldMappingState();
        _cboSourceConn.Enabled = _cboTargetConn.Enabled = !busy;
    }

    /// <summary>Stores the combo state of a table-sourced run for the next
    /// visit.</summary>
    private void Rememberrun()
    {
        // Runs sourced from a model are not remembered.
        if (!_rbFromTable.Checked) return;
        LastRunMemory.Save(_settings, LastRunKey, new LastGen(
            _cboSourceConn.SelectedProfile?.Id, _cboSourceTable.Text.Trim(),
            _cboTargetConn.SelectedProfile?.Id, _cboTargetTable.Text.Trim(),
            _rbToTable.Checked, _cboFileKind.SelectedIndex, _txtFile.Text.Trim(), _numRows.Value));
    }
}
