/*
 * Routes the main window's menu, tree and form events to the owning MainShellForm's panels, tabs,
 * splitter and status label through a nested handler class that reaches all state via Owner. Most
 * profile handlers follow one pattern: read the selected profile and, only when one exists, hand
 * it to a panel, sometimes bringing that panel's tab forward. The async handlers run Owner
 * operations through RunBusyOperationAsync. PageActivator pairs a TabPage with a handlers instance
 * so that an event can show that page.
 */
using App.Buttons;
using DorvaRo.Application.Presets;
using DorvaRo.Domain.Entities;

namespace DorvaRo.UI;

public sealed partial class MainShellForm
{
    private sealed partial class MainMenuHandlers
    {
        /// <summary>
        /// When GetSelectedProfile returns null the handler does nothing, so the sync panel keeps
        /// whatever source it already had.
        /// </summary>
        internal void OnSyncSourceSelected(object sender, EventArgs e)
        {
            var profile = Owner.GetSelectedProfile();
            if (profile is not null)
            {
                Owner._syncPanel.SetSource(profile);
            }
        }
        internal void OnSyncTargetSelected(object sender, EventArgs e)
        {
            var profile = Owner.GetSelectedProfile();
            if (profile is not null)
            {
                Owner._syncPanel.SetTarget(profile);
            }
        }
        internal void OnExportSourceSelected(object sender, EventArgs e)
        {
            var profile = Owner.GetSelectedProfile();
            if (profile is not null)
            {
                Owner._exportPanel.SetSource(profile);
            }
        }
        /// <summary>
        /// The panel gets its profile before its tab is shown, so the tab opens already bound to
        /// that profile; with no selection the tab stays where it is.
        /// </summary>
        internal void OnDataViewOpened(object sender, EventArgs e)
        {
            var profile = Owner.GetSelectedProfile();
            if (profile is not null)
            {
                Owner._dataViewPanel.SetSource(profile);
                Owner.ShowTab(Owner._tabDataView);
            }
        }
        internal void OnStructureOpened(object sender, EventArgs e)
        {
            var profile = Owner.GetSelectedProfile();
            if (profile is not null)
            {
                Owner._structurePanel.SetSource(profile);
                Owner.ShowTab(Owner._tabStructure);
            }
        }
        internal void OnExpandAllClick(object sender, EventArgs e)
        {
            Owner._tree.ExpandAll();
        }
        internal void OnCollapseAllClick(object sender, EventArgs e)
        {
            Owner._tree.CollapseAll();
        }
        /// <summary>
        /// Sets the selection for whichever mouse button was used, so code that reads the tree's
        /// selection acts on the node under the pointer.
        /// </summary>
        internal void OnTreeNodeClicked(object sender, TreeNodeMouseClickEventArgs e)
        {
            Owner._tree.SelectedNode = e.Node;
        }
        /// <summary>
        /// Runs on every selection change so the toolbar's enabled state follows the current node.
        /// </summary>
        internal void OnTreeSelectionChanged(object sender, TreeViewEventArgs e)
        {
            Owner.UpdateToolStripEnabledState();
        }
        /// <summary>
        /// StatusIndicator.Changed is reached through the type name, so it is static; a static
        /// event keeps RefreshNodeTooltips and this form reachable, and it would go on calling into
        /// the closed form unless the handler is removed here.
        /// </summary>
        internal void OnFormClosed2(object sender, FormClosedEventArgs e)
        {
            StatusIndicator.Changed -= Owner.RefreshNodeTooltips;
        }
        internal void OnShowConnectionsPanel(object sender, EventArgs e)
        {
            Owner.SetConnectionsCollapsed(true);
        }
        // Pins the right TabControl's top to the height of the left panel's
        // header nav row so the two tab strips read as one continuous row.
        // Safe to call multiple times: re-positioning is idempotent.
        internal void ApplyLeftHeaderLayout()
        {
            ((ShellTabControl)Owner._rightTabs).PinToHeader(leftHeader.Top, leftHeader.Height);
        }

