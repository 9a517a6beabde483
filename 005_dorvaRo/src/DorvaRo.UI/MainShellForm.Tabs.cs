using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Buttons;
using App.ColumnMappingUi;
using DorvaRo.Domain.Entities;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;
namespace DorvaRo.UI;
public sealed partial class MainShellForm : Form
{
	private static readonly Color ConnectionsHeaderBack = UiBuilders.BrandNavy;

	private static readonly TimeSpan UpdateCheckDelay = TimeSpan.FromMinutes(3.0);

	private static readonly Image LockIcon = IconFactory.LockIcon(false);

	internal static readonly Size DefaultShellSize = new Size(1300, 900);

	private void BuildNoTabsPanel()
	{
		_noTabs.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
		_noTabs.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		_noTabs.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		_noTabs.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
		Label hintLabel = new Label
		{
			Text = L.T("desktop.shell.empty.hint"),
			AutoSize = true,
			Anchor = AnchorStyles.None,
			ForeColor = Color.DimGray,
			Margin = new Padding(0, 0, 0, 12)
		};
		Button infoButton = UiBuilders.CreatePrimaryButton(L.T("desktop.shell.empty.button.Info"));
		infoButton.Name = "dorvaRo.ui.main.shell_empty.button.info";
		infoButton.Anchor = AnchorStyles.None;
		infoButton.Click += OnTabActivatedAsync;
		_btnActivate = UiBuilders.CreatePrimaryButton(L.T("desktop.shell.empty.button.Select"));
		_btnActivate.Name = "dorvaRo.ui.main.shell_empty.button.select";
		_btnActivate.FlatStyle = FlatStyle.Flat;
		_btnActivate.FlatAppearance.BorderSize = 0;
		_btnActivate.BackColor = Color.FromArgb(22, 128, 61);
		_btnActivate.ForeColor = Color.White;
		_btnActivate.Click += OnActivateClicked;
		FlowLayoutPanel buttonRow = new FlowLayoutPanel
		{
			AutoSize = true,
			WrapContents = false,
			Anchor = AnchorStyles.None,
			Margin = Padding.Empty
		};
		buttonRow.Controls.Add(infoButton);
		buttonRow.Controls.Add(_btnActivate);
		_noTabs.Controls.Add(hintLabel, 0, 1);
		_noTabs.Controls.Add(buttonRow, 0, 2);
	}

	private void ShowTab(TabPage page)
	{
		if (!_rightTabs.TabPages.Contains(page))
		{
			int newIndex = _functions.FindIndex(f => f.Item2 == page);
			int num2 = 0;
			while (num2 < _rightTabs.TabPages.Count && _functions.FindIndex(f => f.Item2 == _rightTabs.TabPages[num2]) < newIndex)
			{
				num2++;
			}
			TabPage selected = _rightTabs.SelectedTab;
			_rightTabs.TabPages.Insert(num2, page);
			// Mono keeps the selected index across an insert, not the selected page, and goes on showing the page
			// that was selected: selecting that page again puts the two back in step.
			if (UiBuilders.IsMono && selected != null)
			{
				_rightTabs.SelectedTab = selected;
			}
		}
		_rightTabs.SelectedTab = page;
		UpdateTabVisibility();
	}

	private void CloseTab(TabPage page)
	{
		bool busy = page.Controls.Count > 0;
		if (busy)
		{
			Control obj = page.Controls[0];
			if (obj is SyncPanel syncPanel)
			{
				busy = syncPanel.IsBusy;
			}
			else if (obj is ReplicatorPanel replicatorPanel)
			{
				busy = replicatorPanel.IsBusy;
			}
			else if (obj is ExportPanel exportPanel)
			{
				busy = exportPanel.IsBusy;
			}
			else if (obj is DataGeneratorPanel dataGeneratorPanel)
			{
				busy = dataGeneratorPanel.IsBusy;
			}
			else if (obj is IntegrationPanel integrationPanel)
			{
				busy = integrationPanel.IsBusy;
			}
			else if (obj is CloneTableForm cloneTableForm)
			{
				busy = cloneTableForm.IsBusy;
			}
			else
			{
				busy = false;
			}
		}
		if (busy)
		{
			UiBuilders.ShowError(this, L.T("desktop.notify.tab.close.busy.body", page.Text));
			return;
		}
		_rightTabs.TabPages.Remove(page);
		UpdateTabVisibility();
	}

