using App.Buttons;
using DorvaRo.Application.Cli;
using DorvaRo.Domain;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;

namespace App.ColumnMappingUi;

/// <summary>
/// The start wizard: the user picks what to do (<see cref="Goal"/>) and the connections it works on
/// (<see cref="Source"/>, <see cref="Target"/>), or a saved preset of that kind (<see cref="PresetFile"/>),
/// which can open straight in its tab (<see cref="OpenFullScreen"/>). The shell then opens the tab of
/// the goal with these filled in.
/// </summary>
internal sealed class SyncWizardForm : Form
{
    private const string LastRunKey = "wizard";

    private static readonly (DataAction Goal, string Title, string Hint)[] Goals =
    [
        (DataAction.Migrate, L.T("Wizard.Goal.Migrate"), L.T("Wizard.Goal.MigrateHint")),
        (DataAction.KeepInSync, L.T("Wizard.Goal.KeepInSync"), L.T("Wizard.Goal.KeepInSyncHint")),
        (DataAction.Compare, L.T("Wizard.Goal.Compare"), L.T("Wizard.Goal.CompareHint")),
        (DataAction.CloneTable, L.T("Wizard.Goal.CloneTable"), L.T("Wizard.Goal.CloneTableHint")),
        (DataAction.ExportFile, L.T("Wizard.Goal.ExportFile"), L.T("Wizard.Goal.ExportFileHint")),
        (DataAction.LoadData, L.T("Wizard.Goal.LoadData"), L.T("Wizard.Goal.LoadDataHint")),
        (DataAction.SendToApi, L.T("Wizard.Goal.SendToApi"), L.T("Wizard.Goal.SendToApiHint")),
        (DataAction.GenerateData, L.T("Wizard.Goal.GenerateData"), L.T("Wizard.Goal.GenerateDataHint")),
    ];

    private readonly IAppSettings _settings;
    private readonly IProviderFactory _factory;
    private readonly List<RadioButton> _goalButtons = [];
    private readonly ProfileComboBox _cboSource = new();
    private readonly ProfileComboBox _cboTarget = new();
    private readonly CheckBox _chkPreset = new() { Text = L.T("Wizard.UsePreset"), AutoSize = true };
    private readonly TextBox _txtPreset = new();
    private readonly Button _btnPreset = UiBuilders.CreateSecondaryButton(L.T("Common.Browse"));
    private readonly CheckBox _chkOpen = new() { Text = L.T("Wizard.OpenPreset"), AutoSize = true, Checked = true };
    private readonly Label _lblStatus = new() { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.Gray };
    private readonly Button _btnTest = UiBuilders.CreateSecondaryButton(L.T("Wizard.Test"));
    private Control _sourceRow = null!;
    private Control _targetRow = null!;
    private Control _presetRows = null!;

    /// <summary>What the user chose to do.</summary>
    public DataAction Goal { get; private set; } = DataAction.Migrate;

    /// <summary>The connection the goal reads from; null for loading a file.</summary>
    public ConnectionProfile? Source { get; private set; }

    /// <summary>The connection the goal writes to or compares with, when it has one.</summary>
    public ConnectionProfile? Target { get; private set; }

    /// <summary>The preset file chosen for the goal, or null.</summary>
    public string? PresetFile { get; private set; }

    /// <summary>The preset opens straight in its tab instead of pre-filling the goal's panel.</summary>
    public bool OpenFullScreen { get; private set; }

    public SyncWizardForm(List<ConnectionProfile> profiles, IAppSettings settings, IProviderFactory factory,
        ISyncService sync, JobRunner jobRunner)
    {
        _settings = settings;
        _factory = factory;

        Text = L.T("Wizard.Title");
        ClientSize = new Size(900, 600);
        MinimumSize = new Size(760, 540);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        var environments = settings.Current.EffectiveEnvironments;
        _cboSource.SetProfiles(profiles.Where(p => DatabaseTypeInfo.IsConnectable(p.Type)), environments);
        _cboTarget.SetProfiles(profiles.Where(p => DatabaseTypeInfo.IsSyncTarget(p.Type)).Select(p => p.Clone()), environments);
        BuildLayout();
        Recall();
    }

