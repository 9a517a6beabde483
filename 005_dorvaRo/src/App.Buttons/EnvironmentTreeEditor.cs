using DorvaRo.Domain.Entities;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;

namespace App.Buttons;

/// <summary>
/// Edits the deployment environments as a tree: an environment's path (<c>dev/lab/user1</c>) is its place in
/// the tree. Each has its colour, or takes its parent's. Add, add below, rename (also by clicking the name),
/// colour, inherit colour, remove.
/// </summary>
internal sealed class EnvironmentTreeEditor : UserControl
{
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, LabelEdit = true, HideSelection = false, ShowRootLines = true, PathSeparator = EnvironmentPath.Separator.ToString() };
    private readonly CheckBox _inherit = new() { Text = L.T("env.inherit"), AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
    private readonly Button _addChild, _rename, _color, _remove;
    private bool _showing;

    public EnvironmentTreeEditor()
    {
        var add = Action(L.T("env.add"), () => AddNode(_tree.Nodes));
        _addChild = Action(L.T("env.add_child"), () => { if (_tree.SelectedNode is { } parent) { AddNode(parent.Nodes); parent.Expand(); } });
        _rename = Action(L.T("env.rename"), () => _tree.SelectedNode?.BeginEdit());
        _color = Action(L.T("env.color"), PickColor);
        _remove = Action(L.T("env.remove"), Remove);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 170, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 0, 0, 0) };
        buttons.Controls.AddRange([add, _addChild, _rename, _color, _inherit, _remove]);
        Controls.Add(_tree);
        Controls.Add(buttons);

        _tree.AfterSelect += (_, _) => ShowSelection();
        _tree.BeforeLabelEdit += (_, e) => e.CancelEdit = e.Node is null;
        _tree.AfterLabelEdit += (_, e) =>
        {
            var name = e.Label?.Trim();
            if (name is null) return; // edit left unchanged
            var siblings = e.Node!.Parent?.Nodes ?? _tree.Nodes;
            if (name.Length == 0 || name.Contains(EnvironmentPath.Separator)
                || siblings.Cast<TreeNode>().Any(n => n != e.Node && n.Text.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                e.CancelEdit = true;
                return;
            }
            if (name == e.Label) return;
            e.CancelEdit = true; // the name is set trimmed, once the edit has ended
            var node = e.Node;
            BeginInvoke(new System.Action(() => node.Text = name));
        };
        _inherit.CheckedChanged += (_, _) =>
        {
            if (_showing || _tree.SelectedNode is not { Tag: AppEnvironment env } node) return;
            env.InheritColor = _inherit.Checked;
            foreach (var n in All(node.Nodes).Prepend(node)) Tint(n);
        };
        ShowSelection();
    }

    /// <summary>Shows <paramref name="environments"/> as the tree.</summary>
    public void LoadEnvironments(IEnumerable<AppEnvironment> environments)
    {
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        foreach (var env in environments)
        {
            var nodes = _tree.Nodes;
            TreeNode? node = null;
            foreach (var segment in EnvironmentPath.Split(env.Name))
            {
                node = nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text.Equals(segment, StringComparison.OrdinalIgnoreCase))
                    ?? nodes.Add(segment);
                // A level only named by a deeper environment takes its parent's colour.
                node.Tag ??= new AppEnvironment { InheritColor = true };
                nodes = node.Nodes;
            }
            if (node is null) continue;
            node.Tag = new AppEnvironment { ColorArgb = env.ColorArgb, InheritColor = env.InheritColor };
        }
        foreach (var node in All(_tree.Nodes)) Tint(node);
        _tree.ExpandAll();
        _tree.EndUpdate();
        ShowSelection();
    }

    /// <summary>The environments as edited, each named by its path.</summary>
    public List<AppEnvironment> Result()
        => All(_tree.Nodes).Select(n => new AppEnvironment
        {
            Name = n.FullPath,
            ColorArgb = ((AppEnvironment)n.Tag!).ColorArgb,
            InheritColor = ((AppEnvironment)n.Tag!).InheritColor,
        }).ToList();

    private static Button Action(string text, System.Action click)
    {
        var button = UiBuilders.CreateSecondaryButton(text);
        button.Margin = new Padding(0, 0, 0, 4);
        button.Click += (_, _) => click();
        return button;
    }

    private void AddNode(TreeNodeCollection nodes)
    {
        var name = L.T("env.new_name");
        for (var i = 2; nodes.Cast<TreeNode>().Any(n => n.Text.Equals(name, StringComparison.OrdinalIgnoreCase)); i++)
            name = L.T("env.new_name") + " " + i;
        var node = nodes.Add(name);
        node.Tag = new AppEnvironment { ColorArgb = Color.DimGray.ToArgb(), InheritColor = node.Parent is not null };
        Tint(node);
        _tree.SelectedNode = node;
        node.BeginEdit();
    }

    private void PickColor()
    {
        if (_tree.SelectedNode is not { Tag: AppEnvironment env } node) return;
        using var dlg = new ColorDialog { Color = Color.FromArgb(env.ColorArgb), FullOpen = true };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        env.ColorArgb = dlg.Color.ToArgb();
        env.InheritColor = false;
        ShowSelection();
        foreach (var n in All(node.Nodes).Prepend(node)) Tint(n);
    }

    private void Remove()
    {
        if (_tree.SelectedNode is not { } node) return;
        if (node.Nodes.Count > 0 && MessageBox.Show(FindForm(), L.T("env.confirm_remove", node.FullPath, node.GetNodeCount(true)),
                L.T("env.title"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        node.Remove();
        ShowSelection();
    }

    private void ShowSelection()
    {
        var env = _tree.SelectedNode?.Tag as AppEnvironment;
        _showing = true;
        _inherit.Checked = env?.InheritColor == true;
        _showing = false;
        _inherit.Enabled = _tree.SelectedNode?.Parent is not null;
        _addChild.Enabled = _rename.Enabled = _color.Enabled = _remove.Enabled = env is not null;
    }

    /// <summary>The node in its own colour, or the nearest ancestor's that has one.</summary>
    private static void Tint(TreeNode node)
    {
        for (var n = node; n is not null; n = n.Parent)
        {
            if (n.Tag is AppEnvironment { InheritColor: false } env)
            {
                node.ForeColor = Color.FromArgb(env.ColorArgb);
                return;
            }
        }
        node.ForeColor = SystemColors.WindowText;
    }

    private static IEnumerable<TreeNode> All(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            yield return node;
            foreach (var child in All(node.Nodes)) yield return child;
        }
    }
}