	private void UpdateTabVisibility()
	{
		_noTabs.Visible = _rightTabs.TabCount == 0;
		_rightTabs.Visible = _rightTabs.TabCount > 0;
	}

	private void RestoreOpenTabs()
	{
		List<string> list = _settings.Current.OpenTabs ?? new List<string> { ShellPanel.DataExchange };
		foreach (var function in _functions)
		{
			string item = function.Item1;
			TabPage item2 = function.Item2;
			if (list.Contains(item, StringComparer.OrdinalIgnoreCase))
			{
				_rightTabs.TabPages.Add(item2);
			}
		}
		TabPage tabPage = _functions.FirstOrDefault(MatchesSavedTab).Item2;
		if (tabPage != null && _rightTabs.TabPages.Contains(tabPage))
		{
			_rightTabs.SelectedTab = tabPage;
		}
		UpdateTabVisibility();
	}

	private void ShowHistoryDialog()
	{
		using SyncHistoryForm syncHistoryForm = new SyncHistoryForm(_history, _settings);
		syncHistoryForm.ShowDialog(this);
	}

	private void ShowSyncSettingsDialog()
	{
		using JobEditorForm dlg = new JobEditorForm(_profiles, _factory, _settings, _jobRunner, _license, _integrationDestinations, _integrationSecrets);
		dlg.ShowDialog(this);
	}

	private void ShowLogViewer()
	{
		using LogViewerForm logViewerForm = new LogViewerForm();
		logViewerForm.ShowDialog(this);
	}

	private void RunReferenceBenchmark()
	{
		if (_license.Current.CanRunReferenceBenchmark)
		{
			using ReferenceBenchmarkForm benchmarkDialog = new ReferenceBenchmarkForm(_referenceBenchmark, _profiles, _factory, _settings);
			if (GetSelectedProfile() is ConnectionProfile profile)
			{
				benchmarkDialog.SelectSourceProfile(profile);
			}
			benchmarkDialog.ShowDialog(this);
		}
	}

	private void ResetWindowLayout()
	{
		WindowState = FormWindowState.Normal;
		Size = DefaultShellSize;
		CenterToScreen();
		SetConnectionsCollapsed(false);
		if (_split != null)
		{
			try
			{
				_split.SplitterDistance = Math.Max(_split.Panel1MinSize, 240);
			}
			catch
			{
			}
		}
	}

	private ConnectionProfile GetSelectedProfile()
	{
		return _tree.SelectedNode?.Tag as ConnectionProfile;
	}

	private TreeNode GetSelectedNodeOrParent()
	{
		TreeNode selectedNode = _tree.SelectedNode;
		if (selectedNode == null)
		{
			return null;
		}
		object tag = selectedNode.Tag;
		if (!(tag is ConnectionProfile))
		{
			return selectedNode;
		}
		return selectedNode.Parent;
	}

