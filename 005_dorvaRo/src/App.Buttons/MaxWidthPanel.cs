namespace App.Buttons;

/// <summary>
/// Holds a single child at the top left and limits its width; an auto-sized child also sets the panel's
/// height when the panel is docked to the top or bottom.
/// </summary>
internal sealed class MaxWidthPanel : Panel
{
    private readonly Control _child;
    private readonly int _maxContentWidth;
    private readonly bool _autoHeight;

    public MaxWidthPanel(Control child, int maxContentWidth = 1600)
    {
        _child = child;
        _maxContentWidth = maxContentWidth;
        _autoHeight = child.AutoSize;
        Dock = DockStyle.Top;
        AutoSize = false;
        Margin = new Padding(0);
        _child.Dock = DockStyle.None;
        _child.Location = new Point(0, 0);
        Controls.Add(_child);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The child's width is the client width capped at the maximum and never below 1: 2000 wide
        // gives 1600.
        var width = Math.Max(1, Math.Min(_maxContentWidth, ClientSize.Width));
        _child.Width = width;
        if (_autoHeight)
        {
            // Height is asked for at the capped width, so a wrapping child grows taller as the
            // panel narrows.
            var height = Math.Max(1, _child.GetPreferredSize(new Size(width, 0)).Height);
            _child.Height = height;
            // The heights are compared first because setting Height raises another layout.
            if ((Dock is DockStyle.Top or DockStyle.Bottom) && Height != height)
                Height = height;
        }
        else
        {
            _child.Height = Math.Max(1, ClientSize.Height);
        }
    }
}
