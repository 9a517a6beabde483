/*
 * Builds the integration panel's layout and rebuilds the destination editors whenever the
 * destination kind or endpoint profile changes. BuildLayout puts a scrollable stack on the left:
 * the kind selector, the endpoint selector and the per-field editors held in _destFields. It puts
 * the name/value grids and the execution options on the right. LoadDestination records the stored
 * profiles and the active environment, reloads the endpoint list, and replaces every editor from
 * the kind's field descriptors, keyed by field key in _destEditors and _destRows.
 * OnEndpointChanged and ApplyRoutine feed new values back through these editors and grids.
 */
using DorvaRo.Domain.Defaults;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using App.Buttons;
using App.ColumnMappingUi;

namespace DorvaRo.UI;

public sealed partial class IntegrationPanel : UserControl, IRunStatusSource
{
    /// <summary>Prefix of the destination editors' control names.</summary>
    const string GoalControlPrefix = "dest.";

    /// <summary>
    /// Runs once to build the whole panel and returns the split container for the caller to host.
    /// The LayoutContext collects the handlers wired here and is given the split at the end, so the
    /// splitter distance is applied when the split's handle is created.
    /// </summary>
    SplitContainer BuildLayout()
    {
        var layout = new LayoutContext { Owner = this };
        _cboDestKind.Items.AddRange([
            IntegrationDestinationKind.Rest.Label(), IntegrationDestinationKind.Kafka.Label(),
            IntegrationDestinationKind.Redpanda.Label(), IntegrationDestinationKind.Pulsar.Label(),
            IntegrationDestinationKind.RabbitMq.Label(),
            IntegrationDestinationKind.Soap.Label(), IntegrationDestinationKind.Grpc.Label(),
            IntegrationDestinationKind.DatabaseProcedure.Label(), IntegrationDestinationKind.DatabaseTable.Label(),
            IntegrationDestinationKind.File.Label()]);
        // Selecting index 0 before subscribing on the next line means this initial selection does
        // not raise OnDestinationKindChanged.
        _cboDestKind.SelectedIndex = 0;
        _cboDestKind.SelectedIndexChanged += layout.OnDestinationKindChanged;

        _cboOnError.Items.AddRange([L.T(Strings.Eng.OnErrorSkip), L.T(Strings.Eng.OnErrorAbort)]);
        _cboResume.Items.AddRange([L.T(Strings.Eng.ResumeContinue), L.T(Strings.Eng.ResumeTimestamp), L.T(Strings.Eng.ResumeOptimisticLock)]);
        _cboResume.SelectedIndex = 0;
        _cboOnError.SelectedIndex = 0;

        var top = UiBuilders.CreateGroupBox(L.T(Strings.Eng.ParametersDestination),
            UiBuilders.CreateLabeledRow(L.T(Strings.Eng.GoalDestination), _cboDestKind, null),
            UiBuilders.CreateLabeledRow(L.T(Strings.Eng.GoalEndpoint), _cboEndpoint, null));
        // Named without GoalControlPrefix, so it is not one of the per-field "dest." editors.
        _cboEndpoint.Name = "endpoint";
        _tips.SetToolTip(_cboEndpoint, L.T(Strings.Eng.DestinationEndpointHint));
        _cboEndpoint.SelectedIndexChanged += layout.OnRefreshRequested;

        var grpDest = new GroupBox { Text = L.T(Strings.Eng.DestinationSettings), Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8) };
        grpDest.Controls.Add(_destFields);
        var body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(4) };
        body.Controls.Add(top); body.Controls.Add(grpDest);
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        // Docking body to the top inside an AutoScroll panel keeps its natural height, so the
        // panel scrolls when the fields outgrow the view.
        scroll.Controls.Add(body); body.Dock = DockStyle.Top;

        _grpHeaders = new GroupBox { Text = L.T(Strings.Eng.FileColumns), Dock = DockStyle.Fill, Padding = new Padding(8) };
        _grpHeaders.Controls.Add(_gridHeaders);
        _grpQuery = new GroupBox { Text = L.T(Strings.Eng.QueryParameters), Dock = DockStyle.Fill, Padding = new Padding(8) };
        _grpQuery.Controls.Add(_gridQuery);
        UiBuilders.KeepGridEdits(_gridHeaders);
        UiBuilders.KeepGridEdits(_gridQuery);

        var logRow = UiBuilders.CreateCheckBoxRow(_chkLogDetails);
        // The row gets double height, and the checkbox gets AutoSize off with Dock.Fill, so a long
        // label can wrap inside the row.
        logRow.Height *= 2;
        _chkLogDetails.AutoSize = false;
        _chkLogDetails.Dock = DockStyle.Fill;
        var opts = UiBuilders.CreateGroupBox(L.T(Strings.Eng.ExecutionOptions),
            UiBuilders.CreateLabeledRow(L.T(Strings.Eng.GoalOnError), _cboOnError, null),
            UiBuilders.CreateLabeledRow(L.T(Strings.Eng.GoalMaxErrors), UiBuilders.CreateHostPanel(_numMaxErrors, 30), null),
            UiBuilders.CreateLabeledRow(L.T(Strings.Eng.GoalLimit), UiBuilders.CreateHostPanel(_numLimit, 30), null),
            UiBuilders.CreateLabeledRow(L.T(Strings.Eng.GoalResume), _cboResume, null),
            logRow);
        _tips.SetToolTip(_cboResume, L.T(Strings.Eng.ResumeHint));
        opts.Dock = DockStyle.Bottom;
        _tips.SetToolTip(_numLimit, L.T(Strings.Eng.HintPullLimit));
        _tips.SetToolTip(_chkLogDetails, L.T(_health ? Strings.Eng.HealthProbeHint : Strings.Eng.IntegrationDetailHint));
        // In health mode the checkbox is disabled, and its tooltip switches to the health-probe
        // hint.
        _chkLogDetails.Enabled = !_health;

        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        // Starts as an even 50/50 split; LoadDestination rewrites these heights to 100/0 for every
        // kind except REST.
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        main.Controls.Add(_grpHeaders, 0, 0);
        main.Controls.Add(_grpQuery, 0, 1);
        var mainPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 4, 4) };
        // Docking is laid out from the last-added control, so opts claims the bottom edge first
        // and main fills what remains.
        mainPanel.Controls.Add(main); mainPanel.Controls.Add(opts);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = 6 };
        split.Panel1.Controls.Add(scroll);
        split.Panel2.Controls.Add(mainPanel);
        layout.split = split;
        split.HandleCreated += layout.ApplySplitterDistance;
        return split;
    }

    /// <summary>
    /// The columns are named after IntegrationNameValue's properties, and the Fill weights of 40
    /// and 60 share the grid width between Name and Value.
    /// </summary>
    static DataGridView CreateGrid() => new()
    {
        Dock = DockStyle.Fill, AllowUserToResizeRows = false, RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = SystemColors.Window,
        BorderStyle = BorderStyle.FixedSingle, EditMode = DataGridViewEditMode.EditOnEnter,
        Columns =
        {
            new DataGridViewTextBoxColumn { Name = nameof(IntegrationNameValue.Name), HeaderText = L.T(Strings.Eng.GridName), FillWeight = 40 },
            new DataGridViewTextBoxColumn { Name = nameof(IntegrationNameValue.Value), HeaderText = L.T(Strings.Eng.GridValue), FillWeight = 60 }
        }
    };

    // ------- destination endpoint profile
    /// <summary>
    /// Rebuilds the endpoint selector. Index 0 is always the app environments
    /// pivot (an empty ActiveProfile saves that); the rest are this
    /// destination's own profiles. Stored profiles for an environment no
    /// longer managed are still offered, so a pin survives until removed.
    /// </summary>
    void ReloadEndpoints()
    {
        // While this flag is set, OnEndpointChanged ignores the selection changes raised by
        // repopulating the list; finally clears it even if loading throws.
        _endpointLoading = true;
        try
        {
            _cboEndpoint.Items.Clear();
            _cboEndpoint.Items.Add(L.T(Strings.Eng.DestinationEndpointPivot));
            // Merges the configured environments with the environments of stored profiles, drops
            // empty names and removes duplicates case-insensitively, keeping the first spelling.
            // Settings Dev, Prod plus profiles prod, Test gives Dev, Prod, Test.
            var envs = _settings.Current.EffectiveEnvironments.Select(e => e.Name)
                .Concat(_endpointProfiles.Select(p => p.Environment))
                .Where(n => n.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var env in envs) _cboEndpoint.Items.Add(env);
            // When IsActiveEndpoint matches nothing, FindIndex returns -1 and +1 turns that into
            // 0, the pivot. An active Test in the example above gives index 2 + 1 = 3.
            var sel = _endpointActive.Length == 0 ? 0 : envs.FindIndex(IsActiveEndpoint) + 1;
            _cboEndpoint.SelectedIndex = Math.Max(0, sel);
        }
        finally { _endpointLoading = false; }
    }

    /// <summary>
    /// The selected profile drives the resolved endpoint shown below;
    /// reselecting the active profile changes nothing.
    /// </summary>
    void OnEndpointChanged()
    {
        // Skips selection changes raised while ReloadEndpoints repopulates the list.
        if (_endpointLoading) return;
        // The pivot at index 0, or no selection, maps to an empty ActiveProfile.
        var active = _cboEndpoint.SelectedIndex > 0 ? _cboEndpoint.SelectedItem?.ToString() ?? "" : "";
        // The comparison ignores case, so choosing the same environment in another casing also
        // does nothing.
        if (active.Equals(_endpointActive, StringComparison.OrdinalIgnoreCase)) return;
        var cfg = BuildDestination();
        cfg.ActiveProfile = active;
        // An environment with no stored profile gets an empty one, so FindProfile can resolve the
        // new ActiveProfile when it is reloaded.
        if (active.Length > 0 && cfg.FindProfile(active) == null)
            cfg.Profiles.Add(new EndpointProfile { Environment = active });
        // Reloading the same kind re-renders the editors from the resolved view and updates
        // _endpointActive, so a later reselection of this environment returns early.
        LoadDestination(_currentKind, cfg);
    }

    /// <summary>Build the editors for this destination and populate them.</summary>
    void LoadDestination(IntegrationDestinationKind kind, IntegrationDestination cfg)
    {
        // Profiles are kept through CloneProfile, separately from cfg.Profiles; the active
        // environment is empty when ActiveProfile matches no stored profile.
        _endpointProfiles = cfg.Profiles.Select(CloneProfile).ToList();
        _endpointActive = (cfg.FindProfile(cfg.ActiveProfile)?.Environment) ?? "";
        // The unresolved config is kept in _endpointBase, while the editors below are filled from
        // the Effective() view.
        _endpointBase = cfg;
        cfg = cfg.Effective();
        _endpointView = cfg;
        ReloadEndpoints();
        _currentKind = kind;
        _destFields.SuspendLayout();
        // The ToList snapshot allows removing controls while iterating; each old editor row is
        // disposed as well as detached.
        foreach (var old in _destFields.Controls.Cast<Control>().ToList()) { _destFields.Controls.Remove(old); old.Dispose(); }
        _destEditors.Clear(); _destRows.Clear();
        var rows = new List<Control>();

        var descriptor = _destinations.Describe(kind);
        // Basic fields come first, then advanced ones, each group keeping the descriptor's order.
        foreach (var fd in descriptor.Where(f => !f.Advanced).Concat(descriptor.Where(f => f.Advanced)))
        {
            var stored = cfg.Get(fd.Key, fd.Default);
            Control ed;
            switch (fd.Kind)
            {
                case DestinationFieldKind.Choice:
                    ed = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList }; ((ComboBox)ed).Items.AddRange(fd.Choices ?? []);
                    ((ComboBox)ed).SelectedIndex = Math.Max(0, Array.FindIndex(fd.Choices ?? [], x => x.Equals(stored, StringComparison.OrdinalIgnoreCase)));
                    break;
                case DestinationFieldKind.Connection:
                    var pc = new ProfileComboBox { Dock = DockStyle.Fill };
                    pc.SetProfiles(_allProfiles, _settings.Current.EffectiveEnvironments);
                    // The connection is found by the scope value stored under key + ScopeSuffix
                    // together with the stored identity; an empty stored value leaves nothing
                    // selected.
                    if (stored.Length > 0) pc.SelectByIdentity(cfg.Get(fd.Key + IntegrationDefaults.ScopeSuffix, ""), stored);
                    else pc.SelectedIndex = -1;
                    ed = pc;
                    break;
                // Only text that bool.TryParse reads as true checks the box; empty or invalid text
                // leaves it unchecked.
                case DestinationFieldKind.Check: ed = new CheckBox { Text = L.Field(fd.Label), AutoSize = true, Checked = bool.TryParse(stored, out var b) && b }; break;
                // A saved secret is never put back into the box; a placeholder only signals that
                // one exists.
                case DestinationFieldKind.Secret: ed = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = cfg.Secrets.TryGetValue(fd.Key, out var sv) && sv.Length > 0 ? L.T(Strings.Eng.KeepSavedSecretPlaceholder) : "" }; break;
                // Number fields show their default as a placeholder, while Text still carries the
                // stored value.
                default: ed = new TextBox { Dock = DockStyle.Fill, Text = stored, PlaceholderText = fd.Kind == DestinationFieldKind.Number ? fd.Default : "" }; break;
            }
            // A field with key K gets the editor name "dest." + K.
            _destEditors[fd.Key] = ed; ed.Name = GoalControlPrefix + fd.Key;
            if (fd.Hint.Length > 0) _tips.SetToolTip(ed, L.Hint(fd.Hint));
            var container = fd.Kind == DestinationFieldKind.Check
                ? UiBuilders.CreateCheckBoxRow((CheckBox)ed)
                : UiBuilders.CreateLabeledRow(L.Field(fd.Label), ed, null);
            _destRows[fd.Key] = container; rows.Add(container);
            // The handler is attached after the initial selection, so populating a combo does not
            // raise OnSaveClick; later selection changes, including those made by ApplyRoutine,
            // do.
            if (ed is ComboBox combo) combo.SelectedIndexChanged += OnSaveClick;
        }
        // Only REST gets the test and payload-preview row, which is appended after every field.
        if (kind == IntegrationDestinationKind.Rest)
        {
            var btnTest = UiBuilders.CreateSecondaryButton(L.T(Strings.Eng.Btn_TestConnection));
            var btnView = UiBuilders.CreateSecondaryButton(L.T(Strings.Eng.BtnPreviewPayload));
            btnTest.AutoSize = btnView.AutoSize = true;
            btnTest.Click += OnCloseClick; btnView.Click += OnCancelClick2;
            _tips.SetToolTip(btnTest, L.T(Strings.Eng.TestConnectionHintSeeded));
            _tips.SetToolTip(btnView, L.T(Strings.Eng.BtnPreviewPayloadTip));
            var btnFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, WrapContents = false };
            btnFlow.Controls.AddRange(new Control[] { btnTest, btnView });
            var testRow = UiBuilders.CreateLabeledRow(Strings.Eng.TestConnectionHint, btnFlow, null);
            testRow.Height = 42;
            rows.Add(testRow);
        }
        if (kind == IntegrationDestinationKind.Grpc)
        {
            var btn = UiBuilders.CreateSecondaryButton(L.T(Strings.Eng.HttpRegenerateSwagger)); btn.Dock = DockStyle.Left; btn.AutoSize = true; btn.Click += OnSelectClick;
            var panel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            panel.Controls.Add(btn);
            // Inserted at index 0, so the gRPC regenerate button sits above every field.
            rows.Insert(0, UiBuilders.CreateLabeledRow(Strings.Eng.HttpSwaggerHintShort, panel, null));
        }
        if (kind == IntegrationDestinationKind.Soap)
        {
            var btn = UiBuilders.CreateSecondaryButton(L.T(Strings.Eng.ProcedurePickSelect));
            btn.Dock = DockStyle.Left; btn.AutoSize = true; btn.Click += OnAdvanceClick;
            var panel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            panel.Controls.Add(btn);
            // The SOAP routine picker also goes to the top.
            rows.Insert(0, UiBuilders.CreateLabeledRow(Strings.Eng.GoalSelectProcedure, panel, null));
        }
        if (kind == IntegrationDestinationKind.DatabaseProcedure)
        {
            var btn = UiBuilders.CreateSecondaryButton(L.T(Strings.Eng.FunctionPickSelect));
            btn.Dock = DockStyle.Left; btn.AutoSize = true; btn.Click += OnDeleteClick;
            var panel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            panel.Controls.Add(btn);
            // Math.Min puts the function picker second, below the first field, or first when there
            // are no rows; with 3 rows it is inserted at index 1.
            rows.Insert(Math.Min(1, rows.Count), UiBuilders.CreateLabeledRow("", panel, null));
        }

        // add rows in reverse so stacking reads top-to-bottom
        for (var i = rows.Count - 1; i >= 0; i--) { rows[i].Dock = DockStyle.Top; _destFields.Controls.Add(rows[i]); }
        // Visibility is applied while layout is still suspended, so hidden rows never show before
        // ResumeLayout.
        UpdateDestinationVisibility();
        _destFields.ResumeLayout(true);

        // Both grids are filled from the effective view, whatever kind is shown.
        FillNameValueGrid(_gridHeaders, cfg.Headers);
        FillNameValueGrid(_gridQuery, cfg.Query);
        // The same headers grid is reused for every kind; only its caption changes.
        _grpHeaders.Text = kind switch
        {
            IntegrationDestinationKind.Rest or IntegrationDestinationKind.Soap => L.T(Strings.Eng.FileColumns),
            IntegrationDestinationKind.Pulsar => L.T(Strings.Eng.GoalHeaders),
            IntegrationDestinationKind.Grpc => L.T(Strings.Eng.HttpHeaders),
            IntegrationDestinationKind.DatabaseProcedure => L.T(Strings.Eng.ParamsInputFunction),
            _ => L.T(Strings.Eng.GoalMessage),
        };
        // The query grid is shown only for REST, and the headers grid is hidden for table and file
        // destinations.
        _grpQuery.Visible = kind == IntegrationDestinationKind.Rest;
        _grpHeaders.Visible = kind != IntegrationDestinationKind.DatabaseTable && kind != IntegrationDestinationKind.File;
        if (_grpQuery.Parent is TableLayoutPanel layout)
        {
            // The grids' parent is the two-row table from BuildLayout; outside REST the headers
            // row takes 100% and the query row collapses to 0.
            layout.RowStyles[0].Height = kind == IntegrationDestinationKind.Rest ? 50 : 100;
            layout.RowStyles[1].Height = kind == IntegrationDestinationKind.Rest ? 50 : 0;
        }
    }

    void PickRoutine()
    {
        // The routine picker needs the connection profile chosen in the ProfileKey editor; if
        // there is none, an orange log line explains this and nothing opens.
        var profile = _destEditors.TryGetValue(IntegrationDefaults.ProfileKey, out var ed)
            && ed is ProfileComboBox pc ? pc.SelectedProfile : null;
        if (profile == null)
        { AppendLog(L.T(Strings.Eng.ProcedurePickNeedsSource), Color.Orange); return; }
        // The picker opens for the chosen profile's provider and is disposed when the method
        // exits.
        using var picker = new RoutineSelectionForm(_factory.GetProvider(profile.Type), profile);
        // Cancelling, or closing with no routine selected, leaves the editors untouched.
        if (picker.ShowDialog(FindForm()) != DialogResult.OK || picker.Selected is not { } r) return;
        ApplyRoutine(r);
    }

    /// <summary>
    /// Writes a picked routine into the operation editor and the function-kind combo, and replaces
    /// the headers grid with one row per parameter, each with an empty value.
    /// </summary>
    void ApplyRoutine(RoutineInfo r)
    {
        if (_destEditors.TryGetValue(IntegrationDefaults.OperationKey, out var n)) n.Text = r.Name;
        // A routine of kind Function selects the scalar entry; every other kind selects the
        // procedure entry.
        if (_destEditors.TryGetValue(IntegrationDefaults.FunctionKindKey, out var ed) && ed is ComboBox cbo)
            cbo.SelectedItem = r.Kind == RoutineKind.Function ? Strings.Eng.FunctionKindScalar : Strings.Eng.FunctionKindProcedure;
        // Rows already in the headers grid are replaced by the parameter list rather than merged
        // with it.
        FillNameValueGrid(_gridHeaders, r.Parameters.Select(p => new IntegrationNameValue { Name = p.Name, Value = "" }).ToList());
        AppendLog(L.T(Strings.Eng.ProcedurePickApplied, r.Name, r.Parameters.Count), Color.LightGreen);
        if (r.Parameters.Count > 0)
            AppendLog(L.T(Strings.Eng.ProcedurePickParameters, string.Join(Strings.Eng.ListSeparator, r.Parameters.Select(p => p.Name))), Color.Gainsboro);
        // An orange note is logged when any parameter is an output parameter.
        if (r.Parameters.Any(p => p.IsOutput)) AppendLog(L.T(Strings.Eng.ProcedurePickDefaults), Color.Orange);
    }
}
