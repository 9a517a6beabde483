using System.Drawing.Drawing2D;
using App.Buttons;

namespace App.ColumnMappingUi;

/// <summary>
/// One choice of a short list drawn as a card: a round check mark, an icon, a bold title and a grey hint.
/// A click or Space checks it; the owner keeps the cards of a list exclusive through
/// <see cref="AddCheckedHandler"/>, and the arrow keys reach its KeyDown to move between them.
/// </summary>
internal sealed class ChoiceCard : Control
{
    private static readonly Color Navy = UiBuilders.BrandNavy;
    private static readonly Color CheckedBack = Color.FromArgb(238, 243, 250);
    private static readonly Color Border = Color.FromArgb(205, 210, 218);
    private static readonly Color HoverBorder = Color.FromArgb(150, 160, 175);

    private readonly string _hint;
    private readonly Image? _icon;
    private bool _checked;
    private bool _hover;
    private EventHandler? _checkedChanged;

    public ChoiceCard(string title, string hint, Image? icon)
    {
        Text = title;
        _hint = hint;
        _icon = icon;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.StandardClick
            | ControlStyles.StandardDoubleClick, true);
        Dock = DockStyle.Fill;
        Margin = new Padding(0, 0, 0, 6);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.RadioButton;
        AccessibleName = title;
        AccessibleDescription = hint;
    }

    /// <summary>Whether this is the chosen card.</summary>
    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value)
            {
                return;
            }
            _checked = value;
            Invalidate();
            _checkedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Calls <paramref name="handler"/> each time <see cref="Checked"/> changes.</summary>
    public void AddCheckedHandler(EventHandler handler) => _checkedChanged += handler;

    protected override void OnClick(EventArgs e)
    {
        Focus();
        Checked = true;
        base.OnClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space)
        {
            Checked = true;
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override bool IsInputKey(Keys keyData)
        => (keyData & Keys.KeyCode) is Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }

    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }

    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent?.BackColor ?? SystemColors.Control);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        Rectangle bounds = new(1, 1, Width - 3, Height - 3);
        using (GraphicsPath path = ActionButton.RoundedRect(bounds, 6))
        {
            if (_checked)
            {
                using SolidBrush back = new(DarkModeTheme.ThemeColor(CheckedBack, true));
                g.FillPath(back, path);
            }
            Color stroke = _checked ? Navy : _hover || Focused ? HoverBorder : Border;
            using Pen pen = new(DarkModeTheme.ThemeColor(stroke, false), _checked ? 2f : 1.2f);
            g.DrawPath(pen, path);
        }

        // The round check mark, filled when chosen.
        int mid = Height / 2;
        Rectangle mark = new(12, mid - 7, 14, 14);
        using (Pen ring = new(DarkModeTheme.ThemeColor(_checked ? Navy : HoverBorder, false), 1.5f))
        {
            g.DrawEllipse(ring, mark);
        }
        if (_checked)
        {
            using SolidBrush dot = new(DarkModeTheme.ThemeColor(Navy, false));
            g.FillEllipse(dot, Rectangle.Inflate(mark, -4, -4));
        }

        int x = mark.Right + 12;
        if (_icon is not null)
        {
            int size = Math.Min(32, Height - 12);
            g.DrawImage(_icon, new Rectangle(x, mid - size / 2, size, size));
            x += size + 12;
        }

        using Font bold = new(Font, FontStyle.Bold);
        Rectangle text = new(x, 4, Width - x - 10, Height - 8);
        TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        if (_hint.Length == 0)
        {
            TextRenderer.DrawText(g, Text, bold, text, ForeColor, flags | TextFormatFlags.VerticalCenter);
            return;
        }
        int line = bold.Height;
        int top = mid - (line + Font.Height) / 2;
        TextRenderer.DrawText(g, Text, bold, new Rectangle(x, top, text.Width, line), ForeColor, flags);
        TextRenderer.DrawText(g, _hint, Font, new Rectangle(x, top + line, text.Width, Font.Height),
            DarkModeTheme.ThemeColor(Color.Gray, false), flags);
    }
}
