using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using App.Buttons;
using App.ColumnMappingUi;

namespace DorvaRo.UI;

/// <summary>
/// Adds or edits a saved connection: name and environment, engine, server, port, database (a file for
/// SQLite), namespace (IRIS/Caché), user, password, extra connection parameters or a whole connection
/// string, command timeout and what the profile may do. The connection can be tested before it is
/// saved; OK saves it and closes with <see cref="DialogResult.OK"/>.
/// </summary>
public sealed class ConnectionEditForm : Form
{
    private static readonly (ProfileAccess Access, string Label)[] Accesses =
    [
        (ProfileAccess.Unknown, L.T("ConnEdit.Access.Unknown")),
        (ProfileAccess.ReadOnly, L.T("ConnEdit.Access.ReadOnly")),
        (ProfileAccess.Write, L.T("ConnEdit.Access.Write")),
        (ProfileAccess.WriteDelete, L.T("ConnEdit.Access.WriteDelete")),
    ];

    private readonly IProfileService _profiles;
    private readonly ConnectionProfile _profile;
    private readonly bool _isNew;
    private readonly DatabaseType[] _types;

    private readonly TextBox _txtName = new();
    private readonly ComboBox _cboEnvironment = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly ComboBox _cboType = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _txtHost = new();
    private readonly NumericUpDown _numPort = new() { Minimum = 0, Maximum = 65535 };
    private readonly TextBox _txtDatabase = new();
    private readonly Button _btnBrowse = UiBuilders.CreateSecondaryButton(L.T("Common.Browse"));
    private readonly TextBox _txtNamespace = new();
    private readonly TextBox _txtUser = new();
    private readonly TextBox _txtPassword = new() { UseSystemPasswordChar = true };
    private readonly CheckBox _chkShowPassword = new() { Text = L.T("ConnEdit.ShowPassword"), AutoSize = true };
    private readonly TextBox _txtExtra = new();
    private readonly TextBox _txtRaw = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 56 };
    private readonly NumericUpDown _numTimeout = new() { Minimum = 0, Maximum = 86_400 };
    private readonly ComboBox _cboAccess = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _lblDatabase = new();
    private readonly Label _lblStatus = new() { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.Gray };
    private readonly ErrorProvider _errors = new() { BlinkStyle = ErrorBlinkStyle.NeverBlink };
    private readonly ToolTip _tips = new();
    private readonly Button _btnTest;
    private readonly Button _btnSave;
    private Control _hostRow = null!;
    private Control _portRow = null!;
    private Control _databaseRow = null!;
    private Control _namespaceRow = null!;
    private Control _userRow = null!;
    private Control _passwordRow = null!;
    private CancellationTokenSource? _testing;
    private DatabaseType _shownType;

    /// <param name="profiles">Where the connection is tested and saved.</param>
    /// <param name="settings">The settings that list the environments.</param>
    /// <param name="profile">The connection to edit; null adds a new one.</param>
    public ConnectionEditForm(IProfileService profiles, IAppSettings settings, ConnectionProfile? profile)
    {
        _profiles = profiles;
        _isNew = profile is null;
        _profile = profile?.Clone() ?? new ConnectionProfile
        {
            Type = DatabaseType.PostgreSql,
            Port = DatabaseTypeInfo.DefaultPort(DatabaseType.PostgreSql),
            Environment = settings.Current.EffectiveEnvironments.FirstOrDefault()?.Name ?? "DEV",
        };
        _types = Enum.GetValues(typeof(DatabaseType)).Cast<DatabaseType>().Where(DatabaseTypeInfo.IsConnectable).ToArray();

        Text = _isNew ? L.T("ConnEdit.TitleNew") : L.T("ConnEdit.TitleEdit", _profile.Name);
        ClientSize = new Size(640, 600);
        MinimumSize = new Size(560, 520);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        foreach (var type in _types) _cboType.Items.Add(DatabaseTypeInfo.DisplayName(type));
        foreach (var environment in settings.Current.EffectiveEnvironments.Select(e => e.Name)
                     .Append(_profile.Environment).Where(e => !string.IsNullOrWhiteSpace(e))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            _cboEnvironment.Items.Add(environment);
        foreach (var (_, label) in Accesses) _cboAccess.Items.Add(label);

        _btnTest = UiBuilders.CreateSecondaryButton(L.T("ConnEdit.Test"));
        _btnSave = UiBuilders.CreatePrimaryButton(L.T("ConnEdit.Save"));
        BuildLayout();
        LoadProfile();
    }

    private void BuildLayout()
    {
        _hostRow = UiBuilders.CreateLabeledRow(L.T("ConnEdit.Host"), _txtHost, null);
        _portRow = UiBuilders.CreateLabeledRow(L.T("ConnEdit.Port"), _numPort, null);
        _databaseRow = UiBuilders.CreateLabeledRow(L.T("ConnEdit.Database"), _txtDatabase, _btnBrowse);
        if (_databaseRow is TableLayoutPanel table && table.GetControlFromPosition(0, 0) is Label caption)
        {
            table.Controls.Remove(caption);
            _lblDatabase.TextAlign = ContentAlignment.MiddleRight;
            _lblDatabase.Dock = DockStyle.Fill;
            _lblDatabase.Margin = new Padding(0, 0, UiBuilders.Gap, 0);
            table.Controls.Add(_lblDatabase, 0, 0);
        }
        _namespaceRow = UiBuilders.CreateLabeledRow(L.T("ConnEdit.Namespace"), _txtNamespace, null);
        _userRow = UiBuilders.CreateLabeledRow(L.T("ConnEdit.User"), _txtUser, null);
        _passwordRow = UiBuilders.CreateLabeledRow(L.T("ConnEdit.Password"), _txtPassword, _chkShowPassword);

        var identity = UiBuilders.CreateGroupBox(L.T("ConnEdit.Identity"),
            UiBuilders.CreateLabeledRow(L.T("ConnEdit.Name"), _txtName, null),
            UiBuilders.CreateLabeledRow(L.T("ConnEdit.Environment"), _cboEnvironment, null),
            UiBuilders.CreateLabeledRow(L.T("ConnEdit.Type"), _cboType, null));
        var server = UiBuilders.CreateGroupBox(L.T("ConnEdit.Server"),
            _hostRow, _portRow, _databaseRow, _namespaceRow, _userRow, _passwordRow,
            UiBuilders.CreateLabeledRow(L.T("ConnEdit.Extra"), _txtExtra, null));
        var advanced = UiBuilders.CreateGroupBox(L.T("ConnEdit.Advanced"),
            UiBuilders.CreateLabeledRow(L.T("ConnEdit.ConnectionString"), _txtRaw, null),
            UiBuilders.CreateLabeledRow(L.T("ConnEdit.Timeout"), _numTimeout, null),
            UiBuilders.CreateLabeledRow(L.T("ConnEdit.Access"), _cboAccess, null));

        _tips.SetToolTip(_txtExtra, L.T("ConnEdit.ExtraHint"));
        _tips.SetToolTip(_txtRaw, L.T("ConnEdit.ConnectionStringHint"));
        _tips.SetToolTip(_numTimeout, L.T("ConnEdit.TimeoutHint"));
        _tips.SetToolTip(_cboAccess, L.T("ConnEdit.AccessHint"));

        var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(8) };
        body.Controls.Add(advanced);
        body.Controls.Add(server);
        body.Controls.Add(identity);

        var cancel = UiBuilders.CreateSecondaryButton(L.T("Common.Cancel"));
        cancel.DialogResult = DialogResult.Cancel;
        var bottom = UiBuilders.CreateDialogBar(_btnTest, _lblStatus, _btnSave, cancel);

        Controls.Add(body);
        Controls.Add(bottom);
        AcceptButton = _btnSave;
        CancelButton = cancel;

        _cboType.SelectedIndexChanged += (_, _) => OnTypeChanged();
        _chkShowPassword.CheckedChanged += (_, _) => _txtPassword.UseSystemPasswordChar = !_chkShowPassword.Checked;
        _txtRaw.TextChanged += (_, _) => ApplyRawMode();
        _btnBrowse.Click += (_, _) => BrowseFile();
        _btnTest.Click += async (_, _) => await TestAsync();
        _btnSave.Click += async (_, _) => await SaveAsync();
        foreach (var box in new Control[] { _txtName, _txtHost, _txtDatabase })
            box.TextChanged += (_, _) => _errors.SetError(box, string.Empty);
        FormClosing += (_, _) => _testing?.Cancel();
    }

    private DatabaseType CurrentType => _types[Math.Max(0, _cboType.SelectedIndex)];

    private void LoadProfile()
    {
        _txtName.Text = _isNew ? string.Empty : _profile.Name;
        _cboEnvironment.Text = _profile.Environment;
        _shownType = _profile.Type;
        _cboType.SelectedIndex = Math.Max(0, Array.IndexOf(_types, _profile.Type));
        _txtHost.Text = _profile.Host;
        _numPort.Value = Math.Max(_numPort.Minimum, Math.Min(_numPort.Maximum, _profile.Port));
        _txtDatabase.Text = _profile.DatabaseName;
        _txtNamespace.Text = _profile.Namespace ?? string.Empty;
        _txtUser.Text = _profile.Username ?? string.Empty;
        _txtPassword.Text = _profile.Password ?? string.Empty;
        _txtExtra.Text = _profile.ExtraParams ?? string.Empty;
        _txtRaw.Text = _profile.RawConnectionString ?? string.Empty;
        _numTimeout.Value = Math.Max(0, Math.Min((int)_numTimeout.Maximum, _profile.CommandTimeoutSeconds ?? 0));
        _cboAccess.SelectedIndex = Math.Max(0, Array.FindIndex(Accesses, a => a.Access == _profile.Access));
        if (_profile.SecretUnreadable)
            SetStatus(L.T("ConnEdit.SecretUnreadable"), error: true);
        ApplyType();
    }

    private void OnTypeChanged()
    {
        var type = CurrentType;
        // The port follows the engine unless the user typed another one.
        if (_numPort.Value == 0 || _numPort.Value == DatabaseTypeInfo.DefaultPort(_shownType))
            _numPort.Value = DatabaseTypeInfo.DefaultPort(type);
        _shownType = type;
        ApplyType();
    }

    /// <summary>Shows the fields the chosen engine uses.</summary>
    private void ApplyType()
    {
        var type = CurrentType;
        var file = type == DatabaseType.Sqlite;
        _lblDatabase.Text = file ? L.T("ConnEdit.File") : L.T("ConnEdit.Database");
        _btnBrowse.Visible = file;
        _namespaceRow.Visible = type is DatabaseType.Iris or DatabaseType.Cache;
        ApplyRawMode();
    }

    /// <summary>With a whole connection string the server fields are not used.</summary>
    private void ApplyRawMode()
    {
        var raw = _txtRaw.Text.Trim().Length > 0;
        var file = CurrentType == DatabaseType.Sqlite;
        _hostRow.Visible = _portRow.Visible = !file && !raw;
        _userRow.Visible = _passwordRow.Visible = !file && !raw;
        _databaseRow.Visible = !raw || file;
    }

    private void BrowseFile()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = L.T("ConnEdit.SqliteFilter"),
            CheckFileExists = false,
            Title = L.T("ConnEdit.File")
        };
        if (_txtDatabase.Text.Trim().Length > 0) dlg.FileName = _txtDatabase.Text.Trim();
        if (dlg.ShowDialog(this) == DialogResult.OK) _txtDatabase.Text = dlg.FileName;
    }

    /// <summary>The profile as the fields describe it, on a copy of the one being edited.</summary>
    private ConnectionProfile Collect()
    {
        var profile = _profile.Clone();
        var type = CurrentType;
        profile.Name = _txtName.Text.Trim();
        profile.Environment = _cboEnvironment.Text.Trim();
        profile.Type = type;
        profile.Host = type == DatabaseType.Sqlite ? string.Empty : _txtHost.Text.Trim();
        profile.Port = type == DatabaseType.Sqlite ? 0 : (int)_numPort.Value;
        profile.DatabaseName = _txtDatabase.Text.Trim();
        profile.Namespace = (type is DatabaseType.Iris or DatabaseType.Cache) && _txtNamespace.Text.Trim().Length > 0 ? _txtNamespace.Text.Trim() : null;
        profile.Username = NullIfBlank(_txtUser.Text);
        profile.Password = _txtPassword.Text.Length > 0 ? _txtPassword.Text : null;
        profile.ExtraParams = NullIfBlank(_txtExtra.Text);
        profile.RawConnectionString = NullIfBlank(_txtRaw.Text);
        profile.CommandTimeoutSeconds = _numTimeout.Value > 0 ? (int)_numTimeout.Value : null;
        profile.Access = Accesses[Math.Max(0, _cboAccess.SelectedIndex)].Access;
        if (profile.Password is not null || profile.RawConnectionString is not null) profile.SecretUnreadable = false;
        return profile;
    }

    private static string? NullIfBlank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Marks the fields a connection cannot do without.</summary>
    private bool ValidateFields(ConnectionProfile profile, bool forSave)
    {
        var ok = true;
        if (forSave && profile.Name.Length == 0) { _errors.SetError(_txtName, L.T("ConnEdit.NameRequired")); ok = false; }
        if (!profile.IsValidForConnection())
        {
            if (profile.Type == DatabaseType.Sqlite || profile.Host.Length > 0)
                _errors.SetError(_txtDatabase, profile.Type == DatabaseType.Sqlite ? L.T("ConnEdit.FileRequired") : L.T("ConnEdit.DatabaseRequired"));
            else
                _errors.SetError(_txtHost, L.T("ConnEdit.HostRequired"));
            ok = false;
        }
        if (!ok) SetStatus(L.T("ConnEdit.Incomplete"), error: true);
        return ok;
    }

    private async Task TestAsync()
    {
        var profile = Collect();
        if (!ValidateFields(profile, forSave: false)) return;
        _testing = new CancellationTokenSource();
        _btnTest.Enabled = false;
        UseWaitCursor = true;
        SetStatus(L.T("ConnEdit.Testing", profile.Host.Length > 0 ? profile.Host : profile.DatabaseName), error: false);
        try
        {
            var result = await _profiles.TestConnectionAsync(profile, _testing.Token);
            if (IsDisposed) return;
            if (result.Success)
            {
                SetStatus(L.T("ConnEdit.TestOk"), error: false, ok: true);
                if (!_isNew) App.Buttons.StatusIndicator.SetStatus(profile.Id, true);
            }
            else
            {
                var text = L.T("ConnEdit.TestFailed", result.Error ?? string.Empty)
                    + (string.IsNullOrWhiteSpace(result.Hint) ? string.Empty : Environment.NewLine + result.Hint);
                SetStatus(text.Replace(Environment.NewLine, " "), error: true);
                MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!IsDisposed) SetStatus(L.T("ConnEdit.TestFailed", ex.Message), error: true);
        }
        finally
        {
            _testing?.Dispose();
            _testing = null;
            if (!IsDisposed)
            {
                _btnTest.Enabled = true;
                UseWaitCursor = false;
            }
        }
    }

    private async Task SaveAsync()
    {
        var profile = Collect();
        if (!ValidateFields(profile, forSave: true)) return;
        _btnSave.Enabled = false;
        try
        {
            await _profiles.SaveAsync(profile);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            SetStatus(ex.Message, error: true);
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            if (!IsDisposed) _btnSave.Enabled = true;
        }
    }

    private void SetStatus(string text, bool error, bool ok = false)
    {
        _lblStatus.Text = text;
        _lblStatus.ForeColor = error ? Color.Firebrick : ok ? Color.ForestGreen : Color.Gray;
        _tips.SetToolTip(_lblStatus, text);
    }
}
