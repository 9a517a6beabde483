/*
 * Rebuilds the connection tree from the stored profiles and opens the shell's modal dialogs: older
 * releases, seed data, settings and the goal wizard. RunConnectionSetupAsync groups each profile
 * under nested environment nodes, keeps the user's collapsed groups, then makes every operation
 * panel reload its profile list. The seed-data and settings dialogs call it again only after they
 * report a change, so the tree and panels refresh together. The wizard hands its picked
 * connections to the panel that owns the chosen goal and switches to that panel's tab.
 */
using System.Drawing;
using System.Windows.Forms;
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Licensing;
using DorvaRo.Localization;
using DorvaRo.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace DorvaRo.UI;

/// <summary>
/// Main shell window: connection tree on the left, database operation tabs on the
/// right.
/// </summary>
public sealed partial class MainShellForm : Form
{
    #region Methods

    /// <summary>Reloads the connection tree and pushes the fresh profile list down to every operation tab.</summary>
    private async Task RunConnectionSetupAsync()
    {
        List<ConnectionProfile> profiles = await _profiles.GetAllAsync();
        // When the tree already has nodes the set comes from GetTreeNodeNames; on the first build
        // it comes from the saved CollapsedConnectionGroups. Either way names match ignoring case.
        HashSet<string> collapsedGroups = new HashSet<string>(
            _tree.Nodes.Count > 0 ? GetTreeNodeNames() : _settings.Current.CollapsedConnectionGroups,
            StringComparer.OrdinalIgnoreCase);

        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        // Maps each normalized environment name to its position in the settings list, keeping the
        // first index on duplicates: environments "Prod", "prod", "Test" give Prod→0 and Test→2.
        var order = _settings.Current.EffectiveEnvironments
            .Select((environment, index) => (Name: EnvironmentPath.Normalize(environment.Name), Index: index))
            .GroupBy(position => position.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => (int?)group.First().Index, StringComparer.OrdinalIgnoreCase);
        _groupFont ??= new Font(_tree.Font, FontStyle.Bold);

        // Profiles whose environment has no position sort after all configured ones
        // (int.MaxValue), then by environment name, then by profile name.
        foreach (ConnectionProfile profile in profiles
                     .OrderBy(p => order.TryGetValue(EnvironmentPath.Normalize(p.Environment), out int? position) ? position : int.MaxValue)
                     .ThenBy(p => EnvironmentPath.Normalize(p.Environment), StringComparer.OrdinalIgnoreCase)
                     .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            string[] segments = EnvironmentPath.Split(profile.Environment);
            if (segments.Length == 0)
            {
                // A profile with no environment segments is filed under one localized catch-all
                // group.
                segments = new[] { L.T("tree.otherEnvironment") };
            }

            TreeNodeCollection collection = _tree.Nodes;
            string path = string.Empty;
            foreach (string segment in segments)
            {
                // Node names are the cumulative path, so segments "Prod","EU" make groups named
                // "Prod" and "Prod" + Separator + "EU"; these names are what the collapsed-group
                // set matches.
                path = path.Length == 0 ? segment : path + ConnectionGroupKey.Separator + segment;
                // The lookup searches only the current level, so equal segment text under
                // different parents stays in separate groups.
                TreeNode? group = collection.Cast<TreeNode>().FirstOrDefault(node => node.Name == path);
                if (group is null)
                {
                    group = collection.Add(path, segment, CollapsedImageIndex, CollapsedImageIndex);
                    group.NodeFont = _groupFont;
                    group.ForeColor = GetEnvironmentColor(path);
                }

                collection = group.Nodes;
            }

            // The node key is the profile Id and both image keys are the database type name; the
            // Tag keeps the profile for later use.
            TreeNode node = collection.Add(
                profile.Id.ToString(),
                profile.Name + L.T("tree.node.open") + DatabaseTypeInfo.DisplayName(profile.Type) + L.T("tree.node.close"),
                profile.Type.ToString(),
                profile.Type.ToString());
            node.Tag = profile;
            node.ForeColor = GetEnvironmentColor(EnvironmentPath.Normalize(profile.Environment));
            UpdateNodeTooltip(node);
        }

        // Everything is expanded first, so afterwards only groups named in the collapsed set end
        // up closed.
        _tree.ExpandAll();
        // ToList takes a snapshot before collapsing, and the list is walked in reverse.
        foreach (TreeNode node in EnumerateTreeNodes(_tree.Nodes).Reverse().ToList())
        {
            if (collapsedGroups.Contains(node.Name))
            {
                node.Collapse();
            }
        }

        // Runs after the collapse pass, so each node is seen in its final expanded or collapsed
        // state.
        foreach (TreeNode group in EnumerateTreeNodes(_tree.Nodes))
        {
            UpdateNodeImage(group);
        }

        // The tree is redrawn before the panel reloads; each panel reload is awaited in turn.
        _tree.EndUpdate();
        UpdateToolStripEnabledState();
        await _syncPanel.ReloadProfilesAsync();
        await _replicatorPanel.ReloadProfilesAsync();
        await _clonePanel.LoadProfilesAsync();
        await _exportPanel.ReloadProfilesAsync();
        await _codeGenPanel.ReloadProfilesAsync();
        await _dataGenPanel.ReloadProfilesAsync();
        await _integrationPanel.ReloadProfilesAsync();
        await _healthPanel.ReloadProfilesAsync();
        await _dataViewPanel.ReloadProfilesAsync();
        await _structurePanel.ReloadProfilesAsync();
        await _dataComparePanel.ReloadProfilesAsync();
    }

