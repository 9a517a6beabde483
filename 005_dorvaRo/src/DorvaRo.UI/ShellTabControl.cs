namespace DorvaRo.UI;

/// <summary>
/// The shell's tab control. Once a close handler is added, each tab draws a close button (a middle click
/// closes too) and the handler decides whether the page goes; and its tab strip can be pinned to the top
/// and height of a header beside it, so that the two read as one row.
/// </summary>
public class ShellTabControl : TabControl
{
    private const int CloseSize = 14;
    private Action<TabPage>? _close;
    private int _top = -1;

    /// <summary>Shows a close button on every tab; <paramref name="close"/> gets the page to close.</summary>
    public void AddCloseHandler(Action<TabPage> close)
    {
        _close += close;
        DrawMode = TabDrawMode.OwnerDrawFixed;
        Padding = new Point(Padding.X + CloseSize / 2 + 4, Padding.Y);
    }

    /// <summary>Pins the tab strip to a header: it starts <paramref name="top"/> pixels down the parent and
    /// its tabs are <paramref name="height"/> pixels high.</summary>
    public void PinToHeader(int top, int height)
    {
        _top = top;
        if (height > 0 && ItemSize.Height != height)
        {
            ItemSize = new Size(ItemSize.Width, height);
        }
        ApplyTop();
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        ApplyTop();
    }

    private void ApplyTop()
    {
        if (_top >= 0 && Parent is { } parent && parent.Padding.Top != _top)
        {
            parent.Padding = new Padding(parent.Padding.Left, _top, parent.Padding.Right, parent.Padding.Bottom);
        }
    }

    private Rectangle CloseBounds(int index)
    {
        Rectangle tab = GetTabRect(index);
        return new Rectangle(tab.Right - CloseSize - 4, tab.Top + (tab.Height - CloseSize) / 2, CloseSize, CloseSize);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        base.OnDrawItem(e);
        if (e.Index < 0 || e.Index >= TabPages.Count)
        {
            return;
        }
        Rectangle tab = GetTabRect(e.Index);
        bool selected = e.Index == SelectedIndex;
        using (SolidBrush back = new(selected ? SystemColors.Window : SystemColors.Control))
        {
            e.Graphics.FillRectangle(back, tab);
        }
        Rectangle text = new(tab.X + 4, tab.Y, tab.Width - CloseSize - 10, tab.Height);
        TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, text, SystemColors.ControlText,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        Rectangle close = CloseBounds(e.Index);
        using Pen pen = new(selected ? SystemColors.ControlText : SystemColors.GrayText, 1.5f);
        e.Graphics.DrawLine(pen, close.Left + 3, close.Top + 3, close.Right - 4, close.Bottom - 4);
        e.Graphics.DrawLine(pen, close.Right - 4, close.Top + 3, close.Left + 3, close.Bottom - 4);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_close is null)
        {
            return;
        }
        for (int i = 0; i < TabPages.Count; i++)
        {
            if (GetTabRect(i).Contains(e.Location)
                && (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Left && CloseBounds(i).Contains(e.Location)))
            {
                _close(TabPages[i]);
                return;
            }
        }
    }
}
