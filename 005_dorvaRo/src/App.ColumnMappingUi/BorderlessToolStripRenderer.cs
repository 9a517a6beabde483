namespace App.ColumnMappingUi;

/// <summary>
/// System tool strip renderer that draws no tool strip border.
/// </summary>
internal sealed class BorderlessToolStripRenderer : ToolStripSystemRenderer
{
    /// <summary>
    /// Empty override: not calling the base method is what suppresses the border.
    /// </summary>
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
    }
}