    /// <summary>
    /// Lists the DorvaRo releases older than this one and opens the update
    /// window on them — or states that there is none to go back to.
    /// </summary>
    private async Task ShowOlderVersionsAsync()
    {
        // When TryOpenActivation returns true, no release check is made.
        if (TryOpenActivation())
        {
            return;
        }

        _statusLabel.Text = L.T("status.updates.checking");
        IReadOnlyList<UpdateCheckResult> releases = await _updates.ListOlderVersionsAsync();
        // The status returns to ready before the result is inspected, so it is reset on both the
        // empty and the non-empty path.
        _statusLabel.Text = L.T("status.ready");

        if (releases.Count == 0)
        {
            MessageBox.Show(this, L.T("update.upToDate"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The first listed release is passed as the one to show, together with the full list.
        using var dialog = new UpdateDialog(releases[0], _updateInstaller, _releaseHistory, _updateLinkProvider, _updateCredentials, _license.Current, releases);
        dialog.ShowDialog(this);
    }

    /// <summary>Opens the seed-data dialog and reloads the connections when it changed anything.</summary>
    private async Task OpenSeedDataAsync()
    {
        using var dialog = new SeedDataForm(_settings, _profiles);
        dialog.ShowDialog(this);
        // Reloads the tree and panels only when the dialog reports a change.
        if (dialog.Changed)
        {
            await RunConnectionSetupAsync();
        }
    }

    /// <summary>Opens the application settings dialog.</summary>
    private async Task OpenSettingsAsync()
    {
        using var dialog = new SettingsForm(_settings);
        // The layout-reset handler is attached before the dialog opens; a reset happens even if
        // the dialog is then cancelled.
        dialog.LayoutReset += ResetWindowLayout;
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Only an OK result reloads connections, so a cancelled dialog leaves the tree as it was.
        await RunConnectionSetupAsync();
    }

    /// <summary>
    /// Opens the wizard, where the user picks connections and a goal to start, then
    /// switches to the operation tab for that goal. A saved preset opened full screen
    /// goes straight to its own tab.
    /// </summary>
    private async Task OpenWizardAsync()
    {
        List<ConnectionProfile> profiles = await _profiles.GetAllAsync();

        using var wizard = new SyncWizardForm(profiles, _settings, _factory, _syncService, _jobRunner);

        if (wizard.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Loading data is handled before the source check because it switches the sync panel to a
        // file source; the target is optional.
        if (wizard.Goal is DataAction.LoadData)
        {
            _syncPanel.UseFileSource();
            if (wizard.Target is not null)
            {
                _syncPanel.SetTarget(wizard.Target);
            }

            ShowTab(_tabSync);
            return;
        }

        ConnectionProfile? source = wizard.Source;
        if (source is null)
        {
            return;
        }

        // A preset opened full screen skips the normal pre-fill below.
        if (wizard.OpenFullScreen && wizard.PresetFile is { } presetFile)
        {
            switch (wizard.Goal)
            {
                case DataAction.Compare:
                    _dataComparePanel.OpenPresetFile(presetFile);
                    ShowTab(_tabDataCompare);
                    break;

                case DataAction.ExportFile:
                    _exportPanel.SetSource(source);
                    if (_exportPanel.Parent is TabPage exportTab)
                    {
                        ShowTab(exportTab);
                    }
                    break;

                // The tab is shown before the preset file is awaited.
                default:
                    ShowTab(_tabReplicator);
                    await _replicatorPanel.OpenPresetFileAsync(presetFile);
                    break;
            }

            return;
        }

        // The picked connections pre-fill the panel that owns the chosen goal's wizard.
        Control panel;
        // Every goal not listed here falls to the data generation panel.
        switch (wizard.Goal)
        {
            case DataAction.Migrate:
            case DataAction.KeepInSync:
                // SetTarget receives the wizard's target even when it is null.
                _replicatorPanel.SetSource(source);
                _replicatorPanel.SetTarget(wizard.Target);
                panel = _replicatorPanel;
                break;

            case DataAction.Compare:
                _dataComparePanel.SetSource(source);
                _dataComparePanel.SetTarget(wizard.Target);
                panel = _dataComparePanel;
                break;

            case DataAction.SendToApi:
                _integrationPanel.SetSource(source);
                panel = _integrationPanel;
                break;

            case DataAction.ExportFile:
                _exportPanel.SetSource(source);
                panel = _exportPanel;
                break;

            case DataAction.CloneTable:
                _clonePanel.SelectSourceProfile(source);
                if (wizard.Target is { } cloneTarget) _clonePanel.SelectTargetProfile(cloneTarget);
                panel = _clonePanel;
                break;

            default:
                _dataGenPanel.SetSource(source);
                panel = _dataGenPanel;
                break;
        }

        // The tab switch happens only when the chosen panel sits directly on a TabPage.
        if (panel.Parent is TabPage tab)
        {
            ShowTab(tab);
        }
    }

    #endregion
}
