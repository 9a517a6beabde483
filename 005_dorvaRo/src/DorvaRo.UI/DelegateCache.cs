namespace DorvaRo.UI;

/// <summary>
/// Lambdas lifted out of the shell's and the integration panel's methods, each held once as a method of
/// one shared instance. This part holds the shell's; DelegateCache.Integration.cs the integration panel's.
/// </summary>
internal sealed partial class DelegateCache
{
    public static readonly DelegateCache Instance = new();

    /// <summary>The connection tree's AfterExpand: an environment group shows its open folder.</summary>
    internal void OnTreeNodeSelected(object? sender, TreeViewEventArgs e) => MainShellForm.UpdateNodeImage(e.Node);

    /// <summary>The connection tree's AfterCollapse: an environment group shows its closed folder.</summary>
    internal void OnTreeNodeActivated(object? sender, TreeViewEventArgs e) => MainShellForm.UpdateNodeImage(e.Node);
}
