/*
 * Loads up to 500 recent run records from the history service into the cached list `_all`, then
 * builds the grid from that cache through a kind filter and a text filter. The kind combo, the
 * text box and the Refresh button all end in `ApplyFilter`, which rebuilds every row and then
 * refreshes the detail pane. Changing the filters never calls the service again; only
 * `LoadHistoryAsync` replaces `_all`. CSV export runs the same filter over the same cache, so it
 * saves the runs the grid shows, but with raw values and extra columns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Buttons;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using UiStrings = Resources.UiStrings;

namespace App.ColumnMappingUi;

/// <summary>
/// Run history: a filterable list (date, kind, source/target profile, table, mode,
/// status, records, duration) plus a detail pane for the selected run
/// (message, output path, metrics). The list can be reloaded, and the displayed
/// runs can be saved as CSV.
/// </summary>
internal sealed class SyncHistoryForm : Form
{
    private readonly ISyncHistory _history;
    private readonly IAppSettings _settings;

    /// <summary>
    /// Holds the result of the last successful load. It starts empty, so any filtering before the
    /// first load produces only the placeholder row.
    /// </summary>
    private List<SyncRunRecord> _all = [];

    private readonly ListView _list;
    private readonly TextBox _filter;
    private readonly ComboBox _typeFilter;
    private readonly RichTextBox _details;

    public SyncHistoryForm(ISyncHistory history, IAppSettings settings)
    {
        _history = history;
        _settings = settings;

        Text = L.T(UiStrings.TableHistoryFormTitle());
        StartPosition = FormStartPosition.CenterParent;
        Size = new System.Drawing.Size(1000, 560);
        MinimumSize = new System.Drawing.Size(720, 380);
        Font = new System.Drawing.Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            MultiSelect = false,
        };
        _list.Columns.Add(L.T(UiStrings.TableHistoryColWhen()), 130);
        _list.Columns.Add(L.T(UiStrings.TableHistoryColKind()), 80);
        _list.Columns.Add(L.T(UiStrings.TableHistoryColSource()), 140);
        _list.Columns.Add(L.T(UiStrings.TableHistoryColTarget()), 140);
        _list.Columns.Add(L.T(UiStrings.TableHistoryColTable()), 150);
        _list.Columns.Add(L.T(UiStrings.TableHistoryColMode()), 90);
        _list.Columns.Add(L.T(UiStrings.TableHistoryColStatus()), 90);
        _list.Columns.Add(L.T(UiStrings.TableHistoryColRecords()), 80);
        _list.Columns.Add(L.T(UiStrings.TableHistoryColDuration()), 70);
        // `ApplyFilter` also calls `ShowDetails` itself after each rebuild, so the pane never
        // keeps text for a row that is gone.
        _list.SelectedIndexChanged += (_, __) => ShowDetails();
        ColumnWidthPersistence.BindListViewColumns(_list, UiStrings.TableHistoryGridKey(), _settings);

        // Filter bar.
        _typeFilter = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 140,
        };
        // Items are added in `TypeOptions` order, so the combo's `SelectedIndex` indexes
        // `TypeOptions` directly in `FilteredRuns`; index 0 is the entry whose kind is null,
        // meaning every kind.
        foreach (var (label, _) in TypeOptions) _typeFilter.Items.Add(label);
        _typeFilter.SelectedIndex = 0;
        _typeFilter.SelectedIndexChanged += (_, __) => ApplyFilter();

        _filter = new TextBox { Dock = DockStyle.Fill };
        // Each keystroke rebuilds the whole list from the cache in `_all`; no service call is
        // made.
        _filter.TextChanged += (_, __) => ApplyFilter();

        var barLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 34,
            ColumnCount = 3,
            Padding = new Padding(6, 4, 6, 4),
        };
        // The first and third columns stay at 150 px while the filter text box takes whatever
        // width is left.
        barLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        barLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        barLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        barLayout.Controls.Add(_typeFilter, 0, 0);
        barLayout.Controls.Add(_filter, 1, 0);
        barLayout.Controls.Add(new Label
        {
            Text = L.T(UiStrings.HistoryFilterHint()),
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleRight,
            ForeColor = System.Drawing.Color.Gray,
        }, 2, 0);

        _details = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = System.Drawing.Color.FromArgb(30, 30, 36),
            ForeColor = System.Drawing.Color.Gainsboro,
            Font = new System.Drawing.Font(UiStrings.MonoFontName(), 9f),
            BorderStyle = BorderStyle.None,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            DetectUrls = false,
        };

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.Panel2,
            SplitterWidth = 6,
        };
        // Gives the detail pane about 130 px once the form has loaded.
        Load += (_, __) => { try { split.SplitterDistance = split.Height - 130; } catch { } };
        split.Panel1.Controls.Add(_list);
        split.Panel2.Controls.Add(_details);
        split.Panel2.Controls.Add(ExportHelper.BuildToolStrip(_details, null, null));
        // With `FixedPanel.Panel2`, resizing the form grows or shrinks only the list, and the
        // detail pane never shrinks below 60 px.
        split.Panel2MinSize = 60;

        var btnClose = new Button
        {
            Text = L.T(UiStrings.Close()),
            Width = 90,
            DialogResult = DialogResult.OK,
        };
        var closePanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 44,
            Padding = new Padding(8),
        };
        closePanel.Controls.Add(btnClose);

        var exportStrip = UiBuilders.CreateToolStrip(new ToolStripItem[]
        {
            UiBuilders.CreateToolStripButton(
                L.T(UiStrings.TableHistoryRefresh()),
                null,
                null,
                async () => await LoadHistoryAsync()),
            UiBuilders.CreateToolStripButton(
                L.T(UiStrings.TableHistoryExportCsv()),
                IconFactory.DiskIcon(),
                null,
                ExportCsv),
        });

        // WinForms docks controls in reverse order of adding. So the header (added last) takes the
        // top edge first, then the close panel the bottom, then the filter bar the top under the
        // header, and the split container, added first, fills what remains.
        Controls.Add(split);
        Controls.Add(barLayout);
        Controls.Add(closePanel);
        Controls.Add(UiBuilders.CreateSectionHeader(Text, exportStrip));

        // Pressing Enter closes the dialog with `DialogResult.OK`.
        AcceptButton = btnClose;
        // This is the second `Load` handler, so it runs after the splitter one; the history is
        // fetched only once the form is loading, not in the constructor.
        Load += async (_, __) => await LoadHistoryAsync();
    }

    /// <summary>Loads history from service and refreshes the grid.</summary>
    private async Task LoadHistoryAsync()
    {
        try
        {
            // The cap is 500 records. `_all` is replaced only on success; on an exception the
            // warning is shown, the previous cache stays and the grid is not rebuilt.
            var rows = await _history.GetRecentAsync(500);
            _all = rows.ToList();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, L.T(UiStrings.ErrorTitle()), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        ApplyFilter();
    }

    // ------------------------------------------------------------------
    //  Filter + populate
    // ------------------------------------------------------------------

    private static readonly (string Label, RunKind? Kind)[] TypeOptions =
    [
        (L.T(UiStrings.HistoryFilterAll()), null),
        (L.T(UiStrings.HistoryFilterTableSync()), RunKind.Sync),
        (L.T(UiStrings.HistoryFilterSqlQuery()), RunKind.Export),
        (L.T(UiStrings.HistoryFilterDataQuality()), RunKind.Integration),
        (L.T(UiStrings.HistoryFilterSchemaDiff()), RunKind.CliJob),
        (L.T(UiStrings.HistoryFilterDataCompare()), RunKind.Compare),
    ];

    /// <summary>Enumerates currently filtered rows.</summary>
    private IEnumerable<SyncRunRecord> FilteredRuns()
    {
        // `SelectedIndex` is -1 when nothing is selected; `Math.Max` turns that into index 0, the
        // "all kinds" entry.
        var (_, kind) = TypeOptions[Math.Max(0, _typeFilter.SelectedIndex)];
        var needle = _filter.Text.Trim();
        foreach (var r in _all)
        {
            // A null kind lets every run through; otherwise only runs whose `Kind` equals the
            // chosen one are kept.
            if (kind is { } k && r.Kind != k) continue;
            // The filter text is trimmed first, so a box holding only spaces filters nothing.
            if (needle.Length > 0 && !MatchesFilter(r, needle)) continue;
            yield return r;
        }
    }

    /// <summary>Case-insensitive match against a run's text, message and output path.</summary>
    private static bool MatchesFilter(SyncRunRecord r, string needle) =>
        r.ToString().Contains(needle, StringComparison.OrdinalIgnoreCase)
        || (r.Message?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false)
        || (r.OutputPath?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>Rebuilds the list from filtered history.</summary>
    private void ApplyFilter()
    {
        // Suspends repainting while the items are cleared and re-added, so a long list doesn't
        // flicker on every keystroke.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var r in FilteredRuns())
        {
            // `Cancelled` is checked before `Success`, so a run with both flags set shows as
            // cancelled.
            var status = r.Cancelled
                ? L.T(UiStrings.StatusCancelled())
                : r.Success
                    ? L.T(UiStrings.StatusSuccessful())
                    : L.T(UiStrings.StatusFailed());

            // For an exported query the "source table" column carries the output file name.
            var table = r.Kind == RunKind.Export
                ? r.SourceTable
                : r.SourceTable == r.DestTable
                    ? r.SourceTable
                    : $"{r.SourceTable} → {r.DestTable}";

            // Mode only means something for `Sync` runs. For a dry run the mode is placed into the
            // localized dry-run template; every other kind shows the not-applicable text.
            var mode = r.Kind != RunKind.Sync
                ? UiStrings.NotApplicable()
                : r.DryRun
                    ? L.T(UiStrings.TableHistoryModeDryRun(), r.Mode)
                    : r.Mode.ToString();

            // The nine cells follow the column order set in the constructor. The UTC timestamp is
            // shown in local time, and `Tag` keeps the record so `ShowDetails` can get it back
            // from the selected item.
            var item = new ListViewItem([
                r.TimestampUtc.ToLocalTime().ToString(UiStrings.DateTimeFormat()),
                KindLabel(r.Kind),
                r.SourceProfile,
                r.Kind == RunKind.Export ? UiStrings.NotApplicable() : r.TargetProfile,
                table,
                mode,
                status,
                r.TotalRecords.ToString(UiStrings.NumberFormat()),
                $"{r.DurationSeconds.ToString(UiStrings.SecondFormat())}{UiStrings.UnitSeconds()}",
            ])
            { Tag = r };
            // Failed runs (neither successful nor cancelled) are drawn in red, cancelled runs in
            // dark gold; successful runs keep the default colour.
            if (!r.Success && !r.Cancelled) item.ForeColor = DarkModeTheme.ThemeColor(Color.Firebrick, false);
            else if (r.Cancelled)           item.ForeColor = DarkModeTheme.ThemeColor(Color.DarkGoldenrod, false);
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        // The placeholder row has no `Tag`, so selecting it goes through the empty branch of
        // `ShowDetails`.
        if (_list.Items.Count == 0)
            _list.Items.Add(new ListViewItem(L.T(UiStrings.TableHistoryEmpty())));
        // Needed because clearing the items drops the selection, and the pane would otherwise keep
        // the old run's text.
        ShowDetails();
    }

    /// <summary>Shows metrics/message details for selected row.</summary>
    private void ShowDetails()
    {
        // The type pattern rejects both an empty selection and the untagged placeholder row, and
        // in either case the pane is cleared.
        if (_list.SelectedItems.Count == 0 || _list.SelectedItems[0].Tag is not SyncRunRecord r)
        {
            _details.Text = "";
            return;
        }
        var sb = new StringBuilder();
        sb.AppendLine(r.ToString());
        if (!string.IsNullOrWhiteSpace(r.Message))
            sb.AppendLine().AppendLine(r.Message);
        if (!string.IsNullOrWhiteSpace(r.OutputPath))
            sb.AppendLine().Append(L.T(UiStrings.TableHistoryColTable())).Append(": ").AppendLine(r.OutputPath);
        if (!string.IsNullOrWhiteSpace(r.Metrics))
            sb.AppendLine().AppendLine(r.Metrics);
        // `TrimEnd` removes the newline left by the last `AppendLine`, so the pane doesn't end in
        // a blank line.
        _details.Text = sb.ToString().TrimEnd();
    }

    /// <summary>Returns localized label for run kind.</summary>
    private static string KindLabel(RunKind kind) => kind switch
    {
        RunKind.Export    => L.T(UiStrings.HistoryFilterSqlQuery()),
        RunKind.Integration => L.T(UiStrings.HistoryFilterDataQuality()),
        RunKind.CliJob  => L.T(UiStrings.HistoryFilterSchemaDiff()),
        RunKind.Compare => L.T(UiStrings.HistoryFilterDataCompare()),
        _ => L.T(UiStrings.HistoryFilterTableSync()),
    };

    // ------------------------------------------------------------------
    //  Export CSV
    // ------------------------------------------------------------------

    private void ExportCsv()
    {
        // The runs are materialized once, so the empty check and the rows written use the same
        // set, taken from the filter state at the moment of export.
        var runs = FilteredRuns().ToList();
        if (runs.Count == 0)
        {
            MessageBox.Show(this, L.T(UiStrings.TableHistoryEmpty()), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new SaveFileDialog
        {
            Filter = UiStrings.CsvFilter(),
            FileName = UiStrings.TableHistoryCsvFile(),
            DefaultExt = UiStrings.ExtCsv(),
            AddExtension = true,
        };
        // If the user cancels the dialog, nothing is written.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // BOM-prefixed UTF-8.
        var sb = new StringBuilder();
        sb.AppendLine(UiStrings.TableHistoryCsvHeader());
        foreach (var r in runs)
        {
            // Same precedence as the grid (cancelled wins), but with fixed CSV status words
            // instead of localized text.
            var status = r.Cancelled
                ? UiStrings.CsvStatusCancelled()
                : r.Success
                    ? UiStrings.CsvStatusSuccess()
                    : UiStrings.CsvStatusFailed();
            // Unlike the grid, the CSV keeps the UTC timestamp, writes the `Kind` and `Mode` enum
            // names, includes the target profile and the destination table for every kind, and
            // adds the inserted and updated counts, for 16 cells in all.
            var cells = new[]
            {
                r.TimestampUtc.ToString(UiStrings.CsvDateFormat()),
                r.Kind.ToString(),
                r.SourceProfile,
                r.TargetProfile,
                r.SourceTable,
                r.DestTable,
                r.Mode.ToString(),
                r.DryRun ? UiStrings.CsvYes() : UiStrings.CsvNo(),
                status,
                r.TotalRecords.ToString(),
                r.Inserted.ToString(),
                r.Updated.ToString(),
                r.DurationSeconds.ToString(UiStrings.CsvDurationFormat()),
                r.OutputPath ?? "",
                r.Message ?? "",
                r.Metrics ?? "",
            };
            // Each cell is escaped on its own before joining, so commas inside a value cannot
            // split it into two fields.
            sb.AppendLine(string.Join(',', cells.Select(CsvEscape)));
        }
        try
        {
            // `UTF8Encoding(true)` writes a byte-order mark at the start of the file. Any I/O
            // exception, such as a locked file or a denied path, is shown as a warning and the
            // export simply ends.
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Quotes/escapes one CSV cell per RFC 4180.</summary>
    private static string CsvEscape(string? value)
    {
        // Null and empty values both become an empty field.
        if (string.IsNullOrEmpty(value)) return "";
        // Values without a comma, quote or line break are written as they are; for example `abc`
        // stays `abc`, while `a,b` becomes `"a,b"`.
        if (value.IndexOfAny([',', '"', '\n', '\r']) < 0) return value;   // nothing to escape
        // Inner quotes are doubled inside the enclosing quotes, so `say "hi"` becomes `"say
        // ""hi"""`.
        return $"\"{value.Replace("\"", "\"\"")}\"";
    }
}
