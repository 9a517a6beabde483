using System.Diagnostics;
using DorvaRo.Application.Services;
using DorvaRo.Application.Services.Export;
using DorvaRo.Application.Services.NoSql;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using App.Buttons;

namespace DorvaRo.UI;

/// <summary>
/// The Export tab: reads a table, view or query (or a NoSQL collection) of one connection and writes
/// it to a file — CSV, JSON, XML, HTML, Markdown, Excel, a SQLite database, SQL statements or code
/// arrays — with progress and cancel. Formats and limits the licence does not cover are marked.
/// </summary>
public sealed class ExportPanel : UserControl, IRunStatusSource
{
    private const string LastRunKey = "export";

    private static readonly (ExportFormat Format, string Label, string Extension)[] Formats =
    [
        (ExportFormat.Csv, L.T("ExportPanel.Format.Csv"), "csv"),
        (ExportFormat.Json, L.T("ExportPanel.Format.Json"), "json"),
        (ExportFormat.Xml, L.T("ExportPanel.Format.Xml"), "xml"),
        (ExportFormat.Excel, L.T("ExportPanel.Format.Excel"), "xlsx"),
        (ExportFormat.Html, L.T("ExportPanel.Format.Html"), "html"),
        (ExportFormat.Markdown, L.T("ExportPanel.Format.Markdown"), "md"),
        (ExportFormat.SqliteDatabase, L.T("ExportPanel.Format.Sqlite"), "db"),
        (ExportFormat.SqlInsert, L.T("ExportPanel.Format.SqlInsert"), "sql"),
        (ExportFormat.SqlBulkInsert, L.T("ExportPanel.Format.SqlBulkInsert"), "sql"),
        (ExportFormat.SqlUpdate, L.T("ExportPanel.Format.SqlUpdate"), "sql"),
        (ExportFormat.SqlInIdList, L.T("ExportPanel.Format.SqlInIdList"), "sql"),
        (ExportFormat.CsvIdList, L.T("ExportPanel.Format.CsvIdList"), "csv"),
        (ExportFormat.DbUnitXml, L.T("ExportPanel.Format.DbUnitXml"), "xml"),
        (ExportFormat.CSharpArray, L.T("ExportPanel.Format.CSharpArray"), "cs"),
        (ExportFormat.JavaArray, L.T("ExportPanel.Format.JavaArray"), "java"),
        (ExportFormat.NodeArray, L.T("ExportPanel.Format.NodeArray"), "js"),
        (ExportFormat.PhpArray, L.T("ExportPanel.Format.PhpArray"), "php"),
    ];

    private static readonly (NoSqlExportFormat Format, string Label, string Extension)[] NoSqlFormats =
    [
        (NoSqlExportFormat.Jsonl, L.T("ExportPanel.Format.Jsonl"), "jsonl"),
        (NoSqlExportFormat.Json, L.T("ExportPanel.Format.Json"), "json"),
        (NoSqlExportFormat.Csv, L.T("ExportPanel.Format.Csv"), "csv"),
    ];

    private static readonly (string Value, string Label)[] Delimiters =
    [
        (";", L.T("ExportPanel.Delimiter.Semicolon")),
        (",", L.T("ExportPanel.Delimiter.Comma")),
        ("\t", L.T("ExportPanel.Delimiter.Tab")),
        ("|", L.T("ExportPanel.Delimiter.Pipe")),
    ];

    private readonly IProfileService _profiles;
    private readonly IExportService _export;
    private readonly IAppSettings _settings;
    private readonly ILicenseService _license;
    private readonly INoSqlConnectorFactory? _noSql;

    private readonly SourcePickerControl _source;
    private readonly ComboBox _cboFormat = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _txtFile = new() { Dock = DockStyle.Fill };
    private readonly Button _btnBrowse = UiBuilders.CreateSecondaryButton(L.T("Common.Browse"));
    private readonly TextBox _txtTargetObject = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _cboDelimiter = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _cboEncoding = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _cboTerminator = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _chkCompact = new() { Text = L.T("ExportPanel.JsonCompact") };
    private readonly CheckBox _chkNeutralize = new() { Text = L.T("ExportPanel.NeutralizeFormulas") };
    private readonly CheckBox _chkOpen = new() { Text = L.T("ExportPanel.OpenFolder") };
    private readonly NumericUpDown _numPageSize = new()
    {
        Minimum = 100, Maximum = 1_000_000, Increment = 1000, Value = 10_000, ThousandsSeparator = true
    };
    private readonly Button _btnExport = UiBuilders.CreatePrimaryButton(L.T("ExportPanel.Run"));
    private readonly Label _lblSummary = new() { AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(10, 8, 0, 0) };
    private readonly Label _lblGate = new()
    {
        Dock = DockStyle.Top, Height = 24, ForeColor = Color.FromArgb(156, 96, 0), TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(8, 0, 8, 0), AutoEllipsis = true, Visible = false
    };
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
    private readonly ErrorProvider _errors = new() { BlinkStyle = ErrorBlinkStyle.NeverBlink };
    private Control _delimiterRow = null!;
    private Control _encodingRow = null!;
    private Control _terminatorRow = null!;
    private Control _targetRow = null!;
    private Control _compactRow = null!;
    private Control _neutralizeRow = null!;

