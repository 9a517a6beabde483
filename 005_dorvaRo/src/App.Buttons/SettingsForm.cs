/*
 * Settings dialog that reads the shared settings object into its controls and writes edited values
 * back only after validation passes. The constructor builds every group box and then calls
 * LoadValues, which must run last because it fills controls the builders create. The SMTP and
 * webhook test buttons send using the values currently typed, not the saved ones. Save rejects bad
 * webhook URLs, an enabled telemetry setup without a usable endpoint, and unwritable folders,
 * leaving the dialog open in each case. After those checks pass it mutates and persists the
 * settings, applies the folders at once, starts log cleanup, and can restart the application after
 * a language or theme change.
 */
using System.Windows.Forms;
using App.ColumnMappingUi;
using DorvaRo.Application.Cli;
using DorvaRo.Infrastructure.Observability;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using UiStrings = Resources.UiStrings;

namespace App.Buttons;

/// <summary>Settings dialog: interface, SMTP/webhook settings, telemetry, folders, environments, layout maintenance.</summary>
internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Settings store: Current is read and changed in place, and Save persists it; LoadValues, Save
    /// and ResetLayout all work through it.
    /// </summary>
    private readonly IAppSettings _settings;
    /// <summary>
    /// Language stored when the dialog opened, or empty if none; LoadValues and Save both map empty
    /// to the default language, so Save can tell whether the selection really changed.
    /// </summary>
    private readonly string _originalLanguage;
    private readonly Label _lblLayoutCount = new() { Dock = DockStyle.Bottom, AutoSize = false, Height = 22, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray };
    /// <summary>
    /// Owner-drawn so the DrawItem handler in BuildUiBox can paint a flag before each name;
    /// ItemHeight 22 leaves room for the 17-pixel flag.
    /// </summary>
    private readonly ComboBox _cboLanguage = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22 };
    /// <summary>
    /// Index 0 is light and index 1 is dark, the order LoadValues adds the items and Save reads
    /// SelectedIndex.
    /// </summary>
    private readonly ComboBox _cboTheme = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
    private readonly CheckBox _chkAutoUpdate = new() { Text = L.T(UiStrings.AutoUpdateKey()), AutoSize = true };
    private readonly TextBox _smtpHost = new() { Width = 240 };
    /// <summary>
    /// NumericUpDown throws if Value is set outside Minimum and Maximum, which is why LoadValues
    /// clamps the stored port into 1–65535.
    /// </summary>
    private readonly NumericUpDown _smtpPort = new() { Width = 80, Minimum = 1, Maximum = 65535, Value = 587 };
    private readonly CheckBox _smtpSsl = new() { Text = UiStrings.SmtpSslText(), AutoSize = true, Checked = true };
    private readonly TextBox _smtpFrom = new() { Width = 240 };
    private readonly TextBox _smtpUser = new() { Width = 240 };
    /// <summary>
    /// Never filled with the stored password; when one exists only the placeholder hints at it, and
    /// an empty box means keep the stored value.
    /// </summary>
    private readonly TextBox _smtpPass = new() { Width = 240, UseSystemPasswordChar = true };
    /// <summary>
    /// True when the loaded SMTP settings held a protected password; BuildSmtpSettings then keeps
    /// the SMTP block even if host and sender are blank.
    /// </summary>
    private bool _smtpPassHadValue;
    private readonly Button _smtpTest = new() { Text = L.T(UiStrings.SmtpTestKey()), Width = 150, Height = 27, Margin = new Padding(8, 2, 0, 0) };
    private readonly TextBox _hookOk = new() { Width = 300, PlaceholderText = UiStrings.WebhookPlaceholder() };
    private readonly TextBox _hookFail = new() { Width = 300, PlaceholderText = UiStrings.WebhookPlaceholder() };
    private readonly CheckBox _otelEnabled = new() { Text = L.T("settings.telemetry.enable"), AutoSize = true, Margin = new Padding(3, 4, 0, 0) };
    private readonly Label _otelSummary = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    /// <summary>
    /// Working copy of the telemetry settings: LoadValues sets it, the configure dialog replaces it
    /// on OK, and Save copies the checkbox into Enabled before storing it or null.
    /// </summary>
    private TelemetrySettings _telemetry = new();
    /// <summary>
    /// Work and temp folder rows; LoadValues disables a row whose folder comes from the
    /// environment, and Save then keeps the stored value for that row instead of reading its text.
    /// </summary>
    private readonly QueueInfo _workRow = new(true, false, DorvaRo.Domain.WorkDirs.DefaultWork);
    private readonly QueueInfo _tempRow = new(true, false, DorvaRo.Domain.WorkDirs.DefaultTemp);
    private readonly CheckBox _chkRetention = new() { Text = L.T(UiStrings.RetentionKey()), AutoSize = true, Margin = new Padding(0, 6, 4, 0) };
    /// <summary>
    /// Allows 1 to 3650 days; 30 is shown whenever the stored retention is off.
    /// </summary>
    private readonly NumericUpDown _numRetention = new() { Minimum = 1, Maximum = 3650, Value = 30, Width = 64, Margin = new Padding(0, 3, 4, 0) };
    private readonly Label _lblFolderInfo = new() { Dock = DockStyle.Fill, ForeColor = Color.Gray, AutoSize = false, Font = new Font(L.UiFont, 8.25f) };
    private readonly EnvironmentTreeEditor _envEditor = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Raised after a layout reset has already been saved, so the owner can reapply its layout
    /// straight away.
    /// </summary>
    public event Action? LayoutReset;

    public SettingsForm(IAppSettings settings)
    {
        _settings = settings;
        _originalLanguage = settings.Current.Language ?? UiStrings.Empty();
        Text = L.T("settings.title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(1010, 736);
        Padding = new Padding(12, 10, 12, 4);
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        // The boxes are built before LoadValues runs, because it writes into their controls;
        // BuildMaintenanceBox already reads the saved layout count here.
        var uiBox = BuildUiBox();
        var smtpBox = BuildSmtpBox();
        var hookBox = BuildWebhooksBox();
        var maintenanceBox = BuildMaintenanceBox();
        var envBox = BuildEnvironmentsBox();

        var saveRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
        // DialogResult.None keeps a click from closing the form by itself; Save closes it only
        // after validation passes, so a warning leaves the dialog open.
        var ok = new Button { Text = L.T("common.save"), Width = 100, Height = 30, DialogResult = DialogResult.None, Margin = new Padding(8, 3, 0, 3) };
        var cancel = new Button { Text = L.T("common.cancel"), Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => Save();
        // The flow is right-to-left, so Save, added first, sits at the far right with Cancel to
        // its left.
        saveRow.Controls.Add(ok); saveRow.Controls.Add(cancel);

        // Column 1: interface, mail and webhooks stacked; the folders box takes the remaining height.
        var col1 = new Panel { Dock = DockStyle.Left, Width = 590, Padding = new Padding(0, 0, 12, 0) };
        // WinForms docks later-added controls first, so uiBox, added last, takes the top, then
        // mail, then webhooks, and this Fill box gets what is left.
        var workBox = BuildFoldersBox();
        workBox.Dock = DockStyle.Fill;
        col1.Controls.Add(workBox);
        col1.Controls.Add(hookBox);
        col1.Controls.Add(smtpBox);
        col1.Controls.Add(uiBox);

        // Column 2: environments fill the space above telemetry and maintenance.
        var col2 = new Panel { Dock = DockStyle.Fill };
        // Same rule here: maintenance, added last, docks at the bottom first, then a spacer,
        // telemetry and another spacer above it, and the environments box fills the rest.
        col2.Controls.Add(envBox);
        col2.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 6 }); // vertical breathing space between the boxes
        col2.Controls.Add(BuildOtelBox());
        col2.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 6 });
        // Built with Top docking, switched to Bottom so it sits under the telemetry box.
        maintenanceBox.Dock = DockStyle.Bottom;
        col2.Controls.Add(maintenanceBox);

        // saveRow, added last, docks at the bottom first, col1 takes the left, and col2 fills the
        // remaining space.
        Controls.Add(col2);
        Controls.Add(col1);
        Controls.Add(saveRow);
        // Enter runs Save through the OK button; Escape or Cancel closes with DialogResult.Cancel
        // and writes nothing.
        AcceptButton = ok; CancelButton = cancel;

        LoadValues();
    }

    private GroupBox BuildSmtpBox()
    {
        // Seven rows: rows 0–4 are labelled fields and rows 5–6 hold the hint, which spans both.
        var box = new GroupBox { Text = L.T("settings.folders.title"), Dock = DockStyle.Top, Height = 232, Padding = new Padding(10) };
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7 };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        line.Controls.Add(_smtpHost);
        line.Controls.Add(new Label { Text = UiStrings.PortSeparator() + L.T("settings.folders.port"), AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
        line.Controls.Add(_smtpPort);
        // Puts a right-aligned label in column 0 and the given control in column 1 of the same
        // row.
        void Add(int row, string label, Control c)
        {
            t.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, row);
            t.Controls.Add(c, 1, row);
        }
        Add(0, L.T("settings.folders.host"), line);
        // Empty label so the SSL checkbox lines up with the input column.
        Add(1, UiStrings.Empty(), _smtpSsl);
        var portLine = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        portLine.Controls.Add(_smtpFrom);
        portLine.Controls.Add(_smtpTest);
        // The test button sits beside the sender box because the test mail is sent to that From
        // address.
        _smtpTest.Click += async (_, _) => await SendTestMailAsync();
        Add(2, L.T("settings.folders.from"), portLine);
        Add(3, L.T("settings.folders.user"), _smtpUser);
        Add(4, L.T("settings.folders.pass"), _smtpPass);
        t.Controls.Add(new Label { Text = L.T("settings.folders.protect_hint"), Dock = DockStyle.Fill, ForeColor = Color.Gray, AutoSize = false }, 1, 5);
        // Fetches the hint label just placed at column 1, row 5 so it can span rows 5 and 6.
        t.SetRowSpan(t.GetControlFromPosition(1, 5)!, 2);
        box.Controls.Add(t);
        return box;
    }

    private GroupBox BuildWebhooksBox()
    {
        var box = new GroupBox { Text = L.T("settings.webhooks.title"), Dock = DockStyle.Top, Height = 132, Padding = new Padding(10, 6, 10, 6) };
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        // Two fixed 32-pixel rows for the URLs; the third row takes the rest for the hint.
        t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Each call creates its own test button; the closure captures that row's text box and
        // success flag, so each button posts its own URL with a success or failure test payload.
        void AddHook(int row, string label, TextBox url, bool success)
        {
            var test = new Button { Text = L.T("settings.webhooks.test"), Width = 76, Height = 27, Margin = new Padding(8, 2, 0, 0) };
            test.Click += async (_, _) => await SendTestWebhookAsync(url, success, test);
            var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            line.Controls.Add(url);
            line.Controls.Add(test);
            t.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, row);
            t.Controls.Add(line, 1, row);
        }
        AddHook(0, L.T("settings.webhooks.ok"), _hookOk, true);
        AddHook(1, L.T("settings.webhooks.fail"), _hookFail, false);
        t.Controls.Add(new Label { Text = L.T("settings.webhooks.hint"), Dock = DockStyle.Fill, ForeColor = Color.Gray, AutoSize = false }, 1, 2);
        box.Controls.Add(t);
        return box;
    }

    private GroupBox BuildOtelBox()
    {
        var box = new GroupBox { Text = L.T("settings.telemetry.title"), Dock = DockStyle.Bottom, Height = 168, Padding = new Padding(10, 4, 10, 6) };
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        t.Controls.Add(_otelEnabled, 0, 0);
        t.SetColumnSpan(_otelEnabled, 2);

        var configure = new Button { Text = L.T("settings.telemetry.configure"), Width = 112, Height = 27, Margin = new Padding(4, 3, 0, 0) };
        // Opens the detailed telemetry dialog on the current working copy; only OK replaces
        // _telemetry and refreshes the summary, while Cancel leaves both unchanged.
        configure.Click += (_, _) =>
        {
            using var dlg = new TelemetrySettingsForm(_telemetry);
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            _telemetry = dlg.Result;
            RefreshOtelSummary();
        };
        t.Controls.Add(_otelSummary, 0, 1);
        t.Controls.Add(configure, 1, 1);

        var hint = new Label { Text = L.T("settings.telemetry.hint"), Dock = DockStyle.Fill, ForeColor = Color.Gray, AutoSize = false, Font = new Font(L.UiFont, 8.25f) };
        t.Controls.Add(hint, 0, 2);
        t.SetColumnSpan(hint, 2);
        box.Controls.Add(t);
        return box;
    }

    private GroupBox BuildFoldersBox()
    {
        var box = new GroupBox { Text = L.T(UiStrings.FoldersTitleKey()), Dock = DockStyle.Bottom, Height = 204, Padding = new Padding(10, 4, 10, 6) };
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
        // Five auto-sized rows for the two labels, two folder rows and the retention line; the
        // sixth row takes the remaining height for the info label.
        for (int i = 0; i < 5; i++)
        {
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        t.Controls.Add(new Label { Text = L.T(UiStrings.WorkFolderKey()), AutoSize = true, Margin = new Padding(0, 2, 0, 0) }, 0, 0);
        t.Controls.Add(_workRow, 0, 1);
        t.Controls.Add(new Label { Text = L.T(UiStrings.TempFolderKey()), AutoSize = true, Margin = new Padding(0, 2, 0, 0) }, 0, 2);
        t.Controls.Add(_tempRow, 0, 3);

        var retentionRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        retentionRow.Controls.Add(_chkRetention);
        retentionRow.Controls.Add(_numRetention);
        retentionRow.Controls.Add(new Label { Text = L.T(UiStrings.RetentionDaysKey()), AutoSize = true, Margin = new Padding(0, 6, 0, 0) });
        t.Controls.Add(retentionRow, 0, 4);
        t.Controls.Add(_lblFolderInfo, 0, 5);

        // The day count is usable only while retention is on; LoadValues also sets Enabled
        // directly, because assigning an unchanged Checked value raises no event.
        _chkRetention.CheckedChanged += (_, _) => _numRetention.Enabled = _chkRetention.Checked;
        // Only the work folder drives the free-space line, so only its text triggers a refresh.
        _workRow.Box.TextChanged += (_, _) => RefreshFolderInfo();
        box.Controls.Add(t);
        return box;
    }

    private GroupBox BuildEnvironmentsBox()
    {
        // Fill: the editor absorbs whatever height the other boxes leave over.
        var box = new GroupBox { Text = L.T("env.title"), Dock = DockStyle.Fill, Padding = new Padding(10) };
        var info = new Label
        {
            Text = L.T("env.settings_info"), Dock = DockStyle.Top, Height = 68,
            ForeColor = Color.Gray,
        };
        // The editor is added first and so docks last: the info label takes its 68 pixels at the
        // top and the editor fills the rest.
        box.Controls.Add(_envEditor);
        box.Controls.Add(info);
        return box;
    }

    private GroupBox BuildUiBox()
    {
        var box = new GroupBox { Text = L.T("settings.ui.title"), Dock = DockStyle.Top, Height = 108, Padding = new Padding(10) };
        // Added after the theme row, so it docks first at the bottom and the Fill row takes the
        // remaining height.
        _chkAutoUpdate.Dock = DockStyle.Bottom;

        var themeRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        themeRow.Controls.Add(new Label { Text = L.T("settings.ui.language"), AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        // Flag icon + native name per option.
        const int flagW = 27, flagH = 17;
        _cboLanguage.DrawItem += (_, e) =>
        {
            e.DrawBackground();
            // Index is negative when there is no item to draw; only the background is painted
            // then.
            if (e.Index < 0)
            {
                return;
            }
            var opt = (LanguageItem)_cboLanguage.Items[e.Index]!;
            var bmp = FlagIcons.For(opt.Code);
            // Centres the flag vertically: with the 22-pixel item height, (22 − 17) / 2 = 2, so
            // the flag starts 2 pixels below the item's top.
            int fy = e.Bounds.Y + (e.Bounds.Height - flagH) / 2;
            e.Graphics.DrawImage(bmp, e.Bounds.X + 4, fy, flagW, flagH);
            // The flag covers X+4 to X+31, and the text starts at X+37 (27 + 10), leaving a
            // 6-pixel gap; long names end in an ellipsis.
            TextRenderer.DrawText(e.Graphics, opt.Native, e.Font!,
                new Rectangle(e.Bounds.X + flagW + 10, e.Bounds.Y, e.Bounds.Width - flagW - 10, e.Bounds.Height),
                e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        };
        themeRow.Controls.Add(_cboLanguage);
        themeRow.Controls.Add(new Label { Text = L.T("settings.ui.theme"), AutoSize = true, Padding = new Padding(0, 6, 4, 0), Margin = new Padding(16, 3, 0, 3) });
        themeRow.Controls.Add(_cboTheme);

        box.Controls.Add(themeRow);
        box.Controls.Add(_chkAutoUpdate);
        return box;
    }

    private GroupBox BuildMaintenanceBox()
    {
        var box = new GroupBox { Text = L.T(UiStrings.MaintenanceTitleKey()), Dock = DockStyle.Top, Height = 146, Padding = new Padding(10, 6, 10, 8) };
        var info = new Label { Text = L.T(UiStrings.MaintenanceInfoKey()), Dock = DockStyle.Top, Height = 38, ForeColor = Color.Gray, AutoSize = false };

        var resetRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, FlowDirection = FlowDirection.LeftToRight };
        var reset = new Button { Text = L.T("settings.ui.reset_layout"), AutoSize = true, MinimumSize = new Size(190, 28) };
        var show = new Button { Text = L.T("settings.ui.clean_workdir"), AutoSize = true, MinimumSize = new Size(170, 28) };
        reset.Click += (_, _) => ResetLayout();
        show.Click += (_, _) => ShowSavedLayouts();
        resetRow.Controls.Add(reset);
        resetRow.Controls.Add(show);
        _lblLayoutCount.Dock = DockStyle.Top;

        // Added in reverse of the visual order: info docks first at the top, then the buttons,
        // then the count label below them.
        box.Controls.Add(_lblLayoutCount);
        box.Controls.Add(resetRow);
        box.Controls.Add(info);
        // Set once at build time from the current settings; ResetLayout refreshes it after a
        // reset.
        RefreshLayoutCount();
        return box;
    }

    private void RefreshLayoutCount() => _lblLayoutCount.Text = L.T("settings.ui.saved_layouts_auto", _settings.Current.SavedLayoutAdjustments);

    /// <summary>
    /// Resets and saves at once, regardless of whether the dialog is later saved or cancelled, then
    /// updates the count and notifies the owner.
    /// </summary>
    private void ResetLayout()
    {
        _settings.Current.ResetLayout();
        _settings.Save();
        RefreshLayoutCount();
        LayoutReset?.Invoke();
        MessageBox.Show(this, L.T("settings.ui.reset_done"), L.T(UiStrings.MaintenanceTitleKey()), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Lists every saved layout adjustment (window bounds, splitters, panel heights, columns).</summary>
    private void ShowSavedLayouts()
    {
        var current = _settings.Current;
        var lines = new List<string>();
        // An adjustment is listed only when set; a splitter distance or log height of 0 or less
        // counts as unset.
        if (current.HasWindowBounds)
        {
            lines.Add($"{UiStrings.LayoutWindowPrefix()}{current.WindowWidth}{UiStrings.LayoutSizeSeparator()}{current.WindowHeight}{UiStrings.LayoutPositionPrefix()}{current.WindowX}{UiStrings.ListSeparator()}{current.WindowY}{UiStrings.LayoutBoundsSuffix()}");
        }
        if (current.WindowMaximized)
        {
            lines.Add(UiStrings.LayoutMaximized());
        }
        if (current.SplitterDistance > 0)
        {
            lines.Add($"{UiStrings.LayoutSplitterPrefix()}{current.SplitterDistance}{UiStrings.LayoutValueSuffix()}");
        }
        if (current.ConnectionsPanelCollapsed)
        {
            lines.Add(UiStrings.LayoutConnectionsCollapsed());
        }
        if (current.PanelLogHeight > 0)
        {
            lines.Add($"{UiStrings.LayoutLogHeightPrefix()}{current.PanelLogHeight}{UiStrings.LayoutValueSuffix()}");
        }
        foreach (var (panel, height) in current.PanelLogHeights)
        {
            lines.Add($"{UiStrings.LayoutPanelLogPrefix()}{panel}{UiStrings.LayoutKeySeparator()}{height}{UiStrings.LayoutValueSuffix()}");
        }
        foreach (var (grid, columns) in current.GridColumns)
        {
            // Grids report only how many columns are stored, while list views append their stored
            // column value as it is.
            lines.Add($"{UiStrings.LayoutGridPrefix()}{grid}{UiStrings.LayoutKeySeparator()}{columns.Count}{UiStrings.LayoutGridColumnsSuffix()}");
        }
        foreach (var (list, columns) in current.ListViewColumns)
        {
            lines.Add(UiStrings.LayoutListViewPrefix() + list + UiStrings.LayoutKeySeparator() + columns);
        }

        // With nothing stored, a single "none" message is shown instead of an empty box.
        MessageBox.Show(this,
            lines.Count > 0 ? string.Join(Environment.NewLine, lines) : L.T(UiStrings.LayoutNoneKey()),
            L.T(UiStrings.LayoutTitleKey()), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void RefreshFolderInfo()
    {
        string free = UiStrings.Empty();
        try
        {
            // GetFullPath resolves a relative folder against the current directory, and its root,
            // such as a drive root, selects the DriveInfo.
            var root = Path.GetPathRoot(Path.GetFullPath(_workRow.Effective));
            if (!string.IsNullOrEmpty(root))
            {
                var drive = new DriveInfo(root);
                // Divides the free byte count by 1024³ before formatting.
                var amount = (drive.AvailableFreeSpace / 1073741824.0).ToString(UiStrings.FreeSpaceFormat()) + UiStrings.FreeSpaceUnit();
                free = L.T("settings.folders.free", amount, drive.Name) + UiStrings.FreeSpaceSuffix();
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
        }

        // The environment note appears when either the work or the temp folder comes from the
        // environment.
        string note = DorvaRo.Domain.WorkDirs.WorkFromEnvironment || DorvaRo.Domain.WorkDirs.TempFromEnvironment
            ? L.T("settings.folders.env_note") + UiStrings.PortSeparator() : UiStrings.Empty();
        _lblFolderInfo.Text = note + free + L.T("settings.folders.effective");
    }

    private void RefreshOtelSummary()
    {
        // Without a parseable endpoint the summary only asks for one; backend and auth are not
        // shown.
        if (!TelemetryBootstrapper.TryParseEndpoint(_telemetry.Endpoint, out var uri))
        {
            _otelSummary.Text = L.T("settings.telemetry.needs_endpoint");
            return;
        }

        var authMode = _telemetry.Auth;
        // Auth is compared ordinally and case-sensitively with three known names; any other value,
        // null included, is shown as custom.
        var auth = authMode == UiStrings.AuthNone() ? L.T("settings.telemetry.auth_none")
            : authMode == UiStrings.AuthBasic() ? L.T("settings.telemetry.auth_basic")
            : authMode == UiStrings.AuthBearer() ? L.T("settings.telemetry.auth_bearer")
            : L.T("settings.telemetry.auth_custom");
        // Only the endpoint's host appears in the summary, together with the backend label and the
        // auth wording.
        _otelSummary.Text = L.T("settings.telemetry.summary", TelemetryBackend.Find(_telemetry.Backend).Label, uri.Host, auth);
    }

    private async Task SendTestMailAsync()
    {
        // Built from the fields as typed; the stored settings are passed only so a stored
        // protected password carries over when the box is empty.
        var smtp = BuildSmtpSettings(_settings.Current.Smtp);
        // Null means nothing was entered; either way no send is attempted and a warning is shown.
        if (smtp is null || !smtp.IsConfigured)
        {
            MessageBox.Show(this, L.T("settings.folders.need_config"), L.T("settings.folders.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var typedPassword = _smtpPass.Text; // may be typed, not yet saved
        // The button stays disabled until the send finishes, so a second click can't start a
        // parallel send.
        _smtpTest.Enabled = false; UseWaitCursor = true;
        try
        {
            // TrySend runs on a pool thread so the dialog stays responsive; a null result means
            // success, otherwise it holds the error text.
            string? error = await Task.Run(() => SmtpMailer.TrySend(smtp, [smtp.From],
                L.T("settings.folders.test_mail_subject"), L.T("settings.folders.test_mail_body"), typedPassword));
            // The dialog may have been closed during the await; a message box would then have a
            // disposed owner, so it is skipped.
            if (IsDisposed)
            {
                return;
            }

            MessageBox.Show(this,
                error is null
                    ? L.T("settings.folders.test_mail_sent", smtp.From)
                    : L.T("settings.folders.test_mail_failed", error),
                L.T("settings.folders.title"), MessageBoxButtons.OK, error is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
            // The cursor is restored in every case; the button is re-enabled only while the form
            // still exists.
            if (!IsDisposed)
            {
                _smtpTest.Enabled = true;
            }
        }
    }

    private async Task SendTestWebhookAsync(TextBox urlBox, bool success, Button button)
    {
        // The URL is trimmed before checking, the same way Save treats it.
        var url = urlBox.Text.Trim();
        if (!WebhookNotifier.IsValidUrl(url))
        {
            MessageBox.Show(this, L.T("settings.webhooks.bad_url"), L.T("settings.webhooks.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        button.Enabled = false; UseWaitCursor = true;
        try
        {
            string? error = await WebhookNotifier.TryPostAsync(
                url, WebhookNotifier.BuildTestPayload(success, Program.GetAppVersion()));
            if (IsDisposed)
            {
                return;
            }

            // The message shows the SafeTarget form of the URL rather than the raw text.
            var target = WebhookNotifier.SafeTarget(url);
            MessageBox.Show(this,
                error is null ? L.T("settings.webhooks.test_sent", target)
                              : L.T("settings.webhooks.test_failed", target, error),
                L.T("settings.webhooks.title"), MessageBoxButtons.OK, error is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
            if (!IsDisposed)
            {
                button.Enabled = true;
            }
        }
    }

    private void LoadValues()
    {
        // Items follow L.Supported order, so an index from that list is also the combo index.
        foreach (var (code, native) in L.Supported)
        {
            _cboLanguage.Items.Add(new LanguageItem(code, native));
        }
        var current = string.IsNullOrEmpty(_originalLanguage) ? UiStrings.DefaultLanguage() : _originalLanguage;
        // FindIndex returns -1 for an unknown code; Math.Max turns that into 0, so the first
        // supported language is selected.
        _cboLanguage.SelectedIndex = Math.Max(0, L.Supported.ToList().FindIndex(s => s.Item1.Equals(current, StringComparison.OrdinalIgnoreCase)));
        _chkAutoUpdate.Checked = _settings.Current.AutoCheckUpdates;
        _cboTheme.Items.AddRange(new object[] { L.T(UiStrings.ThemeLightKey()), L.T(UiStrings.ThemeDarkKey()) });
        _cboTheme.SelectedIndex = DarkModeTheme.IsDarkModeName(_settings.Current.Theme) ? 1 : 0;
        _envEditor.LoadEnvironments(_settings.Current.EffectiveEnvironments);

        var smtp = _settings.Current.Smtp;
        if (smtp is not null)
        {
            _smtpHost.Text = smtp.Host;
            // Clamping keeps a bad stored port from throwing: 0 becomes 1 and 70000 becomes 65535.
            _smtpPort.Value = Math.Clamp(smtp.Port, (int)_smtpPort.Minimum, (int)_smtpPort.Maximum);
            _smtpSsl.Checked = smtp.UseSsl;
            _smtpFrom.Text = smtp.From;
            _smtpUser.Text = smtp.User;
            // The password box stays empty; a stored value is signalled only by the placeholder
            // text.
            _smtpPassHadValue = !string.IsNullOrEmpty(smtp.PasswordProtected);
            if (_smtpPassHadValue)
            {
                _smtpPass.PlaceholderText = L.T(UiStrings.StoredPasswordKey());
            }
        }

        _hookOk.Text = _settings.Current.Webhooks?.OnSuccessUrl ?? UiStrings.Empty();
        _hookFail.Text = _settings.Current.Webhooks?.OnFailureUrl ?? UiStrings.Empty();
        // Missing telemetry settings become a fresh default object, so later code never sees null.
        _telemetry = _settings.Current.Telemetry ?? new TelemetrySettings();
        _otelEnabled.Checked = _telemetry.Enabled;
        RefreshOtelSummary();

        // A blank stored folder shows the default path instead.
        _workRow.Box.Text = string.IsNullOrWhiteSpace(_settings.Current.WorkFolder) ? DorvaRo.Domain.WorkDirs.DefaultWork : _settings.Current.WorkFolder;
        _tempRow.Box.Text = string.IsNullOrWhiteSpace(_settings.Current.TempFolder) ? DorvaRo.Domain.WorkDirs.DefaultTemp : _settings.Current.TempFolder;
        // An environment override replaces the shown text and locks the row, so Save keeps the
        // stored folder.
        if (DorvaRo.Domain.WorkDirs.WorkFromEnvironment)
        {
            _workRow.Box.Text = DorvaRo.Domain.WorkDirs.Work;
            _workRow.Enabled = false;
        }
        if (DorvaRo.Domain.WorkDirs.TempFromEnvironment)
        {
            _tempRow.Box.Text = DorvaRo.Domain.WorkDirs.Temp;
            _tempRow.Enabled = false;
        }

        var retentionDays = _settings.Current.RunLogRetentionDays;
        _chkRetention.Checked = retentionDays > 0;
        // A value of 0 or less means off and shows 30; a stored 5000 is clamped to 3650.
        _numRetention.Value = Math.Clamp(retentionDays > 0 ? retentionDays : 30, (int)_numRetention.Minimum, (int)_numRetention.Maximum);
        // Set directly because CheckedChanged does not fire when the value is unchanged.
        _numRetention.Enabled = _chkRetention.Checked;
        RefreshFolderInfo();
    }

    /// <summary>
    /// Every check returns before anything is written, so a rejected save leaves the settings
    /// untouched and the dialog open.
    /// </summary>
    private void Save()
    {
        var settings = _settings.Current;
        var webhookSuccess = _hookOk.Text.Trim();
        var webhookFail = _hookFail.Text.Trim();
        foreach (var candidateUrl in (string?[])[webhookSuccess, webhookFail])
        {
            // An empty URL is allowed and clears that hook; only non-empty text must pass
            // IsValidUrl.
            if (candidateUrl?.Length > 0 && !WebhookNotifier.IsValidUrl(candidateUrl))
            {
                MessageBox.Show(this, L.T("settings.webhooks.bad_url"), L.T("settings.webhooks.title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        // OTEL: an enabled-but-unusable endpoint would silently break tracing at startup, so refuse.
        if (_otelEnabled.Checked && !TelemetryBootstrapper.TryParseEndpoint(_telemetry.Endpoint, out _))
        {
            MessageBox.Show(this, L.T("settings.telemetry.bad_endpoint"), L.T("settings.telemetry.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // ResolveFolder returns empty for the default location; a disabled, environment-driven row
        // keeps whatever was stored.
        var newWork = _workRow.Enabled ? ResolveFolder(_workRow) : settings.WorkFolder;
        var newTemp = _tempRow.Enabled ? ResolveFolder(_tempRow) : settings.TempFolder;

        // A folder that can't hold a test file would break later runs; block the save with a clear error instead.
        foreach (var candidate in (string?[])[newWork, newTemp])
        {
            // Empty means the default location, which is not tested here.
            if (string.IsNullOrEmpty(candidate))
            {
                continue;
            }
            var reason = DorvaRo.Domain.WorkDirs.CheckWritable(candidate);
            if (reason is not null)
            {
                UiBuilders.ShowError(this, L.T("settings.folders.not_usable", candidate, reason));
                return;
            }
        }
        settings.Environments = _envEditor.Result();
        settings.Smtp = BuildSmtpSettings(settings.Smtp);
        // When both URLs are empty the webhook block is removed entirely.
        settings.Webhooks = (webhookSuccess.Length > 0 || webhookFail.Length > 0)
            ? new WebhookSettings { OnSuccessUrl = webhookSuccess, OnFailureUrl = webhookFail } : null;
        _telemetry.Enabled = _otelEnabled.Checked;
        // Telemetry is kept when it is enabled or has a parseable endpoint; disabled telemetry
        // without a usable endpoint is stored as null.
        settings.Telemetry = _telemetry.Enabled || TelemetryBootstrapper.TryParseEndpoint(_telemetry.Endpoint, out _) ? _telemetry : null;
        settings.WorkFolder = newWork;
        settings.TempFolder = newTemp;
        // Zero turns retention off, matching how LoadValues reads it.
        settings.RunLogRetentionDays = _chkRetention.Checked ? (int)_numRetention.Value : 0;
        DorvaRo.Domain.WorkDirs.Configure(newWork, newTemp); // apply immediately
        if (settings.RunLogRetentionDays > 0)
        {
            // Clean on a background thread so the sweep doesn't block the UI.
            int keepDays = settings.RunLogRetentionDays;
            // Cleanup starts without being awaited, so Save carries on and the dialog can close
            // while it runs.
            _ = Task.Run(() => DorvaRo.Domain.WorkDirs.CleanRunLogs(keepDays, null));
        }

        var selectedLanguage = ((LanguageItem)_cboLanguage.SelectedItem!).Code;
        // Uses the same default mapping as LoadValues: with no stored language and the default
        // selected, nothing has changed.
        var languageChanged = !selectedLanguage.Equals(string.IsNullOrEmpty(_originalLanguage) ? UiStrings.DefaultLanguage() : _originalLanguage, StringComparison.OrdinalIgnoreCase);
        settings.Language = selectedLanguage;
        settings.AutoCheckUpdates = _chkAutoUpdate.Checked;
        var useDark = _cboTheme.SelectedIndex == 1;
        // Must be worked out before the next line overwrites Theme, because it compares the choice
        // with the stored value.
        bool themeChanged = useDark != DarkModeTheme.IsDarkModeName(settings.Theme);
        settings.Theme = useDark ? UiStrings.DarkTheme() : UiStrings.Empty();
        // Saved before the restart prompt, so the new settings are kept whichever button is
        // chosen.
        _settings.Save();

        if (languageChanged || themeChanged)
        {
            // When both changed, the language message is shown.
            var r = MessageBox.Show(this,
                languageChanged ? L.T("settings.language_restart") : L.T("settings.theme_restart"),
                L.T("app.title"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes)
            {
                // Set before exiting so the flag is already in place when the application loop
                // ends.
                Program.RestartRequested = true;
                // Mono's Application.Exit from this modal dialog ends only the dialog's message loop, and the main
                // loop never ends: there the dialog closes and the main loop exits.
                if (UiBuilders.IsMono)
                {
                    Owner!.BeginInvoke(new Action(global::System.Windows.Forms.Application.Exit));
                    DialogResult = DialogResult.Cancel;
                    return;
                }
                // Outside Mono, Exit from here ends the application's loops directly.
                global::System.Windows.Forms.Application.Exit();
                return;
            }
        }

        // Reached when nothing needs a restart or the user declined one.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Effective = text unless empty / still the placeholder (then the default location applies).</summary>
    internal static string ResolveFolder(QueueInfo row) =>
        row.Enabled && !string.IsNullOrWhiteSpace(row.Box.Text)
        && !string.Equals(row.Box.Text.Trim().TrimEnd('\\'), row.Box.PlaceholderText.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            ? row.Box.Text.Trim() : UiStrings.Empty();

    /// <summary>
    /// Nothing entered means no SMTP settings; an empty password box keeps the stored value,
    /// a typed one overwrites it.
    /// </summary>
    private SmtpSettings? BuildSmtpSettings(SmtpSettings? existing)
    {
        // Host and sender are trimmed; the password is used exactly as typed.
        var host = _smtpHost.Text.Trim();
        var from = _smtpFrom.Text.Trim();
        // Blank host and sender with no stored password yield null, which clears SMTP on save even
        // if user, port or SSL were changed.
        if (string.IsNullOrEmpty(host) && string.IsNullOrEmpty(from) && !_smtpPassHadValue)
        {
            return null;
        }

        var typedPassword = _smtpPass.Text;
        // A typed password is protected and replaces the stored one; an empty box keeps the
        // existing protected value, or empty when there is none.
        var proteksted = typedPassword.Length > 0
            ? SecretProtector.Protect(typedPassword)
            : existing?.PasswordProtected ?? UiStrings.Empty();

        // A new object each time; the existing settings contribute only the protected password.
        return new SmtpSettings
        {
            Host = host, Port = (int)_smtpPort.Value, UseSsl = _smtpSsl.Checked,
            From = from,
            User = _smtpUser.Text.Trim(), PasswordProtected = proteksted,
        };
    }

    /// <summary>
    /// ToString returns the native name, so that name is the item's text wherever the combo box
    /// uses it.
    /// </summary>
    private sealed record LanguageItem(string Code, string Native)
    {
        public override string ToString() => Native;
    }
}