	private ToolStrip BuildToolStrip()
	{
		ToolStrip val = new ToolStrip
		{
			Dock = DockStyle.Top,
			GripStyle = ToolStripGripStyle.Hidden,
			RenderMode = ToolStripRenderMode.System,
			ImageScalingSize = new Size(16, 16),
			Padding = new Padding(0),
			CanOverflow = true,
			Renderer = new BorderlessToolStripRenderer()
		};
		ToolStripButton toolStripButton = CreateToolButton("shell.toolbar.Add", IconFactory.NewFileIcon(), StartProfileRefresh);
		ToolStripButton toolStripButton2 = CreateToolButton("shell.toolbar.Edit", IconFactory.EditIcon(), StartNodeLoad);
		ToolStripButton toolStripButton3 = CreateToolButton("shell.toolbar.Lock", IconFactory.DocumentIcon(), StartSchemaLoad);
		ToolStripButton toolStripButton4 = CreateToolButton("shell.toolbar.Delete", IconFactory.FlashIcon(), StartExport);
		ToolStripButton toolStripButton5 = CreateToolButton("shell.toolbar.clone", IconFactory.CrossIcon(), StartDataGeneration);
		ToolStripButton toolStripButton6 = CreateToolButton("shell.toolbar.ExpandAll", IconFactory.TreeNodeIcon(true, true), ExpandTree);
		ToolStripButton toolStripButton7 = CreateToolButton("shell.tree.action.CollapseAll", IconFactory.TreeNodeIcon(false, true), CollapseTree);
		ToolStripButton toolStripButton8 = CreateToolButton("shell.tree.action.ExpandMe", IconFactory.TreeNodeIcon(true, false), ExpandSelectedNode);
		ToolStripButton toolStripButton9 = CreateToolButton("shell.toolbar.ResetLayout", IconFactory.TreeNodeIcon(false, false), CollapseSelectedNode);
		val.Items.AddRange(new ToolStripItem[10]
		{
			toolStripButton,
			toolStripButton2,
			toolStripButton3,
			toolStripButton4,
			toolStripButton5,
			new ToolStripSeparator(),
			toolStripButton6,
			toolStripButton7,
			toolStripButton8,
			toolStripButton9
		});
		_connectionOnlyItems = new ToolStripItem[4] { toolStripButton2, toolStripButton3, toolStripButton4, toolStripButton5 };
		_nodeOnlyItems = new ToolStripItem[2] { toolStripButton8, toolStripButton9 };
		UpdateToolStripEnabledState();
		return val;
	}

	private void UpdateToolStripEnabledState()
	{
		bool enabled = GetSelectedProfile() != null;
		foreach (ToolStripItem obj in _connectionOnlyItems)
		{
			obj.Enabled = enabled;
		}
		bool enabled2 = _tree.SelectedNode != null;
		ToolStripItem[] nodeOnlyItems = _nodeOnlyItems;
		for (int i = 0; i < nodeOnlyItems.Length; i++)
		{
			nodeOnlyItems[i].Enabled = enabled2;
		}
	}

	private Color GetEnvironmentColor(string fullPath)
	{
		Dictionary<string, AppEnvironment> environments = BuildEnvironmentMap().Where(HasNoInheritedColor).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
		AppEnvironment environment = EnvironmentPath.Resolve<AppEnvironment>(fullPath, environments);
		if (environment == null)
		{
			return SystemColors.WindowText;
		}
		return DarkModeTheme.ThemeColor(Color.FromArgb(environment.ColorArgb), false);
	}

	private Dictionary<string, AppEnvironment> BuildEnvironmentMap()
	{
		Dictionary<string, AppEnvironment> dictionary = new Dictionary<string, AppEnvironment>(StringComparer.OrdinalIgnoreCase);
		IEnumerable<AppEnvironment> effectiveEnvironments = _settings.Current.EffectiveEnvironments;
		foreach (AppEnvironment item in effectiveEnvironments)
		{
			dictionary.TryAdd(EnvironmentPath.Normalize(item.Name), item);
		}
		return dictionary;
	}

	private void RefreshNodeTooltips()
	{
		if (IsDisposed)
		{
			return;
		}
		if (InvokeRequired)
		{
			BeginInvoke(new Action(RefreshNodeTooltips));
			return;
		}
		foreach (TreeNode node in _tree.Nodes)
		{
			foreach (TreeNode node2 in node.Nodes)
			{
				UpdateNodeTooltip(node2);
			}
		}
	}

