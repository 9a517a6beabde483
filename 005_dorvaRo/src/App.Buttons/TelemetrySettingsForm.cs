/*
 * Edits where and how telemetry spans are exported (backend, endpoint, auth style and secret,
 * environment, sampling and temporality) in a modal dialog. The constructor builds a two-column
 * table, fills the combo lists and loads the current settings while `_loading` is set; only then
 * does it hook the change handlers. Choosing another backend copies that backend's auth style,
 * header, scheme, temporality and example endpoint into the fields. Test and Save both build a
 * candidate with Collect and check it with Validate. Save stores the candidate in Result and
 * closes with OK, while Close leaves Result as the settings passed in.
 */
using App.ColumnMappingUi;
using DorvaRo.Infrastructure.Observability;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;

namespace App.Buttons;

/// <summary>
/// Safe, low-detail span export. The enable switch is carried over from the current settings;
/// this form only describes WHERE the data is sent and how — each backend needs a different envelope.
/// Secrets are Protect()-wrapped at rest.
/// </summary>
internal sealed class TelemetrySettingsForm : Form
{
    /// <summary>
    /// The settings passed in: Collect copies Enabled, RuntimeMetrics and ExportTimeoutMilliseconds
    /// from them, and reuses their protected secret when the auth style is unchanged.
    /// </summary>
    private readonly TelemetrySettings _original;
    private readonly ComboBox _cboBackend = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly Label _lblNote = new() { Dock = DockStyle.Fill, ForeColor = Color.Gray,
        Font = new Font(L.UiFont, 8.25f) };
    private readonly TextBox _txtEndpoint = new() { Width = 372 };
    private readonly ComboBox _cboAuth = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly TextBox _txtHeader = new() { Width = 170 };
    private readonly TextBox _txtScheme = new() { Width = 110 };
    private readonly TextBox _txtUser = new() { Width = 220 };
    private readonly TextBox _txtSecret = new() { Width = 372, UseSystemPasswordChar = true };
    private readonly ComboBox _cboEnvironment = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 150 };
    /// <summary>
    /// Sampling is shown as a whole percent; Collect divides by 100, so 25 becomes a ratio of 0.25.
    /// </summary>
    private readonly NumericUpDown _numSampling = new() { Width = 60, Minimum = 0, Maximum = 100 };
    private readonly ComboBox _cboTemporality = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly CheckBox _chkNames = new()
    {
        Text = L.T(T.TelemetryNamesLabel),
        AutoSize = true,
        Margin = new Padding(3, 6, 0, 0)
    };
    /// <summary>
    /// While set, ApplyBackend returns at once, so loading saved values cannot be replaced by
    /// backend defaults.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Starts as the passed settings and is replaced only by SaveClicked after validation succeeds.
    /// </summary>
    public TelemetrySettings Result { get; private set; }

    public TelemetrySettingsForm(TelemetrySettings current)
    {
        _original = current;
        Result = current;
        Text = L.T(T.TelemetryTitle);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ClientSize = new Size(660, 482);
        Padding = new Padding(12, 10, 12, 4);
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        // Ten fixed-height rows, then a last percent row that takes the remaining height for the
        // hint.
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 11 };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var h in new[] { 32, 40, 32, 32, 32, 32, 32, 32, 32, 30 })
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var test = new Button
        {
            Text = L.T(T.TelemetryTest),
            Width = 76,
            Height = 27,
            Margin = new Padding(8, 2, 0, 0)
        };
        test.Click += TestAsync;
        void Row(int row, string label, Control c)
        {
            t.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill }, 0, row);
            t.Controls.Add(c, 1, row);
        }

        Row(0, L.T(T.TelemetryBackend), _cboBackend);
        // The backend note has no caption and sits in column 1 of row 1; UpdateAuthFields sets its
        // text.
        t.Controls.Add(_lblNote, 1, 1);
        Row(2, L.T(T.TelemetryEndpoint), WrapControls(_txtEndpoint, test));
        Row(3, L.T(T.Auth), _cboAuth);
        Row(4, L.T(T.AuthHeader), WrapControls(_txtHeader, CreateLabel(L.T(T.AuthScheme)), _txtScheme));
        Row(5, L.T(T.AuthUser), _txtUser);
        Row(6, L.T(T.AuthSecret), _txtSecret);
        Row(7, L.T(T.TelemetryEnvironment), WrapControls(_cboEnvironment, CreateLabel(L.T(T.TelemetrySampling)), _numSampling));
        Row(8, L.T(T.TelemetryTemporality), _cboTemporality);
        t.Controls.Add(_chkNames, 1, 9);
        var hint = new Label
        {
            Text = L.T(T.TelemetryHint),
            Dock = DockStyle.Fill,
            ForeColor = Color.Gray,
            Font = new Font(L.UiFont, 8.25f),
            Padding = new Padding(0, 4, 0, 0)
        };
        t.Controls.Add(hint, 0, 10);
        t.SetColumnSpan(hint, 2);

        var save = UiBuilders.CreatePrimaryButton(T.Save);
        var cancel = UiBuilders.CreateSecondaryButton(L.T(T.Close));
        cancel.DialogResult = DialogResult.Cancel;
        save.Click += SaveClicked;
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 8, 0, 0)
        };
        buttons.Controls.AddRange(new Control[] { cancel, save });
        AcceptButton = save;
        CancelButton = cancel;
        Controls.Add(t);
        Controls.Add(buttons);

        // The default backend, openobserve and loki get localized names from a key built from the
        // prefix plus the id with hyphens turned into underscores; the rest show their own Label.
        foreach (var b in TelemetryBackend.All)
            _cboBackend.Items.Add(new ComboItem(b.Id, b.Id switch
            {
                TelemetrySettings.DefaultBackend or "openobserve" or "loki"
                    => L.T(T.TelemetryBackendNamePrefix + b.Id.Replace('-', '_')),
                _ => b.Label
            }));
        _cboAuth.Items.AddRange(new object[]
        {
            new ComboItem(TelemetryBackend.AuthNone, L.T(T.AuthNone)),
            new ComboItem(TelemetryBackend.AuthBearer, L.T(T.AuthBearer)),
            new ComboItem(TelemetryBackend.AuthHeader, L.T(T.AuthCustomHeader)),
            new ComboItem(TelemetryBackend.AuthBasic, L.T(T.AuthBasic))
        });
        _cboTemporality.Items.AddRange(new object[]
        {
            new ComboItem(TelemetryBackend.Cumulative, L.T(T.TelemetryTemporalityCumulative)),
            new ComboItem(TelemetryBackend.Delta, L.T(T.TelemetryTemporalityDelta))
        });
        _cboEnvironment.Items.AddRange(new object[] { "production", "preview", "staging" });

        _loading = true;
        Select(_cboBackend, TelemetryBackend.Find(current.Backend).Id);
        _txtEndpoint.Text = current.Endpoint;
        Select(_cboAuth, current.Auth);
        _txtHeader.Text = current.AuthHeaderName;
        _txtScheme.Text = current.AuthScheme;
        _txtUser.Text = current.AuthUser;
        // The secret box is never filled with the stored value; it only shows a keep placeholder,
        // and leaving it empty keeps the stored secret (see Collect).
        if (current.AuthSecretProtected.Length > 0) _txtSecret.PlaceholderText = L.T(T.AuthKeep);
        _cboEnvironment.Text = current.Environment;
        // Ratio to percent, rounded and clamped to the control's 0–100 range, e.g. 0.257 gives
        // 25.7, which rounds to 26.
        _numSampling.Value = (decimal)Math.Clamp(Math.Round(current.TraceSampleRatio * 100), 0, 100);
        Select(_cboTemporality, current.MetricTemporality);
        _chkNames.Checked = current.IncludeNames;
        _loading = false;

        _cboBackend.SelectedIndexChanged += (_, _) => ApplyBackend();
        _cboAuth.SelectedIndexChanged += (_, _) => UpdateAuthFields();
        // Run once now so the note and the enabled fields match the loaded auth style.
        UpdateAuthFields();
    }

    /// <summary>
    /// Matches Id case-insensitively, with a null id treated as empty; no match gives -1, which
    /// Math.Max turns into the first item.
    /// </summary>
    private static void Select(ComboBox box, string id)
    {
        var items = box.Items.Cast<ComboItem>().ToList();
        var index = items.FindIndex(i => i.Id.Equals(id ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        box.SelectedIndex = Math.Max(0, index);
    }

    /// <summary>
    /// Empty string when nothing is selected.
    /// </summary>
    private static string Picked(ComboBox box)
        => (box.SelectedItem as ComboItem)?.Id ?? string.Empty;

    // Several controls in one cell (e.g. Endpoint | Test) laid side by side — each child
    // sizes itself, so no width arithmetic per translation.
    internal static FlowLayoutPanel WrapControls(params Control[] controls)
    {
        // WrapContents false keeps the children on one line, and a zero margin lets the panel sit
        // flush in its cell.
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        p.Controls.AddRange(controls);
        return p;
    }

    /// <summary>
    /// Padding of 8 separates the label from the control before it, and the 6-pixel top padding
    /// lowers its text.
    /// </summary>
    internal static Label CreateLabel(string text)
        => new() { Text = text, AutoSize = true, Padding = new Padding(8, 6, 0, 0) };

    /// <summary>
    /// Switching backend adopts THAT backend's envelope (endpoint example when the endpoint is empty
    /// or still another backend's example, auth style, temporality).
    /// </summary>
    private void ApplyBackend()
    {
        // Also guards against programmatic selection changes made during loading.
        if (_loading) return;
        var b = TelemetryBackend.Find(Picked(_cboBackend));
        var typed = _txtEndpoint.Text.Trim();
        // The endpoint is replaced only when it is blank or exactly equals some backend's example
        // after trimming, so a typed endpoint survives a backend switch; backend A's example
        // becomes backend B's example.
        if (typed.Length == 0 || TelemetryBackend.All.Any(x => x.EndpointExample == typed))
            _txtEndpoint.Text = b.EndpointExample;
        // Auth, header name, scheme and temporality are always overwritten with the backend's
        // values.
        Select(_cboAuth, b.Auth);
        _txtHeader.Text = b.HeaderName;
        _txtScheme.Text = b.Scheme;
        Select(_cboTemporality, b.Temporality);
        UpdateAuthFields();
    }

    private void UpdateAuthFields()
    {
        var auth = Picked(_cboAuth);
        // The note key is built like the backend name key, and it is refreshed here because both
        // ApplyBackend and auth changes end up in this method.
        _lblNote.Text = L.T(T.TelemetryBackendNote + TelemetryBackend.Find(Picked(_cboBackend)).Id.Replace('-', '_'));
        // Header and scheme are only for custom-header auth, user only for basic, and the secret
        // for every style except none.
        _txtHeader.Enabled = _txtScheme.Enabled = auth == TelemetryBackend.AuthHeader;
        _txtUser.Enabled = auth == TelemetryBackend.AuthBasic;
        _txtSecret.Enabled = auth != TelemetryBackend.AuthNone;
    }

    private TelemetrySettings Collect(out string secretPlain)
    {
        var auth = Picked(_cboAuth);
        var typed = _txtSecret.Text;
        // The stored protected secret counts only when the auth style matches the original;
        // switching style with an empty box yields no secret.
        var unchanged = auth == _original.Auth ? _original.AuthSecretProtected : string.Empty;
        // Plain secret for TestAsync's headers: empty for none, the typed text if any, else the
        // unprotected stored value.
        secretPlain = auth == TelemetryBackend.AuthNone ? string.Empty
            : typed.Length > 0 ? typed
            : SecretProtector.Unprotect(unchanged);
        // Fields that do not apply to the chosen auth are blanked, a blank environment becomes
        // "production", and a typed secret is stored only in Protect()-wrapped form.
        return new TelemetrySettings
        {
            Enabled = _original.Enabled,
            Backend = Picked(_cboBackend),
            Endpoint = _txtEndpoint.Text.Trim(),
            Auth = auth,
            AuthHeaderName = auth == TelemetryBackend.AuthHeader ? _txtHeader.Text.Trim() : string.Empty,
            AuthScheme = auth == TelemetryBackend.AuthHeader ? _txtScheme.Text.Trim() : string.Empty,
            AuthUser = auth == TelemetryBackend.AuthBasic ? _txtUser.Text.Trim() : string.Empty,
            AuthSecretProtected = auth == TelemetryBackend.AuthNone ? string.Empty
                : typed.Length > 0 ? SecretProtector.Protect(typed) : unchanged,
            Environment = _cboEnvironment.Text.Trim().Length > 0 ? _cboEnvironment.Text.Trim() : "production",
            TraceSampleRatio = (double)_numSampling.Value / 100.0,
            MetricTemporality = Picked(_cboTemporality),
            IncludeNames = _chkNames.Checked,
            RuntimeMetrics = _original.RuntimeMetrics,
            ExportTimeoutMilliseconds = _original.ExportTimeoutMilliseconds
        };
    }

    /// <summary>
    /// The endpoint must parse first; then Problem returns an auth id naming what is missing,
    /// header or basic, and any other result passes. On failure a warning is shown and false is
    /// returned.
    /// </summary>
    private bool Validate(TelemetrySettings s)
    {
        var error =
            !TelemetryBootstrapper.TryParseEndpoint(s.Endpoint, out _) ? L.T(T.TelemetryNeedsEndpoint)
            : TelemetryBackend.Problem(s) switch
            {
                TelemetryBackend.AuthHeader => L.T(T.TelemetryNeedsHeader),
                TelemetryBackend.AuthBasic => L.T(T.TelemetryNeedsUser),
                _ => null
            };
        if (error is null) return true;
        MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Validate already parses the endpoint; the second parse is what yields the Uri whose host
    /// appears in the result message.
    /// </summary>
    private async void TestAsync(object sender, EventArgs e)
    {
        var button = (Button)sender;
        var candidate = Collect(out var secret);
        if (!Validate(candidate) || !TelemetryBootstrapper.TryParseEndpoint(candidate.Endpoint, out var uri))
            return;
        // Disabling the button and showing the wait cursor stop overlapping tests while the
        // request runs; finally restores both.
        button.Enabled = false;
        UseWaitCursor = true;
        try
        {
            var problem = await TelemetryBootstrapper.TestAsync(
                candidate.Endpoint, TelemetryBackend.Headers(candidate, secret)).ConfigureAwait(true);
            // The form may have been closed while awaiting; then no message is shown.
            if (IsDisposed) return;
            MessageBox.Show(this,
                problem is null ? L.T(T.TelemetryTestOk, uri.Host) : L.T(T.TelemetryTestFailed, uri.Host, problem),
                Text, MessageBoxButtons.OK,
                problem is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
            // The cursor is reset in all cases, but the button is touched only if the form still
            // exists.
            if (!IsDisposed) button.Enabled = true;
        }
    }

    private void SaveClicked(object sender, EventArgs e)
    {
        // The plain secret is discarded here; only the protected form ends up in Result.
        var candidate = Collect(out _);
        if (!Validate(candidate)) return;
        Result = candidate;
        // OK lets the caller tell a save from Close, which returns Cancel with Result unchanged.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// ToString returns Label, so combo boxes display the label, while Select and Picked work with
    /// Id.
    /// </summary>
    private sealed record ComboItem(string Id, string Label)
    {
        public override string ToString() => Label;
    }
}