        /// <summary>
        /// Header layout and size changes both re-run the pin, so the right tab strip follows the
        /// header when it moves or resizes.
        /// </summary>
        internal void OnHeaderLayoutChanged(object sender, EventArgs e)
        {
            ApplyLeftHeaderLayout();
        }
        internal void OnHeaderSizeChanged(object sender, EventArgs e)
        {
            ApplyLeftHeaderLayout();
        }
        internal void OnHideConnectionsPanel(object sender, EventArgs e)
        {
            Owner.SetConnectionsCollapsed(false);
        }
        internal void OnRunStatusRefresh(object sender, EventArgs e)
        {
            Owner._runStatus.CancelRun();
        }
        /// <summary>
        /// Each SetStatus method below writes the same label, so the latest call of any of them
        /// replaces the shown text whatever its kind.
        /// </summary>
        internal void SetStatusText(string text)
        {
            Owner._statusLabel.Text = text;
        }
        internal void SetStatusMessage(string text)
        {
            Owner._statusLabel.Text = text;
        }
        /// <summary>
        /// Loads the table into the compare panel before showing its tab.
        /// </summary>
        internal void OpenDataCompare(ConnectionProfile source, ConnectionProfile target, ReplicatorTable table)
        {
            Owner._dataComparePanel.OpenTable(source, target, table);
            Owner.ShowTab(Owner._tabDataCompare);
        }
        internal void SetStatusLabel(string text)
        {
            Owner._statusLabel.Text = text;
        }
        internal void SetStatusCaption(string text)
        {
            Owner._statusLabel.Text = text;
        }
        internal void SetStatusDetail(string text)
        {
            Owner._statusLabel.Text = text;
        }
        internal void SetStatusNote(string text)
        {
            Owner._statusLabel.Text = text;
        }
        internal void SetStatusError(string text)
        {
            Owner._statusLabel.Text = text;
        }
        internal void SetStatusHint(string text)
        {
            Owner._statusLabel.Text = text;
        }
        internal void SetStatusProgress(string text)
        {
            Owner._statusLabel.Text = text;
        }
        internal void SetStatusSummary(string text)
        {
            Owner._statusLabel.Text = text;
        }
        internal void RestoreSplitterLayout(object sender, EventArgs e)
        {
            // Replay the splitter position and panel collapse state from settings.
            var dist = Owner._settings.Current.SplitterDistance;
            // A saved distance is kept only when it is positive and at least Panel1MinSize; for
            // example 250 with a minimum of 100 stays 250, while 0, or 50 with a minimum of 100,
            // falls back to 300.
            Owner._split.SplitterDistance = dist >= Owner._split.Panel1MinSize && dist > 0 ? dist : 300;
            // The collapsed state is applied after the distance, so collapsing starts from the
            // restored position.
            Owner.SetConnectionsCollapsed(Owner._settings.Current.ConnectionsPanelCollapsed);
        }

        /// <summary>
        /// These handlers are async void to match the event delegate signature; an exception that
        /// escapes the awaited call goes to the UI synchronization context rather than to the code
        /// that raised the event.
        /// </summary>
        internal async void OnTreeNodeClickedAsync(object sender, TreeNodeMouseClickEventArgs e) =>
            await Owner.RunBusyOperationAsync(() => Owner.EditSelectedProfileAsync());
        internal async void OnShownAsync(object sender, EventArgs e) =>
            await Owner.RunBusyOperationAsync(() => Owner.OpenConnectionEditAsync());
        internal async void OnConnectAsync(object sender, EventArgs e) =>
            await Owner.RunBusyOperationAsync(() => Owner.EditSelectedProfileAsync());
        internal async void OnDisconnectAsync(object sender, EventArgs e) =>
            await Owner.RunBusyOperationAsync(() => Owner.DuplicateSelectedProfileAsync());
        internal async void OnSchemaReloadAsync(object sender, EventArgs e) =>
            await Owner.RunBusyOperationAsync(() => Owner.OnTestConnection());
        internal async void OnCompareAsync(object sender, EventArgs e) =>
            await Owner.RunBusyOperationAsync(() => Owner.DeleteSelectedProfileAsync());
        internal void OnUpdateLinkClicked(object sender, EventArgs e)
        {
            // If Tag is null or not an UpdateCheckResult, the as cast yields null and the click
            // does nothing.
            var result = Owner._updateLink.Tag as UpdateCheckResult;
            if (result is not null)
            {
                Owner.OpenUpdateDialog(result);
            }
        }
    }

    /// <summary>
    /// Both members show the stored page through Handlers.Owner, so page and Handlers must be
    /// assigned before either is called, or ShowTab is reached with null.
    /// </summary>
    private sealed class PageActivator
    {
        public TabPage page;
        public MainMenuHandlers Handlers;

        internal void ActivatePage()
        {
            Handlers.Owner.ShowTab(page);
        }
        internal void OnPageActivated(object sender, EventArgs e)
        {
            Handlers.Owner.ShowTab(page);
        }
    }
}