	private static void UpdateNodeTooltip(TreeNode node)
	{
		if (node.Tag is not ConnectionProfile connectionProfile)
		{
			return;
		}
		bool? flag = StatusIndicator.GetStatus(connectionProfile.Id);
		int num = ((!flag.HasValue) ? (-1) : ((!flag.GetValueOrDefault()) ? 1 : 0));
		if (node.StateImageIndex != num)
		{
			node.StateImageIndex = num;
		}
		string text = (connectionProfile.UsesRaw ? L.T("desktop.main.connectionNode.raw") : L.T("desktop.main.connectionNode.details", connectionProfile.Host, connectionProfile.Port, connectionProfile.DatabaseName));
		TreeNode obj = node;
		string toolTipText;
		if (flag.HasValue)
		{
			toolTipText = flag.GetValueOrDefault() ? (text + Environment.NewLine + L.T("desktop.main.connectionNode.secured")) : (text + Environment.NewLine + L.T("desktop.main.connectionNode.nopass"));
		}
		else
		{
			toolTipText = text;
		}
		obj.ToolTipText = toolTipText;
	}

	private List<string> GetTreeNodeNames()
	{
		return EnumerateTreeNodes(_tree.Nodes).Where(IsCollapsibleWithChildren).Select(GetNodeName).ToList();
	}

	private const int CollapsedImageIndex = 0;

	private static bool HasNoInheritedColor(KeyValuePair<string, AppEnvironment> environment) => !environment.Value.InheritColor;

	private static bool IsCollapsibleWithChildren(TreeNode node) => node.Nodes.Count > 0 && !node.IsExpanded;

	private static string GetNodeName(TreeNode node) => node.Name;

	internal static void UpdateNodeImage(TreeNode node)
	{
		if (node != null && !(node.Tag is ConnectionProfile))
		{
			node.ImageKey = (node.SelectedImageKey = (node.IsExpanded ? ShellIcons.EnvGroupOpen : ShellIcons.EnvGroupClosed));
		}
	}


	private void OnFormClosedDisposeInspector(object sender, FormClosedEventArgs e)
	{
		System.Windows.Forms.Application.RemoveMessageFilter(_inspector);
		_inspector.Dispose();
	}

	private void OnFormClosedUnsubscribeLicense(object sender, FormClosedEventArgs e)
	{
		_license.Changed -= new Action(OnLicenseChanged);
	}

	private void ResetAndRefreshTabs()
	{
		RefreshGates();
		ShowTrayIcon(true);
	}

	private bool IsTabOpen((string, TabPage) f)
	{
		return _rightTabs.TabPages.Contains(f.Item2);
	}

	private bool IsTabSelected((string, TabPage) f)
	{
		return f.Item2 == _rightTabs.SelectedTab;
	}

	private void OnActivateClicked(object sender, EventArgs e)
	{
		ShowActivationDialog();
	}

	private bool MatchesSavedTab((string, TabPage) f)
	{
		return f.Item1 == _settings.Current.SelectedTab;
	}

	internal static ToolStripButton CreateToolButton(string key, Bitmap image, Action onClick)
	{
		string value = L.T(key).TrimEnd('.');
		ToolStripButton toolStripButton = new ToolStripButton(value, image);
		toolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
		toolStripButton.ToolTipText = value;
		toolStripButton.Click += delegate
		{
			onClick();
		};
		return toolStripButton;
	}

	private void ExpandTree()
	{
		_tree.ExpandAll();
	}

	private void CollapseTree()
	{
		_tree.CollapseAll();
	}

	private void ExpandSelectedNode()
	{
		GetSelectedNodeOrParent()?.Expand();
	}

	private void CollapseSelectedNode()
	{
		TreeNode treeNode = GetSelectedNodeOrParent();
		if (treeNode != null)
		{
			_tree.SelectedNode = treeNode;
			treeNode.Collapse();
		}
	}

	internal static string FormatConnectionSummary(List<string> updatedVersions)
	{
		if (updatedVersions.Count == 0)
		{
			return string.Empty;
		}
		string scope = L.T("desktop.update.scope.default");
		string versions = string.Join(L.T("desktop.update.list.separator"), updatedVersions.Take(15));
		string extraMore = ((updatedVersions.Count <= 15) ? string.Empty : L.T("desktop.update.list.more", updatedVersions.Count - 15));
		return scope + versions + extraMore;
	}
}