    /// <summary>The brand column of the start screens: the logo over the product's tagline, docked left.</summary>
    public static Control BuildTaglinePanel()
    {
        var panel = new Panel { Dock = DockStyle.Left, Width = 210, BackColor = UiBuilders.BrandNavy, Padding = new Padding(16, 20, 16, 16) };
        var tagline = new Label
        {
            Dock = DockStyle.Fill,
            Text = L.T("Wizard.Tagline"),
            ForeColor = Color.White,
            Font = new Font(L.UiFont, 11f),
            TextAlign = ContentAlignment.TopLeft
        };
        panel.Controls.Add(tagline);
        if (LazyBitmapImage.Value is { } logo)
        {
            panel.Controls.Add(new PictureBox
            {
                Dock = DockStyle.Top,
                Height = 72,
                Image = logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 0, 12)
            });
        }
        else
        {
            panel.Controls.Add(new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Text = L.T("Main.Title"),
                ForeColor = Color.White,
                Font = new Font(L.UiFont, 16f, FontStyle.Bold)
            });
        }
        return panel;
    }

    private void BuildLayout()
    {
        var goals = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 4, 0, 4) };
        goals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        goals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (var i = 0; i < Goals.Length; i++)
        {
            var (goal, title, hint) = Goals[i];
            var button = new RadioButton
            {
                Text = title,
                Tag = goal,
                AutoSize = true,
                Font = new Font(L.UiFont, 9.5f, FontStyle.Bold),
                Margin = new Padding(4, 6, 4, 0)
            };
            // Each button sits in a cell of its own, so choosing one clears the others here.
            button.CheckedChanged += (_, _) => { if (!button.Checked) return; foreach (var other in _goalButtons) other.Checked = other == button; OnGoalChanged(); };
            var caption = new Label { Text = hint, AutoSize = false, Height = 34, Dock = DockStyle.Fill, ForeColor = Color.DimGray, Padding = new Padding(20, 0, 4, 0) };
            caption.Click += (_, _) => button.Checked = true;
            var cell = new Panel { Dock = DockStyle.Fill, Height = 62, Margin = new Padding(0) };
            cell.Controls.Add(caption);
            button.Dock = DockStyle.Top;
            cell.Controls.Add(button);
            _goalButtons.Add(button);
            goals.Controls.Add(cell, i % 2, i / 2);
        }

        _sourceRow = UiBuilders.CreateLabeledRow(L.T("Common.Source"), _cboSource, null);
        _targetRow = UiBuilders.CreateLabeledRow(L.T("Common.Target"), _cboTarget, null);
        var presetRow = UiBuilders.CreateLabeledRow(L.T("Wizard.PresetFile"), _txtPreset, _btnPreset);
        var presetPanel = new Panel { Dock = DockStyle.Top, Height = UiBuilders.CheckRowHeight * 2 + UiBuilders.RowHeight };
        var openRow = UiBuilders.CreateCheckBoxRow(_chkOpen);
        var useRow = UiBuilders.CreateCheckBoxRow(_chkPreset);
        presetPanel.Controls.Add(openRow);
        presetPanel.Controls.Add(presetRow);
        presetPanel.Controls.Add(useRow);
        openRow.Dock = presetRow.Dock = useRow.Dock = DockStyle.Top;
        _presetRows = presetPanel;

        var goalBox = new GroupBox { Text = L.T("Wizard.WhatToDo"), Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        goalBox.Controls.Add(goals);
        var connections = UiBuilders.CreateGroupBox(L.T("Wizard.Connections"), _sourceRow, _targetRow, _presetRows);

        var center = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12, 8, 12, 8) };
        center.Controls.Add(connections);
        center.Controls.Add(goalBox);

        var ok = UiBuilders.CreatePrimaryButton(L.T("Wizard.Start"));
        ok.Click += (_, _) => Confirm();
        var cancel = UiBuilders.CreateSecondaryButton(L.T("Common.Cancel"));
        cancel.DialogResult = DialogResult.Cancel;
        var bottom = UiBuilders.CreateDialogBar(_btnTest, _lblStatus, ok, cancel);

        Controls.Add(center);
        Controls.Add(BuildTaglinePanel());
        Controls.Add(bottom);
        Controls.Add(UiBuilders.CreateSectionHeader(Text));
        AcceptButton = ok;
        CancelButton = cancel;

        _chkPreset.CheckedChanged += (_, _) => ApplyPresetState();
        _btnPreset.Click += (_, _) => BrowsePreset();
        _btnTest.Click += async (_, _) => await TestAsync();
    }

    private DataAction CurrentGoal => _goalButtons.FirstOrDefault(b => b.Checked)?.Tag is DataAction goal ? goal : DataAction.Migrate;

    private static bool NeedsSource(DataAction goal) => goal != DataAction.LoadData;

    private static bool NeedsTarget(DataAction goal) =>
        goal is DataAction.Migrate or DataAction.KeepInSync or DataAction.Compare or DataAction.CloneTable or DataAction.LoadData;

    private static bool HasPresets(DataAction goal) => goal is DataAction.Migrate or DataAction.KeepInSync or DataAction.Compare;

    private void OnGoalChanged()
    {
        var goal = CurrentGoal;
        _sourceRow.Visible = NeedsSource(goal);
        _targetRow.Visible = NeedsTarget(goal);
        _presetRows.Visible = HasPresets(goal);
        ApplyPresetState();
        _lblStatus.Text = string.Empty;
    }

    private void ApplyPresetState()
    {
        var use = _chkPreset.Checked && HasPresets(CurrentGoal);
        _txtPreset.Enabled = _btnPreset.Enabled = _chkOpen.Enabled = use;
    }

    private void BrowsePreset()
    {
        var folder = Path.Combine(AppDataDir.Root, CurrentGoal == DataAction.Compare ? "ComparePresets" : "replicators");
        using var dlg = new OpenFileDialog
        {
            Filter = L.T("Wizard.PresetFilter"),
            InitialDirectory = Directory.Exists(folder) ? folder : AppDataDir.Root
        };
        if (dlg.ShowDialog(this) == DialogResult.OK) _txtPreset.Text = dlg.FileName;
    }

    /// <summary>Tries the chosen connections, so a wrong one shows before its tab opens.</summary>
    private async Task TestAsync()
    {
        var goal = CurrentGoal;
        var profiles = new[] { NeedsSource(goal) ? _cboSource.SelectedProfile : null, NeedsTarget(goal) ? _cboTarget.SelectedProfile : null }
            .Where(p => p is not null).Cast<ConnectionProfile>().ToList();
        if (profiles.Count == 0) { SetStatus(L.T("Wizard.NothingToTest"), true); return; }
        _btnTest.Enabled = false;
        UseWaitCursor = true;
        try
        {
            var failures = new List<string>();
            foreach (var profile in profiles)
            {
                SetStatus(L.T("Wizard.Testing", profile.Name), false);
                ConnectionTestResult result;
                try { result = await _factory.GetProviderFor(profile).TestConnectionAsync(profile); }
                catch (Exception ex) { result = ConnectionTestResult.Fail(ex.Message); }
                StatusIndicator.SetStatus(profile.Id, result.Success);
                if (!result.Success) failures.Add(profile.Name + ": " + result.Error);
            }
            if (IsDisposed) return;
            SetStatus(failures.Count == 0 ? L.T("Wizard.TestOk") : string.Join("  ·  ", failures), failures.Count > 0);
        }
        finally
        {
            if (!IsDisposed)
            {
                _btnTest.Enabled = true;
                UseWaitCursor = false;
            }
        }
    }

    private void Confirm()
    {
        var goal = CurrentGoal;
        var source = NeedsSource(goal) ? _cboSource.SelectedProfile : null;
        var target = NeedsTarget(goal) ? _cboTarget.SelectedProfile : null;
        if (NeedsSource(goal) && source is null) { SetStatus(L.T("Wizard.NeedSource"), true); return; }
        if (NeedsTarget(goal) && target is null) { SetStatus(L.T("Wizard.NeedTarget"), true); return; }
        if ((goal is DataAction.Migrate or DataAction.KeepInSync or DataAction.Compare or DataAction.CloneTable)
            && source is not null && target is not null && source.Id == target.Id)
        {
            SetStatus(L.T("Wizard.SameConnection"), true);
            return;
        }
        string? preset = null;
        if (HasPresets(goal) && _chkPreset.Checked)
        {
            preset = _txtPreset.Text.Trim();
            if (!File.Exists(preset)) { SetStatus(L.T("Wizard.PresetMissing"), true); return; }
        }

        Goal = goal;
        Source = source;
        Target = target;
        PresetFile = preset;
        OpenFullScreen = preset is not null && _chkOpen.Checked;
        LastRunMemory.Save(_settings, LastRunKey, new LastChoice(goal, source?.Id, target?.Id));
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Recall()
    {
        var last = LastRunMemory.Recall<LastChoice>(_settings, LastRunKey);
        var goal = last?.Goal ?? DataAction.Migrate;
        (_goalButtons.FirstOrDefault(b => b.Tag is DataAction g && g == goal) ?? _goalButtons[0]).Checked = true;
        // A remembered connection deleted since leaves the default choice.
        if (last?.Source is { } sourceId && _cboSource.Items.OfType<ConnectionProfile>().Any(p => p.Id == sourceId)) _cboSource.SelectById(sourceId);
        if (last?.Target is { } targetId && _cboTarget.Items.OfType<ConnectionProfile>().Any(p => p.Id == targetId)) _cboTarget.SelectById(targetId);
        if (_cboTarget.SelectedProfile is { } target && _cboSource.SelectedProfile is { } source && target.Id == source.Id)
        {
            var targets = _cboTarget.Items.OfType<ConnectionProfile>().ToList();
            if ((DorvaRo.UI.StructureComparePanel.FindMatchingProfile(targets, source) ?? targets.FirstOrDefault(p => p.Id != source.Id)) is { } other)
                _cboTarget.SelectById(other.Id);
        }
        OnGoalChanged();
    }

    private void SetStatus(string text, bool error)
    {
        _lblStatus.Text = text;
        _lblStatus.ForeColor = error ? Color.Firebrick : Color.Gray;
    }

    /// <summary>The wizard's last choice, remembered between sessions.</summary>
    internal sealed record LastChoice(DataAction Goal, Guid? Source, Guid? Target);
}
