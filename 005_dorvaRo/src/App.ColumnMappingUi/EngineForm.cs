using App.Buttons;
using DorvaRo.Application.Cli;
using DorvaRo.Localization;
using UiStrings = global::Resources.UiStrings;

namespace App.ColumnMappingUi;

// Background engine scheduled-task install/start/stop UI.
internal sealed class EngineForm : Form
{
    private const int LogLines = 40;   // lines of the log tail shown under the buttons

    private readonly Label _lblState;
    private readonly Label _lblApi;
    private readonly ComboBox _cboTrigger;
    private readonly TextBox _txtPassword;
    private readonly RichTextBox _txtLog;
    private readonly Button _btnOn, _btnOff, _btnStart, _btnStop;

    private static string User => Environment.UserDomainName + '\\' + Environment.UserName;
    private EngineTrigger Trigger => _cboTrigger.SelectedIndex switch { 1 => EngineTrigger.Logon, _ => EngineTrigger.Boot };

    private void Safely(System.Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        { UiBuilders.ShowError(this, L.T(UiStrings.fV(), ex.Message)); }
    }

    private async Task Modal(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        { UiBuilders.ShowError(this, L.T(UiStrings.fV(), ex.Message)); }
    }

    public EngineForm()
    {
        _lblState = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new System.Drawing.Font(L.UiFont, 9.5f, System.Drawing.FontStyle.Bold) };
        _lblApi = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray };
        _cboTrigger = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        _txtPassword = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        _txtLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(30, 30, 36), ForeColor = Color.Gainsboro, Font = new System.Drawing.Font(UiStrings.BQ(), 9f), BorderStyle = BorderStyle.None };
        _btnOn = UiBuilders.CreatePrimaryButton(L.T(UiStrings.fm())); _btnOff = UiBuilders.CreateSecondaryButton(L.T(UiStrings.fN())); _btnStart = UiBuilders.CreateSecondaryButton(L.T(UiStrings.fn())); _btnStop = UiBuilders.CreateSecondaryButton(L.T(UiStrings.fO()));

        Text = L.T(UiStrings.fo());
        ClientSize = new Size(760, 600);
        MinimumSize = new Size(620, 520);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; ShowInTaskbar = false;
        Font = new System.Drawing.Font(L.UiFont, 9.5f);

        FormIconHelper.ApplyFormIcon(this);

        _cboTrigger.Items.AddRange(new object[] { L.T(UiStrings.fP()), L.T(UiStrings.fp()) });
        _cboTrigger.SelectedIndex = 0;
        _cboTrigger.SelectedIndexChanged += OnTriggerChanged;

        var fArg = new FlowLayoutPanel { WrapContents = true, Padding = new Padding(150, 4, 0, 0) };
        fArg.Controls.AddRange(new Control[] { _btnOn, _btnOff, _btnStart, _btnStop });

        var smallUi = new System.Drawing.Font(L.UiFont, 8.25f);
        var grp = UiBuilders.CreateGroupBox(L.T(UiStrings.fo()), new Control[] {
            UiBuilders.CreateHostPanel(new Label { Text = L.T(UiStrings.fQ()), Dock = DockStyle.Fill, ForeColor = Color.Gray, Font = smallUi }, 54),
            UiBuilders.CreateLabeledRow(L.T(UiStrings.fq()), _lblState, null),
            UiBuilders.CreateLabeledRow("API", _lblApi, null),
            UiBuilders.CreateLabeledRow(L.T(UiStrings.fR()), _cboTrigger, null),
            UiBuilders.CreateLabeledRow(L.T(UiStrings.fr()), new Label { Text = User, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, null),
            UiBuilders.CreateLabeledRow(L.T(UiStrings.fS()), _txtPassword, null),
            UiBuilders.CreateHostPanel(new Label { Text = L.T(UiStrings.fs()), Dock = DockStyle.Fill, ForeColor = Color.Gray, Font = smallUi }, LogLines),
            UiBuilders.CreateHostPanel(fArg, 42)
        });
        _btnOn.Click += OnButtonClick; _btnOff.Click += OffButtonClick; _btnStart.Click += StartButtonClick; _btnStop.Click += StopButtonClick;

        var tb = UiBuilders.CreateToolStrip(new[] {
            UiBuilders.CreateToolStripButton(L.T(UiStrings.fT()), IconFactory.RefreshIcon(), L.T(UiStrings.ft()), RefreshStatus),
            UiBuilders.CreateToolStripButton(L.T(UiStrings.fU()), IconFactory.FolderIcon(), L.T(UiStrings.fu()), OpenLog),
        });
        foreach (ToolStripItem? it in tb.Items) it!.Tag = UiStrings.Fs();

        var btnClose = UiBuilders.CreateSecondaryButton(L.T(UiStrings.cP())); btnClose.DialogResult = DialogResult.Cancel; CancelButton = btnClose;
        var fBottom = UiBuilders.CreateFlowPanel(DockStyle.Bottom);
        fBottom.FlowDirection = FlowDirection.RightToLeft;
        fBottom.Controls.Add(btnClose);

        var wrapLog = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 4) };
        wrapLog.Controls.Add(_txtLog);
        wrapLog.Controls.Add(ExportHelper.BuildToolStrip(_txtLog, null, null));
        var wrapBody = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 0) };
        wrapBody.Controls.Add(wrapLog);
        wrapBody.Controls.Add(grp);
        Controls.Add(wrapBody);
        Controls.Add(fBottom);
        Controls.Add(UiBuilders.CreateSectionHeader(Text, tb));

        Load += FormLoaded;
    }

    // ---- actions --------------------------------------------------

    private void TurnOn()
    {
        string? password = null;
        if (Trigger == EngineTrigger.Boot)
        {
            password = _txtPassword.Text;
            if (password.Length == 0) { UiBuilders.ShowError(this, L.T(UiStrings.fS())); _txtPassword.Focus(); return; }
        }
        string? error;
        try
        {
            Cursor = Cursors.WaitCursor;
            error = EngineTask.Install(ScheduleHelper.Executable, Trigger, User, password, RunCommand);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            error = TaskSchedulerArgs.Redact(ex.Message, password);
        }
        finally { Cursor = Cursors.Default; password = null; _txtPassword.Clear(); }

        if (error != null)
        {
            UiBuilders.ShowError(this, L.T(UiStrings.fv(), Trigger == EngineTrigger.Boot ? error + UiStrings.BL() + L.T(UiStrings.fW()) : error));
            return;
        }

        // Task turned on -> start the engine now
        Safely(() => SliceHost.Run(SliceHost.EngineName));
        RefreshStatus();
    }

    private async Task StopEngineAsync()
    {
        UseWaitCursor = true; _btnStop.Enabled = _btnOff.Enabled = false;
        try
        {
            if (EngineTask.RequestStop(null))
                for (int i = 0; i < 30 && SliceHost.FindCurrent()?.Running == true; i++) await Task.Delay(1000);
            if (SliceHost.FindCurrent()?.Running == true) SliceHost.Stop(SliceHost.EngineName);
        }
        finally { UseWaitCursor = false; }
    }

    private async Task ConfirmUninstallAsync()
    {
        if (MessageBox.Show(this, L.T(UiStrings.zr()), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        await StopEngineAsync();
        SliceHost.Delete(SliceHost.EngineName);
        RefreshStatus();
    }

    private void OpenLog()
    {
        if (!File.Exists(ServiceCollectionRunner.LogFile)) { UiBuilders.ShowError(this, L.T(UiStrings.fw())); return; }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ServiceCollectionRunner.LogFile) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // No program to open the log with: say where it is.
            MessageBox.Show(this, L.T("Engine.NoLogViewer", ServiceCollectionRunner.LogFile), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private static (int, string) RunCommand(IReadOnlyList<string> args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(TaskSchedulerArgs.Program) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in args) psi.ArgumentList.Add(TaskSchedulerArgs.Argument(arg));
        using var p = System.Diagnostics.Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit(15000);
        return (p.ExitCode, stderr);
    }

    private void OnTriggerChanged(object? sender, EventArgs e)
    {
        _txtPassword.Enabled = Trigger == EngineTrigger.Boot;
        if (!_txtPassword.Enabled) _txtPassword.Clear();
    }

    private void OnButtonClick(object? sender, EventArgs e) => TurnOn();

    private async void OffButtonClick(object? sender, EventArgs e) => await Modal(ConfirmUninstallAsync);

    private void StartButtonClick(object? sender, EventArgs e) => Safely(StartEngine);

    private void StartEngine()
    {
        SliceHost.Run(SliceHost.EngineName);
        RefreshStatus();
    }

    private async void StopButtonClick(object? sender, EventArgs e) => await Modal(StopAndRefreshAsync);

    private async Task StopAndRefreshAsync()
    {
        await StopEngineAsync();
        RefreshStatus();
    }

    private void FormLoaded(object? sender, EventArgs e) => RefreshStatus();

    // ---- state display -------------------------------------------

    private async void RefreshStatus()
    {
        TaskInfo? st = null;
        try
        {
            st = SliceHost.FindCurrent();
            _lblState.Text = L.T(st == null ? UiStrings.zo() : st.Running ? UiStrings.zO() : !st.Enabled ? UiStrings.zn() : TrayHost.Current?.Engine != null ? UiStrings.zN() : UiStrings.zm());
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        { _lblState.Text = L.T(UiStrings.fV(), ex.Message); }
        _lblState.ForeColor = st?.Running == true ? Color.FromArgb(25, 120, 60) : SystemColors.ControlText;
        _btnOff.Enabled = st != null;
        _btnStart.Enabled = st != null && !st.Running;
        _btnStop.Enabled = st != null && st.Running;
        _btnOn.Text = L.T(st == null ? UiStrings.fm() : UiStrings.zP());

        _txtLog.Text = ReadLogTail(ServiceCollectionRunner.LogFile, LogLines) ?? L.T(UiStrings.fw());
        _txtLog.SelectionStart = _txtLog.TextLength; _txtLog.ScrollToCaret();

        var sc = AppSettings2.Load();
        if (!sc.ApiEnabled) { _lblApi.Text = L.T(UiStrings.zp()); return; }
        _lblApi.Text = UiStrings.db();
        bool on;
        // Every route of the local API wants the token.
        using var probe = new HttpRequestMessage(HttpMethod.Get, UiStrings.PM() + sc.ApiPort + UiStrings.zQ());
        probe.Headers.Authorization = new(UiStrings.zs(), sc.EnsureApiToken());
        try { on = (await Http.SendAsync(probe)).IsSuccessStatusCode; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException ) { on = false; }
        // The form may close during the probe; don't touch a disposed label then
        if (!IsDisposed) _lblApi.Text = L.T(on ? UiStrings.zR() : UiStrings.zq(), sc.ApiPort);
    }

    // Read-only tail of the log file.
    internal static string? ReadLogTail(string path, int lines)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fs.Seek(Math.Max(0, fs.Length - 64 * 1024), SeekOrigin.Begin);
            var tail = new StreamReader(fs).ReadToEnd().Split('\n').Select(x => x.TrimEnd('\r')).Where(x => x.Length > 0).ToArray();
            return string.Join(Environment.NewLine, tail.TakeLast(lines));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };
}
