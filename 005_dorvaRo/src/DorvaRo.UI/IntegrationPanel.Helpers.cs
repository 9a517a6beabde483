/*
 * Provides the nested helper objects whose methods serve as the panel's event handlers, filters
 * and callbacks, along with the panel's async workflow steps. Each helper holds the state its
 * callbacks need in public fields that the panel fills in. A run first samples the source in
 * health mode to find unreadable input, may switch the format and retry once, and then discovers
 * source fields and fills the mappings. A confirm step validates the built definition and previews
 * up to 20 items. The run and confirm steps both return early while IsBusy and wrap their work in
 * SetRunningState(true) and SetRunningState(false).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Buttons;
using DorvaRo.Application.Services.Health;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using UiStrings = Resources.UiStrings;

namespace DorvaRo.UI;

public sealed partial class IntegrationPanel : UserControl, IRunStatusSource
{
    private sealed partial class CellValueMatcher
    {
        public string @field;

        /// <summary>
        /// The comparison is ordinal and case-sensitive. A null cell value gives null from
        /// ToString, so such a row matches only when the field is also null.
        /// </summary>
        internal bool MatchesCell(DataGridViewRow row)
        {
            return string.Equals(row.Cells[UiStrings.aBR()].Value?.ToString(), @field, StringComparison.Ordinal);
        }
    }

    private sealed class LayoutContext
    {
        public IntegrationPanel Owner;
        public SplitContainer split;

        internal void OnDestinationKindChanged(object sender, EventArgs e)
        {
            Owner.SwitchDestinationKind((IntegrationDestinationKind)Owner._cboDestKind.SelectedIndex);
        }

        internal void OnRefreshRequested(object sender, EventArgs e)
        {
            Owner.OnEndpointChanged();
        }

        /// <summary>
        /// Places the splitter at 58% of the current width, so a width of 1000 gives 580. If the
        /// setter throws InvalidOperationException, the exception is swallowed and the previous
        /// distance stays in place.
        /// </summary>
        internal void ApplySplitterDistance(object sender, EventArgs e)
        {
            try
            {
                split.SplitterDistance = (int)(split.Width * 0.58);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private sealed class FieldState
    {
        public string stored;

        /// <summary>
        /// The comparison ignores case, so "ABC" matches a stored value of "abc".
        /// </summary>
        internal bool MatchesStoredValue(string value)
        {
            return value.Equals(stored, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class CurlCommandBuilder
    {
        public IntegrationDestination destination;
        public IntegrationPanel Owner;
        public string sample;

        /// <summary>
        /// Returns null when the destination has no secret under this name or the stored secret is
        /// empty. Otherwise it passes the stored value through the panel's _secrets.Unprotect.
        /// </summary>
        internal string ResolveSecret(string name)
        {
            if (!destination.Secrets.TryGetValue(name, out var secret) || secret.Length <= 0)
            {
                return null;
            }
            return Owner._secrets.Unprotect(secret);
        }

        /// <summary>
        /// The same builder produces both the masked and the revealed command. Only the resolver
        /// differs: DelegateCache.Instance.NoValue when revealSecrets is false, or ResolveSecret
        /// when it is true.
        /// </summary>
        internal string BuildCommand(bool revealSecrets)
        {
            Func<string, string> resolver;
            if (!revealSecrets)
            {
                resolver = DelegateCache.Instance.NoValue;
            }
            else
            {
                resolver = ResolveSecret;
            }
            return CurlCommand.Build(destination, resolver, sample);
        }
    }

    private sealed class RowSourceContext
    {
        public string source;

        internal bool MatchesSourceName(IntegrationSourceField sourceField)
        {
            return sourceField.Name.Equals(source, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class SchemaPicker
    {
        public ListBox list;
        public IReadOnlyList<string> schemas;
        public TextBox filter;
        public Form form;

        /// <summary>
        /// Rebuilds the list inside BeginUpdate and EndUpdate so the control repaints once. The
        /// first remaining item is then selected, so pressing OK right after filtering picks the
        /// top match.
        /// </summary>
        internal void PopulateList()
        {
            list.BeginUpdate();
            list.Items.Clear();
            foreach (string schema in schemas.Where(MatchesFilter))
            {
                list.Items.Add(schema);
            }
            list.EndUpdate();
            if (list.Items.Count > 0)
            {
                list.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The filter text is trimmed and matched as a case-insensitive substring. An empty or
        /// whitespace-only filter therefore keeps every schema.
        /// </summary>
        internal bool MatchesFilter(string schema)
        {
            return schema.Contains(filter.Text.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        internal void OnFilterChanged(object sender, EventArgs e)
        {
            PopulateList();
        }

        /// <summary>
        /// DialogResult is set only when an item is selected. With an empty filtered list, pressing
        /// OK leaves the dialog open.
        /// </summary>
        internal void OnOkClicked(object sender, EventArgs e)
        {
            if (list.SelectedItem != null)
            {
                form.DialogResult = DialogResult.OK;
            }
        }
    }

    private sealed class PrefixMatcher
    {
        public string target;

        /// <summary>
        /// Matches only values that start with the target followed by the UiStrings.tV() suffix,
        /// ignoring case, rather than the bare target alone.
        /// </summary>
        internal bool StartsWithTarget(string value)
        {
            return value.StartsWith(target + UiStrings.tV(), StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ProgressReporter
    {
        public IntegrationPanel Owner;
        public DateTime lastStats;
        public long? total;
        public string detail;
        public IntegrationDefinition definition;
        public int sample;
        public IntegrationResumeMode? resume;
        public SendRetryList retry;

        /// <summary>
        /// Message-bearing progress is always logged, in OrangeRed when IsError is set. Stats-only
        /// progress is forwarded only if at least 150 ms have passed since the last forwarded
        /// update. For example, a message-free update 100 ms after the last one is dropped, while
        /// one carrying a message is logged and forwarded regardless.
        /// </summary>
        internal void ReportProgress(IntegrationProgress progress)
        {
            if (progress.Message != null)
            {
                Owner.AppendLog(progress.Message, progress.IsError ? Color.OrangeRed : Color.Gainsboro);
            }
            if (progress.Message == null && (DateTime.UtcNow - lastStats).TotalMilliseconds < 150d)
            {
                return;
            }
            lastStats = DateTime.UtcNow;
            Owner.ReportProgress(progress, total, detail);
        }
    }

    private sealed class ProgressContext
    {
        public Progress<IntegrationProgress> progress;
        public ProgressReporter Reporter;

        internal Task<IntegrationRunResult> RunAsync()
        {
            // Passes Reporter.sample == 0 as a separate flag, so a sample of 0 sets it and any
            // other sample clears it. The panel's _cts token is passed for cancellation.
            return Reporter.Owner._service.RunAsync(Reporter.definition, Reporter.sample, progress, Reporter.resume, Reporter.sample == 0, Reporter.retry, Reporter.Owner._cts.Token);
        }
    }

    private async Task LoadDefinitionAsync(IntegrationDefinition definition)
    {
        // Discovery is called with 100 and the panel's cancellation token. The result replaces
        // _sourceFields entirely.
        IReadOnlyList<IntegrationSourceField> discovered = await _service.DiscoverAsync(definition.Source, 100, _cts.Token);
        _sourceFields = discovered.ToList();
        AppendLog(L.T(UiStrings.aGg(), _sourceFields.Count), Color.LightGreen);
        foreach (IntegrationSourceField sourceField in _sourceFields)
        {
            // In health mode only the field name is logged. Otherwise the name is padded to 32
            // columns and the suggested type to 9, followed by the sample value.
            string line = !_health
                ? $"{UiStrings.kM()}{sourceField.Name,-32}{UiStrings.ag()}{sourceField.SuggestedType,-9}{UiStrings.ag()}{sourceField.Sample}"
                : string.Concat(UiStrings.kM(), sourceField.Name);
            AppendLog(line, Color.Gainsboro);
        }
        // The && short-circuits, so an empty grid is filled without asking. A grid that already
        // has rows is replaced only when the user answers Yes.
        if (_grid.Rows.Count == 0 || MessageBox.Show(FindForm(), L.T(UiStrings.aGH()), L.T(UiStrings.aBy()), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            PopulateMappings(true);
        }
        _steps.SelectedIndex = 1;
    }

    private async Task<bool> ConfirmStepAsync(bool showStep)
    {
        if (IsBusy)
        {
            return false;
        }
        // The definition is built and validated before the running state is set. Validation errors
        // are joined into a single error dialog, and no preview is attempted.
        IntegrationDefinition definition = BuildDefinition2();
        IReadOnlyList<string> errors = _service.Validate(definition);
        if (errors.Count > 0)
        {
            UiBuilders.ShowError(this, string.Join(UiStrings.GX(), errors));
            return false;
        }
        SetRunningState(true);
        try
        {
            // Previews 20 items. The third argument is true only in health mode when the inspector
            // is not showing values.
            _previewItems = await _service.PreviewAsync(definition, 20, _health && !_inspector.ShowValues, _cts.Token);
            // The log line is green when no preview item reports errors and orange otherwise.
            int withErrors = _previewItems.Count(DelegateCache.Instance.HasErrors);
            AppendLog(L.T(UiStrings.aGh(), _previewItems.Count, withErrors), withErrors == 0 ? Color.LightGreen : Color.Orange);
            ShowPreviewItem(0);
            if (showStep)
            {
                _steps.SelectedIndex = 1;
            }
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppendLog(L.T(UiStrings.aCj(), ex.Message), Color.OrangeRed);
            return false;
        }
        finally
        {
            SetRunningState(false);
        }
    }

    private async Task RunIntegrationAsync(bool switched)
    {
        if (IsBusy)
        {
            return;
        }
        IntegrationDefinition definition = BuildDefinition2();
        string error = null;
        bool switchFormat = false;
        SetRunningState(true);
        try
        {
            AppendLog(L.T(UiStrings.aGI()), Color.Gainsboro);
            // Outside health mode, sampling is skipped and discovery runs directly. In health
            // mode, 20 guides, resources or messages are sampled according to the current format.
            // An error is raised only when there is at least one sample and every sample is
            // flagged unreadable.
            if (_health)
            {
                List<Hl7Unreadable> unreadable;
                if (IsTiss)
                {
                    IReadOnlyList<TissGuide> guides = await _service.SampleGuidesAsync(definition.Source, 20, _cts.Token);
                    _inspector.SetGuides(guides);
                    AppendLog(L.T(UiStrings.aGi(), guides.Count), Color.LightGreen);
                    unreadable = guides.Select(DelegateCache.Instance.GetTissUnreadable).ToList();
                    if (unreadable.Count > 0 && unreadable.All(DelegateCache.Instance.IsFlagged))
                    {
                        error = L.T(UiStrings.aGJ(), guides[0].Problems[0]);
                    }
                }
                else if (IsFhir)
                {
                    IReadOnlyList<FhirResource> resources = await _service.SampleResourcesAsync(definition.Source, 20, _cts.Token);
                    _inspector.SetResources(resources);
                    AppendLog(L.T(UiStrings.aGj(), resources.Count), Color.LightGreen);
                    unreadable = resources.Select(DelegateCache.Instance.GetFhirUnreadable).ToList();
                    if (unreadable.Count > 0 && unreadable.All(DelegateCache.Instance.HasUnreadableFlag))
                    {
                        error = L.T(UiStrings.aGK(), resources[0].Problems[0]);
                    }
                }
                else
                {
                    IReadOnlyList<Hl7Message> messages = await _service.SampleMessagesAsync(definition.Source, 20, _cts.Token);
                    _inspector.SetMessages(messages);
                    AppendLog(L.T(UiStrings.aGk(), messages.Count), Color.LightGreen);
                    unreadable = messages.Select(DelegateCache.Instance.GetHl7Unreadable).ToList();
                    if (unreadable.Count > 0 && unreadable.All(DelegateCache.Instance.HasUnreadableBits))
                    {
                        // The message key depends only on the first sample's flag. It is one key
                        // when that flag is Hl7Unreadable.NotHl7 and another key otherwise.
                        string key = unreadable[0] == Hl7Unreadable.NotHl7 ? UiStrings.aGl() : UiStrings.aGL();
                        error = L.T(key);
                    }
                }
                if (error != null)
                {
                    // On the first attempt, if every sample is a common unreadable case, the error
                    // is suppressed and a format switch is queued instead. On the retry, switched
                    // is true, so a second failure is reported and the switch is not repeated.
                    if (!switched && unreadable.All(DelegateCache.Instance.IsCommonUnreadable))
                    {
                        switchFormat = true;
                        error = null;
                    }
                    else
                    {
                        _steps.SelectedIndex = 1;
                    }
                }
            }
            // Discovery runs only when sampling raised no error and no format switch is pending.
            if (error == null && !switchFormat)
            {
                await LoadDefinitionAsync(definition);
            }
        }
        catch (IntegrationConfigException ex)
        {
            error = ex.Message;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppendLog(L.T(UiStrings.aCj(), ex.Message), Color.OrangeRed);
        }
        finally
        {
            SetRunningState(false);
        }
        if (error != null)
        {
            UiBuilders.ShowError(this, error);
        }
        // The switch happens after the finally block has reset the running state. This lets the
        // recursive call pass its IsBusy check, and it runs only once because switched is true.
        if (switchFormat)
        {
            // Selects index 1 unless the current format is FHIR, in which case it selects index 0.
            _cboFormat.SelectedIndex = !IsFhir ? 1 : 0;
            AppendLog(L.T(UiStrings.aGM(), _cboFormat.Text), Color.Orange);
            await RunIntegrationAsync(true);
        }
    }

    /// <summary>Refreshes the source picker and the destinations' profile pickers with the current connection list,
    /// keeping each picker's choice; called on every tab visit.</summary>
    public async Task ReloadProfilesAsync()
    {
        // Only profiles accepted by IsSupportedConnection are kept. The same filtered list goes to
        // the source picker, to _allProfiles and to every destination profile combo.
        List<ConnectionProfile> profiles = (await _profiles.GetAllAsync(default)).Where(DelegateCache.Instance.IsSupportedConnection).ToList();
        _dbSource.SetProfiles(profiles, _settings.Current.EffectiveEnvironments);
        _allProfiles = profiles;
        foreach (ProfileComboBox combo in _destEditors.Values.OfType<ProfileComboBox>())
        {
            // The selection is captured before SetProfiles replaces the items. It is then restored
            // by environment and name, since the refreshed list holds newly fetched profile
            // objects.
            ConnectionProfile selected = combo.SelectedProfile;
            combo.SetProfiles(profiles, _settings.Current.EffectiveEnvironments);
            if (selected is not null)
            {
                combo.SelectByIdentity(selected.Environment, selected.Name);
            }
        }
    }
}
