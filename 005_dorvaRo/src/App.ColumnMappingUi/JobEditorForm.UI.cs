/*
 * Sets which option groups and rows are visible or enabled for the selected job type, and supplies
 * the grid and row builders the constructor uses for layout. Pages runs on every type change and
 * at the end of Apply. It also switches options off when the current type cannot use them, so
 * hidden checkbox state does not reach Collect.
 */
using App.Buttons;
using DorvaRo.Application.Cli;
using DorvaRo.Localization;

namespace App.ColumnMappingUi;

/// <summary>Form building</summary>
internal sealed partial class JobEditorForm
{
    /// <summary>Export formats.</summary>
    private static readonly string[] Formats =
    {
        "CSV", "XLSM", "ODS", "TXT", "EBC", "NDJSON", "XML", "YAML", "INI", "LOG",
        "DBF", "FS", "FDB", "NSF", "TAD", "SDF", "PARQUET", "ARROW", "RSP", "MSG", "JSON"
    };

    /// <summary>Type being edited now, drives the options page visibility</summary>
    private JobType CurrentType =>
        Types[Math.Max(0, _tipo.SelectedIndex)].Type;

    /// <summary>
    /// Export shows the export group. Send and Replicate (targetFile) show only the definition file
    /// group. Every other type shows source and destination. For example, Replicate hides source,
    /// destination and export, collapses the max-records row and disables page size.
    /// </summary>
    private void Pages()
    {
        var type = CurrentType;
        var export = type == JobType.Export;
        var schema = type == JobType.Status;
        var copies = type is JobType.Insert or JobType.Clone or JobType.Sync;
        var replicator = type == JobType.Replicate;
        var targetFile = type == JobType.Send || replicator;

        _grpExp.Visible = export;
        _grpDst.Visible = !export && !targetFile;
        _grpSrc.Visible = !targetFile;
        _grpSend.Visible = targetFile;
        _grpSend.Text = L.T(replicator ? L.JB_REPLICATOR : L.JB_SEND);
        _lblDefinitionHint.Text = L.T(replicator ? L.JB_REPLICATOR_LINE : L.TIP_PICK_DEFINITION);
        _integrationFile.PlaceholderText = replicator
            ? L.TIP_PICK_REPLICATOR
            : L.JB_INTEGRATION_HINT;
        _maxRecords.Visible = !replicator;
        // Also hides the label in column 0 of row 2, and setting the row height to 0 closes the
        // gap. The ! relies on the constructor having placed a control there.
        _defGrid.GetControlFromPosition(0, 2)!.Visible = !replicator;
        _defGrid.RowStyles[2].Height = replicator ? 0 : 30;
        _pageSize.Enabled = !targetFile;
        _writers.Enabled = type == JobType.Sync;
        var sync = type == JobType.Sync;
        _mode.Visible = _lblModeRow.Visible = sync;
        _btnPostback.Visible = sync && IsPostbackMode;
        // Row 2 of the general grid holds the mode combo and the postback button. Its height drops
        // to 0 for every type except Sync.
        _genGrid.RowStyles[2].Height = sync ? 30 : 0;
        _chkAdvanceIdentity.Enabled = _chkTempStaging.Enabled = copies;
        // Staging and identity are unchecked for types other than Insert, Clone and Sync.
        // Switching the type away and back therefore loses those settings.
        if (!copies)
            _chkAdvanceIdentity.Checked = _chkTempStaging.Checked = false;
        _chkOfuscar.Enabled = !schema && !targetFile;
        // Forced off for schema and file-based jobs.
        if (schema || targetFile)
            _chkOfuscar.Checked = false;
        RefreshObfuscation();
    }

    /// <summary>
    /// fillDefaults is true only from the checkbox handler. Turning webhooks on fills blank URL
    /// boxes from the settings defaults and keeps any text already there.
    /// </summary>
    private void Webhook(bool fillDefaults = false)
    {
        var on = _chkWebhook.Checked;
        _hookOk.Enabled = _hookFail.Enabled = on;
        if (!on || !fillDefaults) return;

        var d = _settings.Current.Webhooks;
        if (_hookOk.Text.Trim().Length == 0) _hookOk.Text = d?.OnSuccessUrl ?? "";
        if (_hookFail.Text.Trim().Length == 0) _hookFail.Text = d?.OnFailureUrl ?? "";
    }

    /// <summary>
    /// Builds three columns: 150px for labels, a stretching input column and a 120px extra column.
    /// Every row is a fixed 30px.
    /// </summary>
    private static TableLayoutPanel GridTable(int rows = 2)
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
            ColumnCount = 3,
            RowCount = rows
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
        for (var i = 0; i < rows; i++)
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        return grid;
    }

    /// <summary>
    /// Puts a right-aligned label in column 0 and the input in column 1. Without an extra control,
    /// the input spans columns 1 and 2.
    /// </summary>
    private static void Row(TableLayoutPanel grid, int row, string label, Control input, Control? extra = null)
    {
        grid.Controls.Add(new Label
        {
            Text = label,
            TextAlign = ContentAlignment.MiddleRight,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 6, 0)
        }, 0, row);
        UiBuilders.ApplyInputLayout(input);
        grid.Controls.Add(input, 1, row);
        if (extra is not null)
        {
            UiBuilders.ApplyInputLayout(extra);
            extra.Height = 26;
            extra.Margin = new Padding(6, 3, 0, 3);
            grid.Controls.Add(extra, 2, row);
            return;
        }
        grid.SetColumnSpan(input, 2);
    }
}
