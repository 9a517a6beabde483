/*
 * Support methods for the replicator panel. ShowCompareMenu turns the tables left by the last
 * checksum run into a compare request, SetBusy locks the inputs while an operation runs, and Log
 * appends timestamped, coloured lines to the log box.
 */
using DorvaRo.Application.Presets;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;

namespace DorvaRo.UI;

public sealed partial class ReplicatorPanel
{
    void ShowCompareMenu()
    {
        // All three fields are set together at the end of ChecksumAsync, so nothing happens before
        // a checksum run.
        if (_diffSource is null || _diffTarget is null || _diffTables.Count == 0) return;
        if (_diffTables.Count == 1)
        {
            CompareRequested?.Invoke(_diffSource, _diffTarget, _diffTables[0]);
            return;
        }
        var menu = new ContextMenuStrip();
        foreach (var t in _diffTables)
        {
            var item = menu.Items.Add(t.Table);
            // Each item captures its own table, while the profiles are read when the item is
            // clicked.
            item.Click += (_, _) => CompareRequested?.Invoke(_diffSource!, _diffTarget!, t);
        }
        menu.Show(_btnCompareDiff, new Point(0, _btnCompareDiff.Height));
    }

    void SetBusy(bool busy)
    {
        _btnRun.Enabled = _btnStatus.Enabled = _btnChecksum.Enabled = !busy;
        _cboSource.Enabled = _cboTarget.Enabled = _btnConnectSource.Enabled =
            _btnConnectTarget.Enabled = !busy;
        _cboMode.Enabled = _numPageSize.Enabled = !busy;
        _chkTempStaging.Enabled = _chkAdvanceIdentity.Enabled =
            _chkKeepIdentity.Enabled = _chkSkipRowCount.Enabled = !busy;
        _btnSelectAll.Enabled = _btnSelectNone.Enabled = _btnRemove.Enabled =
            _btnMoveUp.Enabled = _btnMoveDown.Enabled = _btnSuggestOrder.Enabled =
            _btnRebuild.Enabled = !busy;
        _grid.ReadOnly = busy;
        // The status column is filled only by code, so it is made read-only again once the grid is
        // editable.
        if (!busy) _grid.Columns[ColStatus].ReadOnly = true;
    }

    void Log(string text, Color color)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The caret goes to the end before each append, so each colour applies only to the text
        // appended after it.
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = Color.DimGray;
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] ");
        _log.SelectionColor = color;
        _log.AppendText(text + Environment.NewLine);
        _log.ScrollToCaret();
    }
}
