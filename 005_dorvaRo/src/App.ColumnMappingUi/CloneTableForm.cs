/*
 * Hosts a table-cloning tab: it lists the source connection's tables (views excluded) in a grid
 * with a check box and an editable target name, and turns the checked rows into a
 * CloneTablePreset. The Script button only builds and shows the plan. Run builds the same plan,
 * asks for confirmation, then hands the work to CloneTableRun with a cancellation token and a log
 * callback that marshals lines to the UI thread. Presets can be saved to and loaded from a
 * per-user folder, and Apply maps a preset back onto the controls. The last run is kept so an HTML
 * report can be exported afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Buttons;
using DorvaRo.Application.Config;
using DorvaRo.Application.Presets;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI;
using DorvaRo.UI.Controls;
using DorvaRo.UI.Styles;

namespace App.ColumnMappingUi;

/// <summary>
/// Clonado de tablas: lee tablas del origen y clona su estructura
/// (y, de forma opcional, los datos) hacia el destino, con "seleccionar todo" y un
/// mapa opcional de renombrados tabla-origen-a-tabla-destino (vacio = mismo nombre).
/// Avisa de las que ya existen en destino, pregunta antes de escribir y, con el
/// modo 'Sustituir existentes', borra antes las tablas de destino.
/// </summary>
internal sealed partial class CloneTableForm : UserControl
{
    private readonly IProfileService _profiles;
    private readonly ISyncService _sync;
    private readonly IProviderFactory _factory;
    private readonly IAppSettings _settings;

    private readonly ProfileComboBox _cboSource;
    private readonly ProfileComboBox _cboTarget;
    private readonly Button _btnLoad;
    private readonly DataGridView _lstTables;

    private readonly CheckBox _chkCopyData;
    private readonly CheckBox _chkDropExisting;
    private readonly NumericUpDown _numPageSize;
    private readonly TextBox _txtScript;
    private readonly RichTextBox _txtLog;
    private readonly Button _btnReport;
    /// <summary>
    /// Snapshot of the latest finished run, used only by ExportReport. It stays null until RunAsync
    /// completes and is reset by ClearAll, which is why the report button starts disabled.
    /// </summary>
    private (CloneTablePreset Preset, string Source, string Target, string Script, CloneResult Result, List<string> Dropped)? _lastRun;

    private readonly Button _btnScript;
    private readonly Button _btnRun;
    private readonly Button _btnCancel;
    /// <summary>
    /// Non-null only while a run is in progress. IsBusy, ClearAll and the cancel paths all depend
    /// on it, and RunAsync's finally block always resets it to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>Ruta del preset asociado (para guardarlo en el mismo sitio).</summary>
    private string? _file;

    public CloneTableForm(IProfileService profiles, ISyncService sync, IProviderFactory factory, IAppSettings settings)
    {
        _profiles = profiles;
        _sync = sync;
        _factory = factory;
        _settings = settings;

        _cboSource = new ProfileComboBox { Dock = DockStyle.Fill };
        _cboTarget = new ProfileComboBox { Dock = DockStyle.Fill };
        _btnLoad = UiBuilders.CreateSecondaryButton(L.T("cod.1157"));
        _lstTables = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.FixedSingle,
            EditMode = DataGridViewEditMode.EditOnEnter
        };

        _chkCopyData = new CheckBox { Text = L.T("cod.1150"), Checked = true, AutoSize = true };
        _chkDropExisting = new CheckBox { Text = L.T("cod.1178"), AutoSize = true, ForeColor = Color.FromArgb(175, 35, 35) };
        // Rows copied per batch when data is copied. Apply clamps loaded values into this 100 to
        // 1,000,000 range.
        _numPageSize = new NumericUpDown { Minimum = 100, Maximum = 1000000, Value = 10000, Width = 90 };
        _txtScript = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(Tokens.FontMono, 9F) };
        _txtLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(30, 30, 36), ForeColor = Color.Gainsboro, Font = new Font(Tokens.FontMono, 9F), BorderStyle = BorderStyle.None };
        _btnReport = UiBuilders.CreateSecondaryButton(L.T("cod.146"));

        _btnScript = UiBuilders.CreateSecondaryButton(L.T("cod.1165"));
        _btnRun = UiBuilders.CreatePrimaryButton(L.T("cod.1166"));
        _btnCancel = UiBuilders.CreateSecondaryButton(L.T("cod.1167"));

        Build();
    }

    /// <summary>Hay una clonación en marcha (la lanzó esta pestaña).</summary>
    public bool IsBusy => _cts != null;

    /// <summary>Cancela la clonación en marcha (si la hay).</summary>
    public void CancelRun() => _cts?.Cancel();

    /// <summary>Deja una conexión ya seleccionada como origen.</summary>
    public void SelectSourceProfile(ConnectionProfile p) => _cboSource.SelectById(p.Id);

    /// <summary>Deja una conexión ya seleccionada como destino.</summary>
    public void SelectTargetProfile(ConnectionProfile p) => _cboTarget.SelectById(p.Id);

    private void Build()
    {
        var toolbar = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(16, 16)
        };
        var btnNewF = new ToolStripButton(L.T("cod.1168"), IconFactory.NewFileIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        var btnLoadF = new ToolStripButton(L.T("cod.1169"), IconFactory.FolderIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T("cod.1170") };
        var btnSaveF = new ToolStripButton(L.T("cod.1171"), IconFactory.DiskIcon()) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = L.T("cod.1172") };
        btnNewF.Click += (_, _) => ClearAll();
        btnLoadF.Click += async (_, _) => await LoadFileAsync();
        btnSaveF.Click += (_, _) => SaveFile();
        toolbar.Items.AddRange(new ToolStripItem[] { btnNewF, new ToolStripSeparator(), btnLoadF, new ToolStripSeparator(), btnSaveF });
        toolbar.Items.AddRange(ScheduleHelper.CreateCopyMenuItems(this, () => _file, "cloneTable", "cloneTable", () => AppendLog(L.T("cod.1155"))));

        _lstTables.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "", FillWeight = 10, MinimumWidth = 28 });
        _lstTables.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("cod.1173"), ReadOnly = true, FillWeight = 45 });
        _lstTables.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T("cod.1174"), FillWeight = 45 });
        // Committing right away makes a check box click update the cell value at once. Otherwise
        // RowsChecked would not see the toggle until the cell lost focus.
        _lstTables.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_lstTables.CurrentCell is DataGridViewCheckBoxCell) _lstTables.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        UiBuilders.KeepGridEdits(_lstTables);
        // Clearing the target name falls back to the full source name from column 1, schema
        // included. Fill's default instead keeps only the part after the last dot.
        _lstTables.CellEndEdit += (_, e) =>
        {
            var row = _lstTables.Rows[e.RowIndex];
            if (e.ColumnIndex == 2 && string.IsNullOrWhiteSpace(row.Cells[2].Value as string))
                row.Cells[2].Value = row.Cells[1].Value;
        };
        _btnLoad.Click += async (_, _) => await LoadTablesAsync();
        // The plan this returns is discarded here; the click only fills the script box and shows
        // any validation error.
        _btnScript.Click += async (_, _) => await ComposePlanAsync();
        _btnRun.Click += async (_, _) => await RunAsync();
        _btnCancel.Click += (_, _) => { _cts?.Cancel(); AppendLog(L.T("cod.1175")); };
        _btnCancel.Enabled = false;
        _btnReport.Click += (_, _) => ExportReport();
        _btnReport.Enabled = false;

        var btnAll = UiBuilders.CreateSecondaryButton(L.T("cod.1161")); var btnNone = UiBuilders.CreateSecondaryButton(L.T("cod.1162"));
        btnAll.Click += (_, _) => { foreach (DataGridViewRow row in _lstTables.Rows) row.Cells[0].Value = true; };
        btnNone.Click += (_, _) => { foreach (DataGridViewRow row in _lstTables.Rows) row.Cells[0].Value = false; };

        var srcRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(4)
        };
        srcRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        srcRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var gbSrc = UiBuilders.CreateGroupBox(L.T("cod.1163"), new Control[] { UiBuilders.CreateLabeledRow(L.T("cod.1164"), _cboSource, _btnLoad) });
        var gbTgt = UiBuilders.CreateGroupBox(L.T("cod.1176"), new Control[] { UiBuilders.CreateLabeledRow(L.T("cod.1164"), _cboTarget, null!) });
        gbSrc.Dock = gbTgt.Dock = DockStyle.Fill;
        srcRow.Controls.Add(gbSrc, 0, 0);
        srcRow.Controls.Add(gbTgt, 1, 0);

        var selBar = UiBuilders.CreateFlowPanel(DockStyle.Top);
        selBar.Controls.AddRange(new Control[] { btnAll, btnNone });
        var optBar = UiBuilders.CreateFlowPanel(DockStyle.Bottom);
        optBar.Controls.AddRange(new Control[] { _chkCopyData, new Label { Text = L.T("cod.1177"), AutoSize = true, Padding = new Padding(12, 6, 0, 0) }, _numPageSize });
        var modeBar = UiBuilders.CreateFlowPanel(DockStyle.Bottom);
        modeBar.Controls.Add(_chkDropExisting);
        var gbTables = new GroupBox { Text = L.T("cod.1179"), Dock = DockStyle.Fill, Padding = new Padding(8) };
        // WinForms docks later-added controls first, so adding the Fill grid before the top and
        // bottom bars lets it take only the space those bars leave.
        gbTables.Controls.Add(_lstTables);
        gbTables.Controls.Add(selBar);
        gbTables.Controls.Add(optBar);
        gbTables.Controls.Add(modeBar);
        var gbScript = new GroupBox { Text = L.T("cod.1180"), Dock = DockStyle.Fill, Padding = new Padding(8) };
        gbScript.Controls.Add(_txtScript);

        var left = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(4, 0, 4, 0)
        };
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        left.Controls.Add(gbTables, 0, 0);
        left.Controls.Add(gbScript, 1, 0);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 6, 8, 0)
        };
        actions.Controls.AddRange(new Control[] { _btnRun, _btnScript, _btnCancel, _btnReport });

        var central = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4
        };
        central.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        central.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Fixed-height rows: 150 pixels for the log and 44 for the action buttons, while the table
        // and script area takes all the remaining height.
        central.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        central.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        central.Controls.Add(srcRow, 0, 0);
        central.Controls.Add(left, 0, 1);
        var logpanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 4) };
        logpanel.Controls.Add(_txtLog);
        logpanel.Controls.Add(ExportHelper.BuildToolStrip(_txtLog, null!, null!));
        central.Controls.Add(logpanel, 0, 2);
        central.Controls.Add(actions, 0, 3);

        // Central va PRIMERO para que la barra superior quede por FUERA de ese fill.
        Controls.Add(central);
        Controls.Add(toolbar);
    }

    /// <summary>Carga las conexiones en los combos de origen y destino.</summary>
    public async Task LoadProfilesAsync()
    {
        var all = (await _profiles.GetAllAsync()).ToList();
        var environments = _settings.Current.EffectiveEnvironments;
        _cboSource.SetProfiles(all.Where(p => DatabaseTypeInfo.IsSupported(p.Type)), environments);
        // Targets are restricted to supported engines that are not schemaless, and each profile is
        // cloned before it goes to the combo.
        var targets = all.Where(IsCloneTarget).Select(p => p.Clone()).ToList();
        _cboTarget.SetProfiles(targets, environments);
        // When both combos start on the same connection, the target is moved to a matching profile
        // from the target list, if one is found, so the defaults do not clone a database onto
        // itself.
        if (_cboTarget.SelectedProfile?.Id == _cboSource.SelectedProfile?.Id)
        {
            var other = StructureComparePanel.FindMatchingProfile(targets, _cboSource.SelectedProfile!);
            if (other != null) _cboTarget.SelectById(other.Id);
        }
    }

    private async Task LoadTablesAsync()
    {
        var source = _cboSource.SelectedProfile;
        if (source == null) { UiBuilders.ShowError(this, L.T("cod.1023")); return; }
        try
        {
            UseWaitCursor = true;
            var provider = _factory.GetProvider(source.Type);
            var tables = (await provider.GetTablesAsync(source)).Where(t => !t.TableType.Contains("VIEW", StringComparison.OrdinalIgnoreCase)).Select(ReplicatorRun.QualifiedName).ToList();
            // Selected() and TargetNames() are evaluated as arguments before Fill clears the rows,
            // so reloading keeps the current checks and renames.
            Fill(tables, Selected().ToHashSet(StringComparer.OrdinalIgnoreCase), TargetNames());
        }
        catch (Exception ex) { UiBuilders.ShowError(this, L.T("cod.1181", ex.Message)); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>Rellena la lista: primero las marcadas, luego las del origen, con su nombre de destino.</summary>
    private void Fill(IEnumerable<string> tables, HashSet<string> checkedTables, Dictionary<string, string> targets)
    {
        _lstTables.Rows.Clear();
        // Checked names come first, then the source tables, with case-insensitive duplicates
        // dropped, so a checked table missing from the source still stays in the list. The default
        // target name drops the schema: "dbo.Orders" becomes "Orders", and "Orders" stays "Orders"
        // because LastIndexOf returns -1 and the slice starts at 0.
        foreach (var t in checkedTables.Concat(tables).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            _lstTables.Rows.Add(checkedTables.Contains(t), t, targets.TryGetValue(t, out var d) ? d : t[(t.LastIndexOf('.') + 1)..]);
        }
    }

    /// <summary>Tablas marcadas, en orden de la lista.</summary>
    private IEnumerable<DataGridViewRow> RowsChecked() =>
        _lstTables.Rows.Cast<DataGridViewRow>().Where(r => r.Cells[0].Value is bool b && b);

    /// <summary>
    /// Rows whose name cell is not a string produce an empty name rather than being skipped.
    /// </summary>
    private List<string> Selected() => RowsChecked().Select(r => r.Cells[1].Value as string ?? "").ToList();

    /// <summary>Mapa fuente-a-destino de las tablas con nombre de destino
    /// distinto (solo renombres).</summary>
    private Dictionary<string, string> TargetNames()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _lstTables.Rows.Cast<DataGridViewRow>())
        {
            if (row.Cells[1].Value is not string src) continue;
            var dst = (row.Cells[2].Value as string)?.Trim();
            // Only non-empty trimmed names that differ from the source are recorded. The
            // comparison is case-sensitive, so "Orders" renamed to "ORDERS" counts as a rename,
            // while a blank or unchanged name means "same name".
            if (dst is { Length: > 0 } && dst != src) map[src] = dst;
        }
        return map;
    }

    /// <summary>Construye el preset desde la pestaña (origen/destino, tablas marcadas y opciones).</summary>
    private CloneTablePreset Compose() => new()
    {
        Source = new SourceEndpointConfig { SourceProfile = _cboSource.SelectedProfile?.Name, Environment = _cboSource.SelectedProfile?.Environment is { Length: > 0 } srcEnv ? srcEnv : null },
        Target = new TargetEndpointConfig { TargetProfile = _cboTarget.SelectedProfile?.Name, Environment = _cboTarget.SelectedProfile?.Environment is { Length: > 0 } tgtEnv ? tgtEnv : null },
        Tables = Selected(),
        // Solo los renombres de tablas marcadas.
        TargetNames = TargetNames().Where(x => Selected().Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase),
        CopyData = _chkCopyData.Checked,
        DropExisting = _chkDropExisting.Checked,
        PageSize = (int)_numPageSize.Value
    };

    /// <summary>Rellena la pestaña desde un preset: elige origen/destino por nombre+entorno y deja
    /// en la lista, marcadas, las tablas que el preset contiene.</summary>
    private void Apply(CloneTablePreset p)
    {
        // Profiles are matched by environment plus raw profile name, because the preset stores
        // names rather than ids.
        _cboSource.SelectByIdentity(p.Source.Environment, p.Source.RawProfile);
        _cboTarget.SelectByIdentity(p.Target.Environment, p.Target.RawProfile);
        _chkCopyData.Checked = p.CopyData;
        _chkDropExisting.Checked = p.DropExisting;
        _numPageSize.Value = Math.Clamp(p.PageSize, (int)_numPageSize.Minimum, (int)_numPageSize.Maximum);
        // An empty source list means the grid shows only the preset's tables, all checked. A new
        // CloneTablePreset therefore clears the grid, which is how ClearAll uses it.
        Fill(Array.Empty<string>(), p.Tables.ToHashSet(StringComparer.OrdinalIgnoreCase), p.TargetNames);
    }

    /// <summary>Carpeta donde se guardan/leen los presets de clonación.</summary>
    private static string PresetsDir()
    {
        // Creating the directory on each call is harmless when it already exists, and it
        // guarantees both file dialogs have a valid start folder.
        var dir = Path.Combine(AppDataDir.Root, "presets-clon");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Guarda la selección actual como preset en la carpeta de presets.</summary>
    private void SaveFile()
    {
        var baseName = (_cboSource.SelectedProfile?.Name ?? L.T("cod.147")) + "-clon";
        // Invalid file-name characters are removed after "-clon" is appended, so a profile named
        // "Prod:A" suggests "ProdA-clon".
        baseName = new string(baseName.Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray());
        using var dlg = new SaveFileDialog
        {
            Filter = L.T("cod.1158"),
            InitialDirectory = PresetsDir(),
            FileName = baseName,
            DefaultExt = "clon",
            AddExtension = true
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            Compose().Save(dlg.FileName);
            // The path is only remembered after a successful save, so the schedule menu items
            // never point at a file that failed to write.
            _file = dlg.FileName;
            AppendLog(L.T("cod.1182", Path.GetFileName(dlg.FileName)));
        }
        catch (Exception ex) { AppendLog(ex.Message); }
    }

    /// <summary>Carga un preset de la carpeta de presets y rellena la pestaña.</summary>
    private Task LoadFileAsync()
    {
        // There is no awaiting here; the dialog runs synchronously and a completed task is
        // returned. Load or apply errors only go to the log.
        using var dlg = new OpenFileDialog
        {
            Filter = L.T("cod.1158"),
            InitialDirectory = PresetsDir()
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
        try
        {
            Apply(CloneTablePreset.Load(dlg.FileName));
            _file = dlg.FileName;
            AppendLog(L.T("cod.1183", Path.GetFileName(dlg.FileName)));
        }
        catch (Exception ex) { AppendLog(ex.Message); }
        return Task.CompletedTask;
    }

    /// <summary>Vacía la pestaña a su estado inicial (anula la ruta del preset asociado).</summary>
    private void ClearAll()
    {
        // Ignored while a run is active, so a running clone's preset and log are never wiped.
        if (_cts != null) return;
        Apply(new CloneTablePreset());
        _file = null;
        _txtScript.Clear();
        _txtLog.Clear();
        _lastRun = null;
        _btnReport.Enabled = false;
    }

    /// <summary>Anade una línea al log; con color opcional la marca (rojo = error).</summary>
    private void AppendLog(string? line, Color? color = null)
    {
        if (string.IsNullOrEmpty(line)) return;
        _txtLog.SelectionStart = _txtLog.TextLength;
        // The timestamp is written in gray and the line in the caller's color. Null or empty lines
        // are dropped before anything is written.
        _txtLog.SelectionColor = Color.DimGray;
        _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] ");
        _txtLog.SelectionColor = color ?? Color.Gainsboro;
        _txtLog.AppendText(line + Environment.NewLine);
        _txtLog.ScrollToCaret();
    }

    private void ExportReport()
    {
        // Returns without doing anything until a run has finished, matching the disabled state of
        // the report button.
        if (_lastRun is not { } run) return;
        var (preset, srcLabel, tgtLabel, script, result, dropped) = run;
        using var dlg = new SaveFileDialog
        {
            Filter = L.T("cod.1184"),
            InitialDirectory = PresetsDir(),
            DefaultExt = "html",
            AddExtension = true,
            FileName = $"informe-{DateTime.Now:yyyyMMdd-HHmmss}.html"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The report embeds the log text as it is now, so lines added after the run (such as
            // drop results) are included. It is written as UTF-8 without a byte order mark.
            File.WriteAllText(dlg.FileName, CloneTableRun.ReportHtml(
                Program.GetAppVersion(), DateTime.Now, srcLabel, tgtLabel, preset, script, result, dropped, _txtLog.Text, null),
                new UTF8Encoding(false));
            AppendLog(L.T("cod.1186", dlg.FileName));
            // Only file-write and permission errors are shown to the user; any other exception
            // from building the report propagates.
            try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { /* no se pudo abrir el navegador (ignorado) */ }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { UiBuilders.ShowError(this, ex.Message); }
    }

    /// <summary>Compone el plan desde la UI, parando pronto (con aviso) si algo no valida,
    /// si hay tablas que ya existen o si no se encuentran.</summary>
    private async Task<(ClonePlan Plan, CloneTablePreset Preset, ConnectionProfile Source, ConnectionProfile Target)?> ComposePlanAsync()
    {
        // Checks run in a fixed order: source, target, preset problems (only the first is shown),
        // then planning, existing tables and missing tables. Any failure shows an error and
        // returns null.
        var source = _cboSource.SelectedProfile;
        if (source == null) { UiBuilders.ShowError(this, L.T("cod.1023")); return null; }
        var target = _cboTarget.SelectedProfile;
        if (target == null) { UiBuilders.ShowError(this, L.T("cod.1039")); return null; }
        var preset = Compose();
        var problems = CloneTableRun.Problems(preset);
        if (problems is { Count: > 0 }) { UiBuilders.ShowError(this, problems[0]); return null; }

        try
        {
            UseWaitCursor = true;
            var plan = await CloneTableRun.PlanAsync(
                (_factory.GetProvider(source.Type), source),
                (_factory.GetProvider(target.Type), target),
                preset.Tables, CancellationToken.None,
                preset.DropExisting,
                preset.TargetOf);

            // The script is shown before the existing and not-found checks, so the user can still
            // read it when the plan is rejected. Line endings are first unified to "\n" and then
            // expanded to Environment.NewLine, so mixed endings render correctly in the TextBox.
            _txtScript.Text = plan.Script($"{source.Name} ({DatabaseTypeInfo.DisplayName(source.Type)})", $"{target.Name} ({DatabaseTypeInfo.DisplayName(target.Type)})", preset.CopyData).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            if (plan.Existing.Count > 0)
            {
                UiBuilders.ShowError(this, L.T("cod.1187", string.Join(", ", plan.Existing)));
                return null;
            }
            if (plan.NotFound.Count > 0)
            {
                UiBuilders.ShowError(this, L.T("cod.1188", string.Join(", ", plan.NotFound)));
                return null;
            }
            return (plan, preset, source, target);
        }
        catch (Exception ex)
        {
            UiBuilders.ShowError(this, ex.Message);
            return null;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private async Task RunAsync()
    {
        var plan = await ComposePlanAsync();
        if (plan == null) return;
        var (p, preset, source, target) = plan.Value;

        var targetEndpoint = (_factory.GetProvider(target.Type), target);
        var sourceEndpoint = (_factory.GetProvider(source.Type), source);

        // Comprobación previa del permiso para crear tablas en destino.
        var canCreate = await CloneTableRun.CanCreateAsync(targetEndpoint, CancellationToken.None);
        // Only an explicit false result stops the run at this point; any other result lets the
        // confirmations follow.
        if (canCreate == false)
        {
            UiBuilders.ShowError(this, L.T("cod.1189"));
            return;
        }

        var names = string.Join(", ", p.Items.Select(i => i.Table));
        // Up to three confirmations, each defaulting to No: the table list, then (only when the
        // plan drops tables) the list of tables to drop, then the profile-level confirmation.
        if (MessageBox.Show(this,
            L.T("cod.1191", p.Items.Count, target.Name, names),
            L.T("cod.1192"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        if (p.Dropping.Count > 0 && MessageBox.Show(this,
            L.T("cod.1193", target.Name, string.Join(Environment.NewLine, p.Dropping)),
            L.T("cod.1192"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        if (!ConfirmationDialogs.ConfirmProfileAction(this, names, target, true, false, null!, source))
            return;

        // The token source is created only after every confirmation, so IsBusy is true only while
        // CloneTableRun.RunAsync is actually working.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        CloneResult result;
        try
        {
            result = await CloneTableRun.RunAsync(
                _sync, preset,
                p, sourceEndpoint, targetEndpoint,
                LogThreadSafe,
                _cts.Token, false);
        }
        finally { _cts.Dispose(); _cts = null; SetBusy(false); }

        // This list is stored by reference in _lastRun, so filling it later in this method still
        // reaches the report. It only receives the commented-out drop statements after a rollback.
        var created = new List<string>();
        _lastRun = (preset, $"{source.Name} ({DatabaseTypeInfo.DisplayName(source.Type)})", $"{target.Name} ({DatabaseTypeInfo.DisplayName(target.Type)})", _txtScript.Text, result, created);
        _btnReport.Enabled = true;

        if (result.Success)
        {
            AppendLog(L.T("cod.1195", result.Created.Count, result.Rows.ToString("N0")), Color.LightGreen);
            return;
        }

        AppendLog(L.T("cod.1196", result.Error ?? ""), Color.Salmon);
        // On failure with tables already created, the user chooses between dropping them now and
        // getting the drop statements in the log to run by hand.
        if (result.Created.Count == 0) return;

        if (MessageBox.Show(this,
            L.T("cod.1197", string.Join(Environment.NewLine, result.Created), target.Name),
            L.T("cod.1192"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            AppendLog(L.T("cod.1198"));
            foreach (var stmt in CloneTableRun.DropScript(targetEndpoint.Item1.GetDialect(), result.Created))
                AppendLog(stmt);
            return;
        }

        // A failed drop is logged per table rather than stopping the rest, and the count passed to
        // the log message comes from DropCreatedAsync.
        var (dropped, failures) = await CloneTableRun.DropCreatedAsync(targetEndpoint, result.Created);
        AppendLog(L.T("cod.1199", dropped));
        foreach (var f in failures) AppendLog(f, Color.Salmon);
        created.AddRange(CloneTableRun.DropScript(targetEndpoint.Item1.GetDialect(), result.Created).Select(s => "-- " + s));
    }

    /// <summary>Mientras la clonación corre, solo Cancelar queda activo.</summary>
    private void SetBusy(bool busy)
    {
        // The check boxes, page size and toolbar stay enabled while a run is busy; ClearAll
        // protects itself through the _cts check instead.
        _btnRun.Enabled = _btnScript.Enabled = _btnLoad.Enabled = _cboSource.Enabled = _cboTarget.Enabled = _lstTables.Enabled = !busy;
        _btnCancel.Enabled = busy;
    }

    /// <summary>Conexión válida como destino: motor soportado y con esquema.</summary>
    private bool IsCloneTarget(ConnectionProfile p) =>
        DatabaseTypeInfo.IsSupported(p.Type) && !_factory.GetProvider(p.Type).IsSchemaless;

    /// <summary>Añade una línea al log desde cualquier hilo.</summary>
    private void LogThreadSafe(string line)
    {
        // BeginInvoke queues the append on the UI thread without blocking, so the worker does not
        // wait for the log to repaint.
        base.BeginInvoke(new Action(() => AppendLog(line)));
    }
}