    private CancellationTokenSource? _cts;
    private bool _noSqlMode;
    private bool _allFormats = true;
    private string _runDetail = string.Empty;

    public event Action<string>? StatusChanged;

    public event Action<RunStatus>? RunStatusChanged;

    public ExportPanel(IProfileService profiles, IExportService export, IProviderFactory factory, IAppSettings settings,
        ILicenseService license, INoSqlConnectorFactory? noSql)
    {
        _profiles = profiles;
        _export = export;
        _settings = settings;
        _license = license;
        _noSql = noSql;

        _source = new SourcePickerControl(factory) { ShowWhere = true, ShowKey = true, NoSqlConnectors = noSql };
        _source.RememberAs(settings, LastRunKey);

        foreach (var (_, label) in Delimiters) _cboDelimiter.Items.Add(label);
        _cboDelimiter.SelectedIndex = 0;
        _cboEncoding.Items.AddRange(ExportTextOptions.EncodingNames);
        _cboEncoding.SelectedIndex = 0;
        _cboTerminator.Items.AddRange(ExportTextOptions.SqlTerminatorNames);
        _cboTerminator.SelectedIndex = 0;
        var defaultPage = settings.Current.DefaultPageSize;
        if (defaultPage >= _numPageSize.Minimum && defaultPage <= _numPageSize.Maximum) _numPageSize.Value = defaultPage;

        BuildLayout();
        RefreshLicenseGate();
    }

    public string RunTitle => L.T("ExportPanel.RunTitle");

    public bool IsBusy => _cts is not null;

    public void CancelRunning()
    {
        var cts = _cts;
        if (cts is null || cts.IsCancellationRequested) return;
        cts.Cancel();
        Log(L.T("ExportPanel.Cancelling"), Color.Orange);
    }

    private void BuildLayout()
    {
        _source.Notify += (message, error) =>
        {
            Log(message, error ? Color.OrangeRed : Color.LightGreen);
            StatusChanged?.Invoke(message);
        };
        _source.SelectionChanged += (_, _) => SyncSourceMode();
        _source.ObjectTextChanged += (_, _) => SuggestFileName();
        _cboFormat.SelectedIndexChanged += (_, _) => { ApplyFormatOptions(); SuggestFileName(); };
        _btnBrowse.Click += (_, _) => BrowseFile();
        _txtFile.TextChanged += (_, _) => _errors.SetError(_txtFile, string.Empty);
        _btnExport.Click += async (_, _) =>
        {
            if (_cts is not null) CancelRunning();
            else await ExportAsync();
        };

        _targetRow = UiBuilders.CreateLabeledRow(L.T("ExportPanel.TargetObject"), _txtTargetObject, null);
        _delimiterRow = UiBuilders.CreateLabeledRow(L.T("ExportPanel.Delimiter"), _cboDelimiter, null);
        _encodingRow = UiBuilders.CreateLabeledRow(L.T("ExportPanel.Encoding"), _cboEncoding, null);
        _terminatorRow = UiBuilders.CreateLabeledRow(L.T("ExportPanel.Terminator"), _cboTerminator, null);
        _compactRow = UiBuilders.CreateCheckBoxRow(_chkCompact);
        _neutralizeRow = UiBuilders.CreateCheckBoxRow(_chkNeutralize);

        var sourceBox = UiBuilders.CreateGroupBox(L.T("Common.Source"), _source);
        var outputBox = UiBuilders.CreateGroupBox(L.T("ExportPanel.Output"),
            UiBuilders.CreateLabeledRow(L.T("ExportPanel.Format"), _cboFormat, null),
            UiBuilders.CreateLabeledRow(L.T("ExportPanel.File"), _txtFile, _btnBrowse),
            _targetRow, _delimiterRow, _encodingRow, _terminatorRow,
            UiBuilders.CreateLabeledRow(L.T("ExportPanel.PageSize"), _numPageSize, null),
            _compactRow, _neutralizeRow, UiBuilders.CreateCheckBoxRow(_chkOpen));

        var runRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(4), Margin = new Padding(4, 0, 4, 0), WrapContents = true
        };
        runRow.Controls.Add(_btnExport);
        runRow.Controls.Add(_lblSummary);

        var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 8) };
        middle.Controls.Add(_log);
        middle.Controls.Add(_progress);
        middle.Controls.Add(ExportHelper.BuildToolStrip(_log, LastRunKey, BuildInfoLines));

        var north = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        north.Controls.Add(runRow);
        north.Controls.Add(outputBox);
        north.Controls.Add(sourceBox);

        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        panel.Controls.Add(middle);
        panel.Controls.Add(new MaxWidthPanel(north, 1600));
        Controls.Add(panel);
        Controls.Add(_lblGate);
        FillFormats();
        Log(L.T("ExportPanel.Intro"), Color.LightSkyBlue);
    }

    public async Task ReloadProfilesAsync()
    {
        var all = await _profiles.GetAllAsync();
        _source.SetProfiles(all.Where(p => DatabaseTypeInfo.IsSupported(p.Type)
            || (DatabaseTypeInfo.IsNoSql(p.Type) && _noSql?.Supports(p.Type) == true)), _settings.Current.EffectiveEnvironments);
        SyncSourceMode();
    }

    public void SetSource(ConnectionProfile profile) => _source.SelectProfileById(profile.Id);

    /// <summary>Marks what the licence does not cover: a locked format keeps its place in the list with a
    /// lock sign, and NoSQL collections are offered only with the NoSQL capability (the export has no row cap).</summary>
    public void RefreshLicenseGate()
    {
        var snapshot = _license.Current;
        _allFormats = snapshot.Allows(Capability.ExportAllFormats);
        _source.NoSqlConnectors = ExportRules.NoSqlAllowed(_license) ? _noSql : null;
        var notes = new List<string>();
        if (!_allFormats) notes.Add(L.T("ExportPanel.FormatsLocked", ExportRules.NeedsText(Capability.ExportAllFormats)));
        _lblGate.Text = string.Join("  ·  ", notes);
        _lblGate.Visible = notes.Count > 0;
        FillFormats();
    }

    private void SyncSourceMode()
    {
        var noSql = _source.IsNoSql;
        if (noSql == _noSqlMode) return;
        _noSqlMode = noSql;
        FillFormats();
    }

    private void FillFormats()
    {
        var keep = _cboFormat.SelectedIndex;
        _cboFormat.BeginUpdate();
        _cboFormat.Items.Clear();
        if (_noSqlMode)
            foreach (var (_, label, _) in NoSqlFormats) _cboFormat.Items.Add(label);
        else
            foreach (var (format, label, _) in Formats)
                _cboFormat.Items.Add(IsLocked(format) ? label + "  🔒" : label);
        _cboFormat.SelectedIndex = keep >= 0 && keep < _cboFormat.Items.Count ? keep : 0;
        _cboFormat.EndUpdate();
        ApplyFormatOptions();
    }

    private bool IsLocked(ExportFormat format) => format == ExportFormat.SqliteDatabase && !_allFormats;

    private (string Label, string Extension) CurrentFormat => _noSqlMode
        ? (NoSqlFormats[Math.Max(0, _cboFormat.SelectedIndex)].Label, NoSqlFormats[Math.Max(0, _cboFormat.SelectedIndex)].Extension)
        : (Formats[Math.Max(0, _cboFormat.SelectedIndex)].Label, Formats[Math.Max(0, _cboFormat.SelectedIndex)].Extension);

    /// <summary>Shows only the options the chosen format reads.</summary>
    private void ApplyFormatOptions()
    {
        var format = _noSqlMode ? (ExportFormat?)null : Formats[Math.Max(0, _cboFormat.SelectedIndex)].Format;
        var csv = format is ExportFormat.Csv or ExportFormat.CsvIdList;
        var sql = format is ExportFormat.SqlInsert or ExportFormat.SqlBulkInsert or ExportFormat.SqlUpdate or ExportFormat.SqlInIdList;
        var text = csv || sql || format is ExportFormat.Markdown or ExportFormat.Html;
        _delimiterRow.Visible = csv;
        _neutralizeRow.Visible = csv || format == ExportFormat.Excel;
        _encodingRow.Visible = text;
        _terminatorRow.Visible = sql;
        _targetRow.Visible = sql || format is ExportFormat.Xml or ExportFormat.DbUnitXml or ExportFormat.Html or ExportFormat.Markdown or ExportFormat.SqliteDatabase;
        _compactRow.Visible = format == ExportFormat.Json;
    }

    private void SuggestFileName()
    {
        var name = _source.Kind == SourceKind.Query ? "query" : _source.ObjectName;
        if (name.Length == 0) return;
        var safe = new string(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        var current = _txtFile.Text.Trim();
        var folder = current.Length > 0 ? Path.GetDirectoryName(current) : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        _txtFile.Text = Path.Combine(folder ?? string.Empty, safe + "." + CurrentFormat.Extension);
    }

    private void BrowseFile()
    {
        var (label, extension) = CurrentFormat;
        using var dlg = new SaveFileDialog
        {
            Filter = label + "|*." + extension + "|" + L.T("ExportPanel.AllFiles") + "|*.*",
            DefaultExt = extension,
            AddExtension = true,
            OverwritePrompt = true
        };
        var current = _txtFile.Text.Trim();
        if (current.Length > 0)
        {
            dlg.FileName = Path.GetFileName(current);
            if (Path.GetDirectoryName(current) is { Length: > 0 } dir && Directory.Exists(dir)) dlg.InitialDirectory = dir;
        }
        if (dlg.ShowDialog(this) == DialogResult.OK) _txtFile.Text = dlg.FileName;
    }

    // ---------------------------------------------------------------- run

    private async Task ExportAsync()
    {
        var path = _txtFile.Text.Trim();
        var ok = _source.ValidateInputs();
        if (path.Length == 0 || Path.GetDirectoryName(Path.GetFullPath(path)) is not { } dir || !Directory.Exists(dir))
        {
            _errors.SetError(_txtFile, L.T("ExportPanel.FileMissing"));
            ok = false;
        }
        if (!ok || _source.SelectedProfile is not { } profile)
        {
            UiBuilders.ShowError(this, L.T("ExportPanel.InputsMissing"));
            return;
        }
        if (!_noSqlMode && IsLocked(Formats[_cboFormat.SelectedIndex].Format))
        {
            UiBuilders.ShowError(this, ExportRules.NeedsText(Capability.ExportAllFormats));
            return;
        }
        if (File.Exists(path) && MessageBox.Show(this, L.T("ExportPanel.Overwrite", path), L.T("ExportPanel.RunTitle"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        _source.SaveLastRun();
        _runDetail = $"{profile.Name} · {(_source.Kind == SourceKind.Query ? "query" : _source.ObjectName)} → {Path.GetFileName(path)}";
        _cts = new CancellationTokenSource();
        SetBusy(true);
        Report(new RunStatus { Detail = _runDetail });
        Log(L.T("ExportPanel.Running", profile.Name, _source.Kind == SourceKind.Query ? "query" : _source.ObjectName, path), Color.LightSkyBlue);
        var token = _cts.Token;
        var watch = Stopwatch.StartNew();
        try
        {
            bool success;
            long written;
            string message;
            if (_noSqlMode)
            {
                var service = new NoSqlExportService(_noSql!, _license);
                var format = NoSqlFormats[Math.Max(0, _cboFormat.SelectedIndex)].Format;
                var progress = new Progress<NoSqlProgress>(p => OnProgress(p.Done, p.Total ?? 0, 0, (p.Phase.StartsWith("nosql.", StringComparison.Ordinal) ? L.T(p.Phase) : p.Phase) + ": " + p.Done.ToString("N0"), false));
                written = await Task.Run(() => service.ExportAsync(profile, _source.ObjectName, format, path, progress, token));
                success = true;
                message = L.T("ExportPanel.NoSqlDone", written.ToString("N0"), path);
            }
            else
            {
                var operation = BuildOperation(profile, path);
                var progress = new Progress<ExportProgress>(p => OnProgress(p.Written, p.Total, p.RowsPerSecond, p.Message, p.IsError));
                var result = await Task.Run(() => _export.ExportAsync(operation, progress, token));
                success = result.Success;
                written = result.RowsWritten;
                message = result.Success ? result.Message : result.Exception?.Message ?? result.Message;
            }

            var cancelled = token.IsCancellationRequested;
            StatusIndicator.SetStatus(profile.Id, success || cancelled);
            Log(message, cancelled ? Color.Orange : success ? Color.LightGreen : Color.OrangeRed);
            SetSummary(cancelled ? L.T("ExportPanel.Cancelled") : message, !success && !cancelled);
            Report(new RunStatus
            {
                Detail = success ? _runDetail : message,
                Processed = written,
                Total = success ? written : null,
                RowsPerSecond = watch.Elapsed.TotalSeconds > 0 ? written / watch.Elapsed.TotalSeconds : null,
                Finished = true, Cancelled = cancelled, Failed = !success && !cancelled,
            });
            if (success && !cancelled && _chkOpen.Checked) OpenFolder(path);
        }
        catch (OperationCanceledException)
        {
            Log(L.T("ExportPanel.Cancelled"), Color.Orange);
            SetSummary(L.T("ExportPanel.Cancelled"), false);
            Report(new RunStatus { Detail = _runDetail, Finished = true, Cancelled = true });
        }
        catch (Exception ex)
        {
            Log(L.T("ExportPanel.Error", ex.Message), Color.OrangeRed);
            SetSummary(ex.Message, true);
            Report(new RunStatus { Detail = ex.Message, Finished = true, Failed = true });
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    private ExportOperation BuildOperation(ConnectionProfile profile, string path)
    {
        var origin = _source.ResolveOrigin()!.Value;
        var format = Formats[_cboFormat.SelectedIndex].Format;
        return new ExportOperation
        {
            SourceProfileId = profile.Id,
            SourceTableName = origin.IsQuery ? "query" : origin.Text,
            SourceKind = _source.Kind,
            SourceQuery = origin.IsQuery ? origin.Text : null,
            KeyColumn = _source.KeyColumn,
            ApplyWhere = _source.ApplyWhere,
            WhereClause = _source.ApplyWhere ? _source.Where : null,
            Format = format,
            DestinationPath = path,
            TargetObjectName = string.IsNullOrWhiteSpace(_txtTargetObject.Text)
                ? (origin.IsQuery ? string.Empty : origin.Text) : _txtTargetObject.Text.Trim(),
            CsvDelimiter = Delimiters[Math.Max(0, _cboDelimiter.SelectedIndex)].Value,
            EncodingName = _cboEncoding.Text,
            SqlTerminator = _cboTerminator.Text,
            JsonCompact = _chkCompact.Checked,
            NeutralizeFormulas = _chkNeutralize.Checked,
            PageSize = (int)_numPageSize.Value,
            Columns = [],
            ObfuscateColumns = [],
            ObfuscateRules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
        };
    }

    private void OnProgress(long written, long total, double rate, string message, bool error)
    {
        if (total > 0)
        {
            _progress.Style = ProgressBarStyle.Blocks;
            _progress.Value = (int)Math.Max(0, Math.Min(1000, written * 1000 / total));
        }
        if (message.Length > 0)
        {
            _lblSummary.ForeColor = error ? Color.Firebrick : Color.Gray;
            _lblSummary.Text = message;
            StatusChanged?.Invoke(message);
            if (error) Log(message, Color.OrangeRed);
        }
        Report(new RunStatus
        {
            Detail = _runDetail,
            Total = total > 0 ? total : null,
            Processed = written,
            RowsPerSecond = rate > 0 ? rate : null,
        });
    }

    private static void OpenFolder(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Path.GetDirectoryName(path)!) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // No file manager to open the folder with: the path is in the log.
        }
    }

    private void Report(RunStatus status)
    {
        if (_cts is not null || status.Finished) RunStatusChanged?.Invoke(status);
    }

    private void SetBusy(bool busy)
    {
        _btnExport.Text = busy ? L.T("ExportPanel.Cancel") : L.T("ExportPanel.Run");
        _cboFormat.Enabled = _txtFile.Enabled = _btnBrowse.Enabled = _txtTargetObject.Enabled = !busy;
        _cboDelimiter.Enabled = _cboEncoding.Enabled = _cboTerminator.Enabled = _numPageSize.Enabled = !busy;
        _chkCompact.Enabled = _chkNeutralize.Enabled = _chkOpen.Enabled = !busy;
        _source.SetEnabled(!busy);
        _progress.Visible = busy;
        _progress.Style = ProgressBarStyle.Marquee;
        UseWaitCursor = busy;
        _btnExport.UseWaitCursor = false;
    }

    private IEnumerable<string> BuildInfoLines()
    {
        var lines = new List<string>();
        lines.AddRange(ExportHelper.SourceLines(L.T("Common.Source"), _source));
        lines.Add(L.T("ExportPanel.Format") + ": " + _cboFormat.Text);
        lines.AddRange(ExportHelper.FileLines(_txtFile.Text.Trim()));
        return lines;
    }

    private void SetSummary(string text, bool error)
    {
        _lblSummary.ForeColor = error ? Color.Firebrick : Color.Gray;
        _lblSummary.Text = text;
        StatusChanged?.Invoke(text);
    }

    private void Log(string text, Color color) => ExportHelper.AppendStamped(_log, text, color);
}
